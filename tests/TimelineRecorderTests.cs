using System;
using System.IO;
using System.Linq;
using System.Threading;
using Ionic.Zip;
using Xunit;

namespace KinectDepthRecordSystem.Tests
{
    public class TimelineRecorderTests
    {
        /// <summary>
        /// Runs the action and returns the "timelineframe" entries of the count archives it adds to
        /// the Pictures folder; the archives, and the folder where the test made it, are removed.
        /// </summary>
        static byte[][] NewTimelineEntries(Action action, int count = 1)
        {
            string pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            bool made = !Directory.Exists(pictures);
            Directory.CreateDirectory(pictures);
            var before = Directory.GetFiles(pictures, "timeline-*.zip");
            try
            {
                action();
                byte[][] entries = null;
                TestSupport.WaitUntil(() =>
                {
                    var added = Directory.GetFiles(pictures, "timeline-*.zip").Except(before).ToArray();
                    if (added.Length < count) return false;
                    entries = added.Select(path =>
                    {
                        using (var zip = ZipFile.Read(path))
                        using (var data = new MemoryStream())
                        {
                            zip["timelineframe"].Extract(data);
                            return data.ToArray();
                        }
                    }).ToArray();
                    return true;
                });
                Assert.Equal(count, entries.Length);
                return entries;
            }
            finally
            {
                foreach (var file in Directory.GetFiles(pictures, "timeline-*.zip").Except(before)) File.Delete(file);
                if (made) Directory.Delete(pictures);
            }
        }

        [Fact]
        public void KinectRecordingWritesBitStreamOfFifteenFrames()
        {
            using (var dir = new TempDir())
            {
                TestSupport.PlayFrames(dir.Path, 15);

                var entry = NewTimelineEntries(() => new KinectRecording())[0];

                // Cleared flag and the first value 0 as 15 inverted bits, then a set flag and the
                // difference -1 (frame 0 to frame 1 of pixel 0): cleared sign, 1 as 3 inverted bits.
                Assert.Equal(0xFE, entry[0]);
                Assert.Equal(0xFF, entry[1]);
                Assert.Equal(0x19, entry[2] & 0x1F);
            }
        }

        [Fact]
        public void BitLevelRecorderWritesLargeFallsRawAndKeepsEverySave()
        {
            var recorder = new BitLevelRecorder(2, 1, 1);

            var entries = NewTimelineEntries(() =>
            {
                recorder.addFrame(new ushort[] { 0 });
                recorder.addFrame(new ushort[] { 20 });
                Thread.Sleep(20);
                recorder.addFrame(new ushort[] { 0 });
                recorder.addFrame(new ushort[] { 20 });
            }, 2);

            // A cleared flag and the raw 0 as 15 inverted bits, then for the difference -20 a
            // cleared flag and the raw 20.
            Assert.All(entries, entry => Assert.Equal(new byte[] { 0xFE, 0xFF, 0xD6, 0xFF }, entry));
        }

        [Fact]
        public void BitStreamPacksInvertedValuesLeastSignificantFirst()
        {
            var bs = new BitStream(4);
            bs.Write(true);            // bit 0: 1
            bs.Write((UInt16)5, 3);    // bits 1-3: 101 inverted, 0 1 0
            bs.Write(2, 2);            // bit 4: sign 1, bits 5-6: 10 inverted, 1 0
            bs.Write(0, 1);            // bit 7: sign 0, bit 8: 1
            bs.Write(-1, 1);           // bit 9: sign 0, bit 10: 0

            Assert.Equal(new byte[] { 0x35, 0x01, 0, 0 }, bs.Data);
            Assert.Equal(2, bs.Size);
        }

        [Fact]
        public void TimelineZippingRecorderWritesTimeOrderedDifferences()
        {
            var recorder = new TimelineZippingRecorder(2, 2, 1);
            recorder.addFrame(new ushort[] { 10, 20 });

            // Two saves a moment apart keep an archive each.
            var entries = NewTimelineEntries(() =>
            {
                recorder.addFrame(new ushort[] { 13, 25 });
                Thread.Sleep(20);
                recorder.addFrame(new ushort[] { 10, 20 });
                recorder.addFrame(new ushort[] { 13, 25 });
            }, 2);

            // Pixel by pixel in time order: 10 13 20 25, stored as 10 and each value minus the next.
            Assert.All(entries, entry => Assert.Equal(new ushort[] { 10, unchecked((ushort)-3), unchecked((ushort)-7), unchecked((ushort)-5) }, TestSupport.Values(entry)));
        }
    }
}
