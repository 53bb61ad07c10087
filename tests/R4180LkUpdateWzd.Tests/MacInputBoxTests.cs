/*
 * Tests how MacInputBox checks MAC addresses against a window that the constructor sets in the
 * shared Settings before each test. MacCheck raises a value below MacMin and refuses one above
 * MacMax, while ErrCheck and BoolCheck refuse both sides.
 */
using R4180LkUpdateWzd.Models;
using R4180LkUpdateWzd.Properties;
using Xunit;

namespace R4180LkUpdateWzd.Tests
{
    public class MacInputBoxTests
    {
        public MacInputBoxTests()
        {
            // xUnit builds a new class instance for every test, so this window of
            // 00-11-22-00-00-10 to 00-11-22-00-01-00 is reset before each test runs.
            Settings.Default.MacMin = "00-11-22-00-00-10";
            Settings.Default.MacMax = "00-11-22-00-01-00";
        }

        [Fact]
        public void MacCheck_RaisesALowValueToMacMinAndRefusesOneOverMacMax()
        {
            // 0F is one below MacMin's 10, so MacCheck accepts it (empty result) and rewrites the
            // ref value to MacMin.
            string low = "00-11-22-00-00-0F";
            Assert.Equal(string.Empty, MacInputBox.MacCheck(ref low));
            Assert.Equal("00-11-22-00-00-10", low);

            string inRange = "00-11-22-00-00-FF";
            Assert.Equal(string.Empty, MacInputBox.MacCheck(ref inRange));
            Assert.Equal("00-11-22-00-00-FF", inRange);

            string high = "00-11-22-00-01-01";
            // The refusal message names MacMax.
            Assert.Contains("00-11-22-00-01-00", MacInputBox.MacCheck(ref high));
        }

        [Fact]
        public void ErrCheckAndBoolCheck_RefuseBothSidesOfTheRange()
        {
            string low = "00-11-22-00-00-0F";
            string high = "00-11-22-00-01-01";
            string max = "00-11-22-00-01-00";
            // ErrCheck refuses the value one below MacMin that MacCheck would have raised, and it
            // accepts MacMax itself, so the upper bound is inclusive.
            Assert.NotEqual(string.Empty, MacInputBox.ErrCheck(ref low));
            Assert.NotEqual(string.Empty, MacInputBox.ErrCheck(ref high));
            Assert.Equal(string.Empty, MacInputBox.ErrCheck(ref max));

            Assert.False(MacInputBox.BoolCheck(low));
            Assert.False(MacInputBox.BoolCheck(high));
            Assert.True(MacInputBox.BoolCheck("00-11-22-00-00-10"));
        }
    }
}
