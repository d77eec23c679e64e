/*
 * Checks fixed-width field padding and cutting, and decoding of amounts whose last character
 * encodes the final digit and sign.
 */
using BrireLor;
using Xunit;

namespace BrireLor.Tests
{
    public class RuleTests
    {
        [Fact]
        public void FieldIsPaddedOrCutToItsLength()
        {
            Assert.Equal("AB   ", ClsGeneral.AddStringToRightIquia("AB", 5, " "));
            // Longer input keeps its leftmost characters.
            Assert.Equal("ABCDE", ClsGeneral.AddStringToRightIquia("ABCDEFG", 5, " "));
            Assert.Equal("00042", ClsGeneral.AddStringToLeftIquia("42", 5, "0"));
            // Left padding still cuts from the right, keeping "12345" rather than the last five
            // digits.
            Assert.Equal("12345", ClsGeneral.AddStringToLeftIquia("1234567", 5, "0"));
        }

        [Fact]
        public void OverpunchAmountsAreDecoded()
        {
            // "{" decodes to digit 0, giving "1250" before it is padded to eight.
            Assert.Equal("00001250", ClsGeneral.AddStringToLeftIquia(Program.Formatamount("125{"), 8, "0"));
            Assert.Equal("12.50", Program.FormatamountToDecimal("125{"));
            Assert.Equal("3.45", Program.FormatamountToDecimal("34E"));
            Assert.Equal("121", Program.Formatamount("12J"));
            // "J" gives digit 1 and a minus sign, and two decimal places are implied.
            Assert.Equal("-1.21", Program.FormatamountToDecimal("12J"));
            // Empty input yields empty output, not zero.
            Assert.Equal("", Program.Formatamount(""));
            Assert.Equal("", Program.FormatamountToDecimal(""));
        }
    }
}
