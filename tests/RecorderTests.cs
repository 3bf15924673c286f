using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SharpCompress.Archives.Zip;
using Xunit;

namespace KinectDepthRecordSystem.Tests
{
    public class RecorderTests
    {
        [Fact]
        public void DepthFrameStreamGivesOnlyWholeFrames()
        {
            using (var dir = new TempDir())
            {
                // Two whole frames, holding 0 and 1, then half a frame of 2s.
                TestSupport.PlayFrames(dir.Path, 2, TestSupport.FrameValues / 2);
                var frames = new List<KinectFrameData>();
                var manager = new RxKinectManager();
                manager.DepthFrameStream.Subscribe(frame => { lock (frames) frames.Add(frame); });

                TestSupport.WaitUntil(() => { lock (frames) return frames.Count == 2; });
                // The half frame follows the second whole one within a frame's time.
                Thread.Sleep(2000);

                lock (frames)
                {
                    // Still two after the extra wait, so the half frame was never emitted.
                    Assert.Equal(2, frames.Count);
                    for (int n = 0; n < 2; n++)
                    {
                        Assert.Equal(TestSupport.FrameValues, frames[n].Frame.Length);
                        Assert.All(frames[n].Frame, value => Assert.Equal(n, value));
                    }
                }
            }
        }

        [Fact]
        public void RecordsNothingOutsideRecordingHours()
        {
            int hour = DateTime.Now.Hour;
            var excluded = new List<int[]>();
            // Ranges that leave out the current hour: at 14 these are 15 to 23 and 0 to 13; at 0
            // or 23 only one range exists.
            if (hour < 23) excluded.Add(new[] { hour + 1, 23 });
            if (hour > 0) excluded.Add(new[] { 0, hour - 1 });

            foreach (var hours in excluded)
            {
                using (var dir = new TempDir())
                {
                    var settings = TestSupport.Settings(dir.Path);
                    settings["RecordingTime"]["Start"] = hours[0];
                    settings["RecordingTime"]["End"] = hours[1];
                    TestSupport.PlayFrames(dir.Path, 30);
                    int seen = 0;
                    var manager = new RxKinectManager();
                    manager.DepthFrameStream.Subscribe(_ => Interlocked.Increment(ref seen));
                    new RxSimpleRecorder(manager, TestSupport.ReadSettings(dir.Path, settings)).StartRecroding();

                    // All 30 frames passing the stream, plus two seconds for a save, shows that
                    // nothing was written rather than not yet written.
                    TestSupport.WaitUntil(() => seen == 30);
                    Thread.Sleep(2000);

                    Assert.Empty(TestSupport.Archives(dir.Path));
                }
            }
        }

        /// <summary>
        /// Records one slice of 30 frames with the recorder, whose send fails for want of a key,
        /// and returns the archive that stays although IsRemoveSendedFiles is true.
        /// </summary>
        static string RecordSliceWithoutKey(string dir, Func<RxKinectManager, Config, RxBaseRecorder> recorder)
        {
            // Captured before recording starts so the failure message cannot be missed.
            var log = TestSupport.CaptureLog();
            TestSupport.PlayFrames(dir, 30);
            recorder(new RxKinectManager(), TestSupport.ReadSettings(dir, TestSupport.Settings(dir))).StartRecroding();

            // The send fails because ServerPassKeyPath names a file that is not there.
            TestSupport.WaitUntil(() => log.Contains("Send Faild"));

            Assert.DoesNotContain("Send Finish", log);
            // 30 frames at 30 per second fill one one-second slice, hence exactly one archive.
            return Assert.Single(TestSupport.Archives(dir));
        }

        [Fact]
        public void FailedSendKeepsTheArchive()
        {
            using (var dir = new TempDir())
            {
                // The returned path goes unused; the helper's assertions are the test.
                RecordSliceWithoutKey(dir.Path, (manager, config) => new RxSimpleRecorder(manager, config));
            }
        }

        [Fact]
        public void FailedSaveIsLoggedAndRecordingGoesOn()
        {
            using (var dir = new TempDir())
            {
                var log = TestSupport.CaptureLog();
                // Files in place of this hour's folder make the saves fail until they are removed.
                var blockers = new[] { DateTime.Now, DateTime.Now.AddMinutes(1) }
                    .Select(time => Path.Combine(dir.Path, time.ToString("yyyy'-'MM'-'dd'-'HH"))).Distinct().ToArray();
                foreach (var blocker in blockers) File.WriteAllText(blocker, "");
                TestSupport.PlayFrames(dir.Path, 120);
                int seen = 0;
                var manager = new RxKinectManager();
                manager.DepthFrameStream.Subscribe(_ => Interlocked.Increment(ref seen));
                new RxSimpleRecorder(manager, TestSupport.ReadSettings(dir.Path, TestSupport.Settings(dir.Path))).StartRecroding();

                TestSupport.WaitUntil(() => log.Contains("Save Faild"));
                // Removing the files after the first failure lets the following slices save into a
                // real folder.
                foreach (var blocker in blockers) File.Delete(blocker);

                // 120 frames are four seconds of input, leaving slices after the unblocking.
                TestSupport.WaitUntil(() => seen == 120);
                Thread.Sleep(2000);

                // Any archive proves recording went on after the failed save.
                Assert.NotEmpty(TestSupport.Archives(dir.Path));
            }
        }

        [Fact]
        public void Rx7zipRecorderWritesTheSliceAsOneLzmaEntry()
        {
            using (var dir = new TempDir())
            {
                string path = RecordSliceWithoutKey(dir.Path, (manager, config) => new Rx7zipRecorder(manager, config));
                Assert.Matches(@"^\d{4}-\d\d-\d\d-\d\d$", Path.GetFileName(Path.GetDirectoryName(path)));
                using (var archive = ZipArchive.Open(path))
                using (var data = new MemoryStream())
                {
                    var entry = Assert.Single(archive.Entries);
                    // The whole slice is one entry named "0" instead of one entry per frame.
                    Assert.Equal("0", entry.Key);
                    Assert.Equal(SharpCompress.Common.CompressionType.LZMA, entry.CompressionType);
                    using (var stream = entry.OpenEntryStream()) stream.CopyTo(data);

                    var values = TestSupport.Values(data.ToArray());
                    // Ten frames of the slice are stored back to back.
                    Assert.Equal(10 * TestSupport.FrameValues, values.Length);
                    for (int k = 0; k < 10; k++)
                    {
                        var frame = new ArraySegment<ushort>(values, k * TestSupport.FrameValues, TestSupport.FrameValues);
                        // Frame k of the slice is expected to hold the first value plus 3k, three
                        // source frames apart.
                        Assert.All(frame, value => Assert.Equal(values[0] + 3 * k, value));
                    }
                }
            }
        }
    }
}
