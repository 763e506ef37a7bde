/*
 * Holds one diffraction reflexion, with its hkl indices, d-spacing and relative intensity, and
 * writes it as a binary record for the reflexion block of CDDatabaseObject.
 */
using DordaLio.ViewModel;
using System.IO;
using System.Linq;

namespace DordaLio.Model
{
    public class CDDatabaseReflexion
    {
        public int H;
        public int K;
        public int L;
        public double DSpacing;
        public double RelativeIntensity;
        private const int kMaxScaledIntensity = 65535;

        public CDDatabaseReflexion() { }
        public CDDatabaseReflexion(byte[] srcBytes, uint len)
        {
        }
        /// <summary>
        /// Writes h, k and l, then the d-spacing as a float, then the intensity scaled to the range
        /// 0–65535.
        /// </summary>
        public byte[] DataRepresentation()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(stream))
                {
                    CDDatabaseController.AppendUInt8((char)H, bw);
                    CDDatabaseController.AppendUInt8((char)K, bw);
                    CDDatabaseController.AppendUInt8((char)L, bw);
                    CDDatabaseController.AppendFloat((float)DSpacing, bw);
                    // Intensities above 1 are clamped in the field itself before scaling, so the
                    // scaled value never exceeds 65535. E.g. 0.5 becomes 32767, because the cast
                    // truncates 32767.5.
                    if (RelativeIntensity > 1.0)
                    {
                        RelativeIntensity = 1.0;
                    }
                    CDDatabaseController.AppendUInt16((ushort)(kMaxScaledIntensity * RelativeIntensity), bw);
                    return stream.ToArray();
                }
            }
        }
    }
}
