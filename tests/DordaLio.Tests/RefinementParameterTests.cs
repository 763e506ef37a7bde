/*
 * Each test stands alone. One formats value and error pairs. One allocates an unmanaged
 * RefinementCrystal, walks to a nested field with two GetPointer calls and frees the memory in a
 * finally block. One records the property names raised through PropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DordaLio.ViewModel;
using DordaLio.ViewModel.Refinement;
using Xunit;

namespace DordaLio.Tests
{
    /// <summary>
    /// The refinement parameters' change notification, the wrapper's field addresses and the
    /// value(uncertainty) format.
    /// </summary>
    public class RefinementParameterTests
    {
        /// <summary>
        /// The cases show a rule. An error whose leading digit is 1 keeps two digits (12, 20 from
        /// 0.0196, 15), and an error of 3 keeps one. The value is rounded to the error's last
        /// digit, and a zero error gives four decimals and no parentheses.
        /// </summary>
        [Theory]
        [InlineData(1.23456, 0.0012, "1.2346(12)")]
        [InlineData(0.2543, 0.003, "0.254(3)")]
        [InlineData(-0.25, 0.0196, "-0.250(20)")]
        [InlineData(123.4, 15.0, "123(15)")]
        [InlineData(5.0, 0.0, "5.0000")]
        public void FormattedNumberPutsTheUncertaintyInTheLastDigits(double value, double error, string expected)
        {
            Assert.Equal(expected, VMUtils.FormattedNumber(value, error));
        }

        [Fact]
        public void GetPointerAddressesAFieldOfAnEmbeddedRecord()
        {
            // AllocHGlobal leaves the block uninitialised, so the test reads back only the field
            // it has written.
            IntPtr crystal = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(RefinementCrystal)));
            try
            {
                IntPtr errors = RefinementWrapper.GetPointer<RefinementCrystal>(crystal, "errors");
                IntPtr aError = RefinementWrapper.GetPointer<RefinementCrystalErrors>(errors, "aError");
                Marshal.WriteInt64(aError, BitConverter.DoubleToInt64Bits(0.0025));
                // aError must lie 16 bytes past the start of the errors record embedded in the
                // crystal.
                Assert.Equal(crystal.ToInt64() + Marshal.OffsetOf(typeof(RefinementCrystal), "errors").ToInt64() + 16, aError.ToInt64());
                Assert.Equal(0.0025, RefinementWrapper.ToDouble(aError));

                var parameter = new CDRefinementParameter("a", aError);
                // The parameter takes its value from the double at the pointer it was given.
                parameter.SetInitialValueUsingPointedToValue();
                Assert.Equal(0.0025, parameter.Value);
            }
            finally
            {
                Marshal.FreeHGlobal(crystal);
            }
        }

        [Fact]
        public void WovenAndNamedNotificationsReachTheSameEvent()
        {
            var parameter = new CDRefinementMasterWavelengthParameter();
            var names = new List<string>();
            parameter.PropertyChanged += (sender, e) => names.Add(e.PropertyName);

            parameter.Damping = 0.5;
            parameter.UseDualWavelength = true;

            Assert.Contains("Damping", names);
            Assert.Contains("IsLeaf", names);
            // The assertions check only that each name arrives, not which setter raised IsLeaf.
            Assert.Contains("UseDualWavelength", names);
        }
    }
}
