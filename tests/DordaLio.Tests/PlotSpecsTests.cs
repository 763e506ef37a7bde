using System;
using System.Collections.Generic;
using DordaLio.Model;
using Xunit;

namespace DordaLio.Tests
{
    public class PlotSpecsTests
    {
        /// <summary>A private copy of the shared settings, Cu Kα1 X-rays.</summary>
        private static CDPlotSpecs Specs()
        {
            CDPlotSpecs ps = CDPlotSpecs.Instance.Clone();
            ps.SimulationType = SimulationType.XRD;
            ps.Lambda = 1.5406;
            return ps;
        }

        [Theory]
        // Cu Kα1: sin θ = 1.5406/(2·2.82) = 0.273156, 2θ = 31.7043°.
        [InlineData(AxisType.TTH, 2.82, 31.70431)]
        [InlineData(AxisType.D, 2.82, 2.82)]
        [InlineData(AxisType.DStar, 2.5, 0.4)]
        [InlineData(AxisType.Q, Math.PI, 2.0)]
        // 0.505556 ms/(m·Å) · 10 m · sin 45° · 1 Å = 3.574821 ms.
        [InlineData(AxisType.TOF, 1.0, 3.574821)]
        // 6.19921 keV·Å / (1 Å · sin 30°) = 12.39842 keV.
        [InlineData(AxisType.EDX, 1.0, 12.39842)]
        public void AxisPositionsRoundTripThroughTheDSpacing(AxisType axis, double d, double x)
        {
            CDPlotSpecs ps = Specs();
            ps.DistanceTOF = 10.0;
            ps.ThetaTOF = Math.PI / 4.0;
            ps.ThetaEDX = Math.PI / 6.0;
            ps.AxisType = axis;

            Assert.Equal(x, ps.XForDSpacing(d), 5);
            Assert.Equal(d, ps.DSpacingForX(x), 5);
            Assert.Equal(x, ps.XForDSpacing(ps.DSpacingForX(x)), 10);
        }

        [Fact]
        public void TimeOfFlightIsInMilliseconds()
        {
            CDPlotSpecs ps = Specs();
            ps.DistanceTOF = 10.0;
            ps.ThetaTOF = Math.PI / 4.0;
            // ×1000 gives the GSAS DIFC in µs/Å.
            Assert.Equal(3574.821, ps.TOFForDSpacing(1.0) * 1000, 3);
        }

        [Fact]
        public void PeakWidthConvertsWithTheDerivativeAtTheCentreOfThePlot()
        {
            CDPlotSpecs ps = Specs();
            ps.AxisType = AxisType.TTH;
            ps.XMin = 50.0;
            ps.XMax = 70.0;
            // At 2θ = 60° d = λ; Δd = d·cot θ·Δθ = 1.5406 · √3 · (0.05° in rad) = 0.0023286 Å,
            // Δd* = Δd/d² = 0.00098111 Å⁻¹.
            Assert.Equal(0.0023286, ps.ConvertPeakWidth(0.1, AxisType.TTH, AxisType.D), 7);
            Assert.Equal(0.00098111, ps.ConvertPeakWidth(0.1, AxisType.TTH, AxisType.DStar), 8);
            Assert.Equal(0.1, ps.ConvertPeakWidth(ps.ConvertPeakWidth(0.1, AxisType.TTH, AxisType.D), AxisType.D, AxisType.TTH), 10);
        }

        [Fact]
        public void DeltaXSpansTheCalculatedRange()
        {
            CDPlotSpecs ps = Specs();
            ps.XMinLimit = 10.0;
            ps.XMaxLimit = 20.0;
            ps.NumProfilePoints = 1001;
            Assert.Equal(0.01, ps.DeltaX, 12);
        }

        [Fact]
        public void ChangingLambdaNotifiesAndLeavesTheSharedInstanceAlone()
        {
            CDPlotSpecs ps = Specs();
            var names = new List<string>();
            ps.PropertyChanged += (s, e) => names.Add(e.PropertyName);

            ps.Lambda = 0.7093;

            Assert.Contains(nameof(CDPlotSpecs.Lambda), names);
            Assert.NotEqual(0.7093, CDPlotSpecs.Instance.Lambda);
        }

        [Fact]
        public void RadiationAndUnitsFollowTheSettings()
        {
            CDPlotSpecs ps = Specs();
            ps.SimulationType = SimulationType.TEM;
            Assert.Equal(RadiationType.Electrons, ps.RadiationType);
            ps.SimulationType = SimulationType.TOF;
            Assert.Equal(RadiationType.Neutrons, ps.RadiationType);
            ps.AxisType = AxisType.EDX;
            Assert.Equal("keV", ps.XUnits);
        }

        [Fact]
        public void TheAxisFollowsTheSimulationTypeAndTheCalculatedRangeKeepsItsDSpacings()
        {
            CDPlotSpecs ps = Specs();
            ps.AxisType = AxisType.TTH;
            ps.XMinLimit = 5;
            ps.XMaxLimit = 90;
            double dHigh = ps.DSpacingForX(5), dLow = ps.DSpacingForX(90);

            // EDX excludes 2θ: the axis moves to energy, over the energies of the same spacings.
            ps.SimulationType = SimulationType.EDX;
            Assert.Equal(AxisType.EDX, ps.AxisType);
            Assert.Equal(dHigh, ps.DSpacingForX(ps.XMinLimit), 9);
            Assert.Equal(dLow, ps.DSpacingForX(ps.XMaxLimit), 9);

            // d applies to every type, so it stays.
            ps.AxisType = AxisType.D;
            Assert.Equal(dLow, ps.XMinLimit, 9);
            Assert.Equal(dHigh, ps.XMaxLimit, 9);
            ps.SimulationType = SimulationType.TOF;
            Assert.Equal(AxisType.D, ps.AxisType);

            // From time of flight back to X-rays the axis moves to 2θ, on the range it started with.
            ps.AxisType = AxisType.TOF;
            ps.SimulationType = SimulationType.XRD;
            Assert.Equal(AxisType.TTH, ps.AxisType);
            Assert.Equal(5, ps.XMinLimit, 9);
            Assert.Equal(90, ps.XMaxLimit, 9);

            // Electrons keep 2θ, at their own small angles for the same spacings.
            ps.SimulationType = SimulationType.TEM;
            Assert.Equal(AxisType.TTH, ps.AxisType);
            Assert.Equal(dLow, ps.DSpacingForX(ps.XMaxLimit), 9);
            Assert.True(ps.XMaxLimit < 2);
        }
    }
}
