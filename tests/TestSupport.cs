using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

// The tests share the process-wide KINECT_DEPTH_FILE, the Pictures folder and port 22.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KinectDepthRecordSystem.Tests
{
    /// <summary>
    /// A temporary folder for one test, removed with all it holds when the test ends.
    /// </summary>
    sealed class TempDir : IDisposable
    {
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "kinect-test-" + Guid.NewGuid().ToString("N"));

        public TempDir()
        {
            Directory.CreateDirectory(Path);
        }

        public void Dispose()
        {
            Directory.Delete(Path, true);
        }
    }

    static class TestSupport
    {
        public const int FrameValues = 512 * 424;

        /// <summary>
        /// Writes count raw frames, frame n holding n in every pixel, then extraValues more values,
        /// and points the Kinect stand-in at the file.
        /// </summary>
        public static string PlayFrames(string dir, int count, int extraValues = 0)
        {
            string path = Path.Combine(dir, "frames.raw");
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                for (int i = 0; i < count * FrameValues + extraValues; i++)
                {
                    writer.Write((ushort)(i / FrameValues));
                }
            }
            Environment.SetEnvironmentVariable("KINECT_DEPTH_FILE", path);
            return path;
        }

        /// <summary>
        /// Settings recording every hour into root at FPS 10 in slices of one second, with no
        /// usable key for the uploads.
        /// </summary>
        public static JObject Settings(string root)
        {
            return JObject.FromObject(new
            {
                FPS = 10,
                SaveIntervalSecond = 1,
                ServerId = Environment.UserName,
                ServerIp = "127.0.0.1",
                ServerRootDirectory = Path.Combine(root, "server"),
                ServerPassKeyPath = Path.Combine(root, "no-key"),
                RootDirectory = root,
                CompressLevel = "BestSpeed",
                IsRemoveSendedFiles = true,
                RecordingTime = new { Start = 0, End = 23 },
            });
        }

        public static string WriteSettings(string dir, JObject settings)
        {
            string path = Path.Combine(dir, "settings.json");
            File.WriteAllText(path, settings.ToString());
            return path;
        }

        public static Config ReadSettings(string dir, JObject settings)
        {
            return new Config(WriteSettings(dir, settings));
        }

        /// <summary>
        /// Sends the program's log messages to the returned queue.
        /// </summary>
        public static ConcurrentQueue<string> CaptureLog()
        {
            var messages = new ConcurrentQueue<string>();
            NLog.Config.SimpleConfigurator.ConfigureForTargetLogging(
                new NLog.Targets.MethodCallTarget("test", (info, args) => messages.Enqueue(info.FormattedMessage)),
                NLog.LogLevel.Info);
            return messages;
        }

        /// <summary>
        /// Polls until the condition holds; an IOException counts as not yet, as for a file still
        /// being written.
        /// </summary>
        public static void WaitUntil(Func<bool> condition, int seconds = 60)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                try
                {
                    if (condition()) return;
                }
                catch (IOException) when (DateTime.UtcNow < end)
                {
                }
                Assert.True(DateTime.UtcNow < end, "timed out waiting");
                Thread.Sleep(100);
            }
        }

        public static string[] Archives(string dir)
        {
            return Directory.GetFiles(dir, "timeline-*.zip", SearchOption.AllDirectories);
        }

        public static ushort[] Values(byte[] bytes)
        {
            return Enumerable.Range(0, bytes.Length / 2).Select(i => BitConverter.ToUInt16(bytes, i * 2)).ToArray();
        }
    }
}
