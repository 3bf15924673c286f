/*
 * Writes settings JSON into a temporary folder and reads it back through Config, checking that
 * each value maps to its property and that a missing IsRemoveSendedFiles key reads as false. It
 * also checks that an unaccepted compression name or a root directory that does not exist makes
 * the constructor throw IOException.
 */
using System.IO;
using Ionic.Zlib;
using Xunit;

namespace KinectDepthRecordSystem.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void ReadsSettingsAndRefusesUnknownLevelOrMissingRoot()
        {
            using (var dir = new TempDir())
            {
                var settings = TestSupport.Settings(dir.Path);
                settings["CompressLevel"] = "BestCompression";
                settings["RecordingTime"]["Start"] = 7;
                settings["RecordingTime"]["End"] = 18;
                // Dropping the key is checked at the IsRemoveSendedFile assertion, which expects
                // false although Settings sets it true.
                settings.Remove("IsRemoveSendedFiles");

                var config = TestSupport.ReadSettings(dir.Path, settings);
                Assert.Equal(10, config.FPS);
                Assert.Equal(1, config.SaveIntervalSecond);
                Assert.Equal("127.0.0.1", config.ServerIp);
                Assert.Equal(Path.Combine(dir.Path, "server"), config.ServerRootDirectory);
                Assert.Equal(Path.Combine(dir.Path, "no-key"), config.ServerPassKeyPath);
                Assert.Equal(dir.Path, config.RootDirectory);
                Assert.Equal(CompressionLevel.BestCompression, config.ComplessLevel);
                Assert.Equal(7, config.StartHour);
                Assert.Equal(18, config.EndHour);
                Assert.False(config.IsDebug);
                Assert.False(config.IsRemoveSendedFile);

                settings["CompressLevel"] = "Fastest";
                // BestCompression and Default are accepted, but this other Ionic level name is
                // refused.
                Assert.Throws<IOException>(() => TestSupport.ReadSettings(dir.Path, settings));

                // Restoring an accepted level makes the missing root the only cause of the next
                // throw.
                settings["CompressLevel"] = "Default";
                settings["RootDirectory"] = Path.Combine(dir.Path, "missing");
                Assert.Throws<IOException>(() => TestSupport.ReadSettings(dir.Path, settings));
            }
        }
    }
}
