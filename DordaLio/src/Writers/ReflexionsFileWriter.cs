using System.Collections.Generic;
using System.IO;
using CymeTec;
using DordaLio.Model;

namespace DordaLio.Writers
{
    /// <summary>
    /// Writes the reflexions of a crystal as tab-separated text with a heading line: the reflexion
    /// list (hkl, d, position, multiplicity, intensity and relative intensity), or the structure
    /// factors (hkl, d, real and imaginary parts, modulus and phase in degrees).
    /// </summary>
    public static class ReflexionsFileWriter
    {
        public static void WriteReflexions(IEnumerable<CDReflexion> reflexions, string positionHeading, string path)
        {
            using (var writer = new CMStreamWriter(new FileStream(path, FileMode.Create)))
            {
                writer.WriteLine("h\tk\tl\td (Å)\t{0}\tMultiplicity\tIntensity\tRelative intensity", positionHeading);
                foreach (CDReflexion r in reflexions ?? new List<CDReflexion>())
                {
                    writer.WriteLine("{0}\t{1}\t{2}\t{3:F5}\t{4:F4}\t{5}\t{6:G6}\t{7:F2}", r.H, r.K, r.L, r.DSpacing, r.TwoTheta, r.Multiplicity, r.Intensity, r.RelativeIntensity);
                }
            }
        }

        public static void WriteStructureFactors(IEnumerable<CDReflexion> reflexions, string path)
        {
            using (var writer = new CMStreamWriter(new FileStream(path, FileMode.Create)))
            {
                writer.WriteLine("h\tk\tl\td (Å)\tF real\tF imaginary\t|F|\tPhase (°)");
                foreach (CDReflexion r in reflexions ?? new List<CDReflexion>())
                {
                    writer.WriteLine("{0}\t{1}\t{2}\t{3:F5}\t{4:G6}\t{5:G6}\t{6:G6}\t{7:F2}", r.H, r.K, r.L, r.DSpacing, r.FReal, r.FImag, System.Math.Sqrt((r.FReal * r.FReal) + (r.FImag * r.FImag)), r.PhaseAngle);
                }
            }
        }
    }
}
