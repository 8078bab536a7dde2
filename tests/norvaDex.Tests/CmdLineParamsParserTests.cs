/*
 * Checks that the command-line parser fills the config from --Name value options and from bare
 * flags, and that it refuses help and bad values.
 */
using Xunit;

namespace norvaDex.Tests
{
    public class CmdLineParamsParserTests
    {
        [Fact]
        public void OptionsAreStoredInConfigWithSizesInBytes()
        {
            var args = "--IntervalMin 2 --TopCount 3 --MaxTotalCount 4 --MinValueKb 4 --CriticalThresholdMb 5 --CriticalProcessThresholdMb 6 --FilterSystemRegistryMftEtc --HideFileName --HideUserName".Split(' ');

            Assert.True(new CmdLineParamsParser().TryParseParams(args, out var config));

            Assert.Equal(2, config.IntervalMin);
            Assert.Equal(3, config.TopCount);
            Assert.Equal(4, config.MaxTotalCount);
            // The Kb and Mb options are stored in bytes: 4 Kb is 4 × 1024 = 4096, and 5 Mb is 5 ×
            // 1048576 = 5242880.
            Assert.Equal(4096m, config.MinValue);
            Assert.Equal(5242880m, config.CriticalThreshold);
            Assert.Equal(6291456m, config.CriticalProcessThreshold);
            Assert.True(config.FilterSystemRegistryMftEtc);
            Assert.True(config.HideFileName);
            Assert.True(config.HideUserName);
            // No option on the line sets this flag, yet the test expects it to be true.
            Assert.True(config.CleanHistoryAfterEachRequest);
        }

        /// <summary>
        /// Help, an option with no value and a non-integer value each make TryParseParams return
        /// false.
        /// </summary>
        [Theory]
        [InlineData("/?")]
        [InlineData("--TopCount")]
        [InlineData("--TopCount x")]
        public void HelpMissingOrNonIntegerValueFails(string commandLine)
        {
            Assert.False(new CmdLineParamsParser().TryParseParams(commandLine.Split(' '), out _));
        }
    }
}
