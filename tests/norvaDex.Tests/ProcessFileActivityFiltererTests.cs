/*
 * Checks that a metadata-file write by System or Registry is dropped, while an ordinary System
 * write and another process's $Mft write are kept.
 */
using norvaDex.Collector;
using Xunit;

namespace norvaDex.Tests
{
    public class ProcessFileActivityFiltererTests
    {
        [Fact]
        public void SystemAndRegistryMetadataWritesAreDropped()
        {
            var filterer = new ProcessFileActivityFilterer();

            Assert.True(filterer.ShouldBeFilteredOut("System", @"C:\$Mft"));
            Assert.True(filterer.ShouldBeFilteredOut("Registry", @"C:\$LogFile"));
            Assert.False(filterer.ShouldBeFilteredOut("System", @"C:\data.txt"));
            Assert.False(filterer.ShouldBeFilteredOut("notepad.exe", @"C:\$Mft"));
        }
    }
}
