using System;
using System.Collections.Generic;
using System.Linq;
using CymeTec;
using DordaLio.Model;
using Prism.Mvvm;

namespace DordaLio.ViewModel
{
    /// <summary>
    /// The crystal of a crystal pattern as the inspector's Unit Cell, Particle Size &amp; Strain,
    /// Preferred Orientation and Site Occupancy panels edit it. Each change calculates the
    /// reflexions again and redraws the pattern, and the mixture that holds it.
    /// </summary>
    public class VMCrystal : BindableBase
    {
        private readonly CDPlotSpecs plotSpecs;

        public VMCrystal(CDCrystalPattern pattern, CDPlotSpecs plotSpecs, bool preserveSymmetry)
        {
            Pattern = pattern;
            this.plotSpecs = plotSpecs;
            PreserveSymmetry = preserveSymmetry;
            Sites = Crystal.Sites.Select(site => new VMSite(site, Recalculate)).ToList();
        }

        public CDCrystalPattern Pattern { get; }

        /// <summary>Gets or sets whether a cell edit keeps the metric of the crystal system.</summary>
        public bool PreserveSymmetry { get; set; }

        public double A { get => Crystal.A; set => SetCell(0, value); }

        public double B { get => Crystal.B; set => SetCell(1, value); }

        public double C { get => Crystal.C; set => SetCell(2, value); }

        public double Alpha { get => Crystal.Alpha; set => SetCell(3, value); }

        public double Beta { get => Crystal.Beta; set => SetCell(4, value); }

        public double Gamma { get => Crystal.Gamma; set => SetCell(5, value); }

        public double Volume => Crystal.Volume;

        /// <summary>Gets or sets the particle size, in ångström.</summary>
        public double ParticleSize { get => Crystal.ParticleSize; set => Edit(() => Crystal.ParticleSize = value); }

        public double Strain { get => Crystal.Strain; set => Edit(() => Crystal.Strain = value); }

        public bool UsePreferredOrientation { get => Crystal.UsePreferredOrientation; set => Edit(() => Crystal.UsePreferredOrientation = value); }

        public PreferredOrientationType PreferredOrientationType { get => Crystal.PreferredOrientationType; set => Edit(() => Crystal.PreferredOrientationType = value); }

        public VectorType PreferredOrientationVectorType { get => Crystal.PreferredOrientationVectorType; set => Edit(() => Crystal.PreferredOrientationVectorType = value); }

        /// <summary>Gets or sets the first component of the preferred orientation's direction (h or U).</summary>
        public double PreferredOrientationX { get => Crystal.PreferredOrientationVector.X; set => SetVector(value, Crystal.PreferredOrientationVector.Y, Crystal.PreferredOrientationVector.Z); }

        public double PreferredOrientationY { get => Crystal.PreferredOrientationVector.Y; set => SetVector(Crystal.PreferredOrientationVector.X, value, Crystal.PreferredOrientationVector.Z); }

        public double PreferredOrientationZ { get => Crystal.PreferredOrientationVector.Z; set => SetVector(Crystal.PreferredOrientationVector.X, Crystal.PreferredOrientationVector.Y, value); }

        /// <summary>Gets or sets the amount of preferred orientation, 0 to 100 %.</summary>
        public double PreferredOrientationAmount { get => Crystal.PreferredOrientationAmount; set => Edit(() => Crystal.PreferredOrientationAmount = value); }

        public List<VMSite> Sites { get; }

        public List<CDReflexion> Reflexions => Crystal.Reflexions;

        private CMCrystal Crystal => Pattern.Crystal;

        public void RestoreOriginalCell()
        {
            Edit(Crystal.RestoreOriginalCell);
        }

        /// <summary>Gives the cell the metric of its crystal system again, from its edge a.</summary>
        public void ApplyCellSymmetry()
        {
            Edit(() => Crystal.SetCellParameter(0, Crystal.A, true));
        }

        /// <summary>Calculates the pattern again after a change made to its crystal.</summary>
        public void Recalculate()
        {
            Edit(() => { });
        }

        /// <summary>Tells the panels to read every value again, after the pattern was calculated elsewhere.</summary>
        public void Refresh()
        {
            RaisePropertyChanged(string.Empty);
        }

        private void SetCell(int index, double value)
        {
            Edit(() => Crystal.SetCellParameter(index, value, PreserveSymmetry));
        }

        private void SetVector(double x, double y, double z)
        {
            Edit(() => Crystal.PreferredOrientationVector = new CMVector(x, y, z));
        }

        private void Edit(Action change)
        {
            change();
            Pattern.RecalculateDiffraction(plotSpecs, false, true);
            Refresh();
        }
    }
}
