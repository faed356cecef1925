/*
 * Tests NumberUtil's money helpers: writing Turkish decimal text, reading numbers with either
 * separator, and rounding to two places for device amounts.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace TorraLia.HuginS1.Tests
{
    public class NumberUtilTests
    {
        [Fact]
        public void ToTurkish_UsesCommaAndTwoPlaces()
        {
            Assert.Equal("12,50", NumberUtil.ToTurkish(12.5m));
            // No thousands separator is written, and 1234.567 rounds to 1234,57.
            Assert.Equal("1234,57", NumberUtil.ToTurkish(1234.567m));
        }

        [Fact]
        public void Parse_ReadsBothSeparators_BlankOrBadIsZero()
        {
            Assert.Equal(12.5m, NumberUtil.Parse("12,50"));
            Assert.Equal(12.5m, NumberUtil.Parse(" 12.50 "));
            // Both separator orders read as 1234.56. Null, blank and non-numeric text read as 0.
            Assert.Equal(1234.56m, NumberUtil.Parse("1.234,56"));
            Assert.Equal(1234.56m, NumberUtil.Parse("1,234.56"));
            Assert.Equal(0m, NumberUtil.Parse(null));
            Assert.Equal(0m, NumberUtil.Parse(" "));
            Assert.Equal(0m, NumberUtil.Parse("abc"));
        }

        [Fact]
        public void ToHuginAmount_RoundsAwayFromZeroToTwoPlaces()
        {
            Assert.Equal(2.35m, NumberUtil.ToHuginAmount(2.345m));
            Assert.Equal(-2.35m, NumberUtil.ToHuginAmount(-2.345m));
            // The result keeps a scale of two, so JSON writes 12.50 and not 12.5.
            Assert.Equal("{\"amount\":12.50}", new JObject { ["amount"] = NumberUtil.ToHuginAmount(12.5m) }.ToString(Newtonsoft.Json.Formatting.None));
        }
    }
}
