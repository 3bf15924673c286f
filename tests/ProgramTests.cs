/*
 * Starts the built program under mono as a separate process and reads its standard output. The
 * first test runs it without arguments and expects the usage message. The second test starts a
 * local sshd through a script, points the settings at the key it prints, and replays 90 generated
 * frames. It then waits until archives reach the server folder with none left locally, checks
 * their contents, and waits for the memory and dropped-frame log lines before killing the program.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Ionic.Zip;
using Xunit;

namespace KinectDepthRecordSystem.Tests
{
    public class ProgramTests
    {
        static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);

        /// <summary>
        /// Walks up parent folders until one holds the solution file; above the filesystem root,
        /// GetDirectoryName gives null and Path.Combine throws.
        /// </summary>
        static string FindRoot(string dir)
        {
            return File.Exists(Path.Combine(dir, "KinectDepthRecordSystem.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir));
        }

        /// <summary>
        /// Starts the built program under mono as a user does, its output going to output.
        /// </summary>
        static Process Start(string arguments, StringBuilder output)
        {
            // bin/<configuration>/net48 of the tests, as of the program
            string net48 = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            // For tests run from tests/bin/Debug/net48 this yields "Debug", so the program is
            // looked for in src/bin/Debug/net48.
            string configuration = Path.GetFileName(Path.GetDirectoryName(net48));
            string exe = Path.Combine(Root, "src", "bin", configuration, "net48", "KinectDepthRecordSystem.exe");
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            var process = Process.Start(info);
            // Lines arrive on a thread-pool thread, so appends lock the builder, as Text does; the
            // null Data at end of stream adds an empty line.
            process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            return process;
        }

        static string Text(StringBuilder output)
        {
            lock (output) return output.ToString();
        }

        [Fact]
        public void PrintsUsageWithoutSettings()
        {
            var output = new StringBuilder();
            var process = Start("", output);
            // The timed wait asserts that the program quits by itself within a minute when it is
            // given no config.
            Assert.True(process.WaitForExit(60000));
            // Without a timeout, the wait also lets the output reader finish.
            process.WaitForExit();
            Assert.Contains("Please set config file path.", Text(output));
        }

        [Fact]
        public void RecordsAndUploadsFramesFromTheSensor()
        {
            var sshd = Process.Start(new ProcessStartInfo("bash", "\"" + Path.Combine(Root, "tests", "start-sshd.sh") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // The script prints the key path; reading to the end before WaitForExit keeps a full
            // pipe from stalling the script.
            string key = sshd.StandardOutput.ReadToEnd().Trim();
            sshd.WaitForExit();
            Assert.Equal(0, sshd.ExitCode);

            using (var dir = new TempDir())
            {
                string local = Path.Combine(dir.Path, "local");
                string server = Path.Combine(dir.Path, "server");
                Directory.CreateDirectory(local);
                var settings = TestSupport.Settings(local);
                settings["ServerRootDirectory"] = server;
                settings["ServerPassKeyPath"] = key;
                string path = TestSupport.WriteSettings(dir.Path, settings);
                // 90 frames at the stub's 30 frames a second give three seconds of input.
                TestSupport.PlayFrames(dir.Path, 90);

                var output = new StringBuilder();
                var process = Start("-c \"" + path + "\"", output);
                try
                {
                    // At least two uploaded archives and no local ones mean uploads finished and,
                    // with IsRemoveSendedFiles true, local copies were removed.
                    TestSupport.WaitUntil(() => Directory.Exists(server) && TestSupport.Archives(server).Length >= 2
                                                && TestSupport.Archives(local).Length == 0, 120);

                    foreach (var archive in TestSupport.Archives(server))
                    {
                        // Archives sit in an hour folder such as 2000-01-02-13.
                        Assert.Matches(@"^\d{4}-\d\d-\d\d-\d\d$", Path.GetFileName(Path.GetDirectoryName(archive)));
                        using (var zip = ZipFile.Read(archive))
                        {
                            // FPS 10 times a one-second slice gives ten entries, named 000 to 009.
                            Assert.Equal(Enumerable.Range(0, 10).Select(i => i.ToString("000")), zip.Entries.Select(e => e.FileName));
                            var firsts = zip.Entries.Select(e =>
                            {
                                using (var data = new MemoryStream())
                                {
                                    e.Extract(data);
                                    Assert.Equal(TestSupport.FrameValues * 2, data.Length);
                                    var values = TestSupport.Values(data.ToArray());
                                    // The replayed frame n holds n in every pixel, so each entry
                                    // must be uniform.
                                    Assert.All(values, v => Assert.Equal(values[0], v));
                                    return values[0];
                                }
                            }).ToArray();
                            // The source runs at 30 frames a second and the recording at 10, so
                            // consecutive entries are expected 3 frames apart, e.g. 6, 9, ..., 33.
                            Assert.Equal(Enumerable.Range(0, 10).Select(i => firsts[0] + 3 * i), firsts.Select(v => (int)v));
                        }
                    }

                    // Memory use is logged once a minute has passed, and the dropped frames go on
                    // being logged after the file ended.
                    TestSupport.WaitUntil(() =>
                    {
                        string text = Text(output);
                        int memory = text.IndexOf("|KinectDepthRecordSystem.Program|");
                        return memory >= 0 && text.IndexOf("Kinect frame dropped", memory) > 0;
                    }, 240);
                }
                finally
                {
                    // Runs in finally so the program is stopped even when an assertion fails, and
                    // the wait lets it exit before the temporary folder is deleted.
                    Process.GetProcessById(process.Id).Kill();
                    process.WaitForExit();
                }
            }
        }
    }
}
