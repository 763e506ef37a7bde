/*
 * Checks the scattering-factor table held by the VMScatteringFactors singleton: X-ray factors at
 * zero and non-zero angle, lookup of ions with fallback to the bare element, and the neutron
 * lengths and masses stored with each entry. Only the first test resets the singleton to its
 * factory table; the other two read whatever table it holds.
 */
using DordaLio.Model;
using DordaLio.ViewModel;
using Xunit;

namespace DordaLio.Tests
{
    public class ScatteringFactorTests
    {
        [Fact]
        public void DefaultTableGivesTheElectronCountAtZeroAngleAndLessFurtherOut()
        {
            // Resetting first makes the checks below run against the factory table rather than any
            // state left in the shared singleton.
            VMScatteringFactors.Instance.ResetFactoryCommand.Execute(null);
            Assert.True(VMScatteringFactors.Instance.ScatteringFactors.Count > 200);

            CDAtomicScatteringFactor sodium = VMScatteringFactors.FactorForSymbol("Na");
            CDAtomicScatteringFactor chlorine = VMScatteringFactors.FactorForSymbol("Cl");
            // At zero angle an X-ray factor equals the electron count, so Na gives 11 and Cl gives
            // 17, checked to one decimal place.
            Assert.Equal(11.0, sodium.XRayFactor(0.0), 1);
            Assert.Equal(17.0, chlorine.XRayFactor(0.0), 1);
            // Further out the factor falls: both ranges lie below the zero-angle values of 11 and
            // 17.
            Assert.InRange(sodium.XRayFactor(0.5), 3.0, 10.0);
            Assert.InRange(chlorine.XRayFactor(0.5), 5.0, 15.0);
            // The sodium ion has one electron fewer.
            Assert.Equal(10.0, VMScatteringFactors.FactorForSymbol("Na+").XRayFactor(0.0), 1);
        }

        [Fact]
        public void FactorForSymbolFindsIonsAndFallsBackToTheElement()
        {
            Assert.Equal("Na+", VMScatteringFactors.FactorForSymbol("Na+").Symbol);
            Assert.Equal("O2-", VMScatteringFactors.FactorForSymbol("O2-").Symbol);
            // Fe5+ and O1 are expected to resolve to the bare element; an unknown element, a bare
            // charge and an empty string give null.
            Assert.Equal("Fe", VMScatteringFactors.FactorForSymbol("Fe5+").Symbol);
            Assert.Equal("O", VMScatteringFactors.FactorForSymbol("O1").Symbol);
            Assert.Null(VMScatteringFactors.FactorForSymbol("Xq"));
            Assert.Null(VMScatteringFactors.FactorForSymbol("3+"));
            Assert.Null(VMScatteringFactors.FactorForSymbol(""));
        }

        [Fact]
        public void NeutronLengthsAndMassesComeWithTheTable()
        {
            CDAtomicScatteringFactor hydrogen = VMScatteringFactors.FactorForSymbol("H");
            Assert.True(hydrogen.HasB);
            // Hydrogen's neutron scattering length is negative and oxygen's positive, so the signs
            // show the lengths were loaded.
            Assert.True(hydrogen.B < 0);
            Assert.True(VMScatteringFactors.FactorForSymbol("O").B > 0);
            Assert.Equal(22.99, VMScatteringFactors.FactorForSymbol("Na").Mass, 2);
            // An ion is expected to carry its element's neutron length, since the nucleus is the
            // same.
            Assert.Equal(VMScatteringFactors.FactorForSymbol("Fe").B, VMScatteringFactors.FactorForSymbol("Fe3+").B);
            Assert.False(VMScatteringFactors.FactorForSymbol("Cf").HasB);
        }
    }
}
