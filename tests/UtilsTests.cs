/*
 * Checks that CompareVersionStrings compares each part as a number, so 2.10.0 is newer than 2.6.0,
 * and throws ArgumentException when the two strings have different numbers of parts.
 */
using System;
using UploaderCore;
using Xunit;

namespace UploaderTests
{
    public class UtilsTests
    {
        [Fact]
        public void CompareVersionStringsOrdersVersionsForTheUpdateCheck()
        {
            Assert.Equal(0, Utils.CompareVersionStrings("2.6.0", "2.6.0"));
            Assert.Equal(-1, Utils.CompareVersionStrings("2.6.0", "2.10.0"));
            Assert.Equal(1, Utils.CompareVersionStrings("2.6.0", "2.5.9"));
            Assert.Throws<ArgumentException>(() => Utils.CompareVersionStrings("2.6.0", "2.6"));
        }
    }
}
