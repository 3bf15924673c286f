/*
 * Buffers a batch of depth frames pixel by pixel in time order. On save, it encodes each step
 * between consecutive samples either as a short signed difference or as a raw 15-bit value, packed
 * into a bit stream. It then prints a histogram of difference magnitudes and the elapsed time, and
 * zips the packed bytes into the current user's Pictures folder. BitStream packs bits least
 * significant first into a fixed, zero-initialized byte buffer and reports how many bytes it has
 * used.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

namespace KinectDepthRecordSystem
{
    class BitLevelRecorder : BaseRecorder
    {
        protected ushort[] timelineFrames;

        public BitLevelRecorder(int saveInterval_, int width=512, int height=424) : base(saveInterval_, width, height)
        {
            // Holds saveInterval samples per pixel; 15 × 512 × 424 gives 3,256,320 ushorts.
            timelineFrames = new ushort[saveInterval_ * width * height];
        }

        public override void processFrame(ushort[] frame, int index)
        {
            // Pixel p keeps its samples at p*saveInterval up to p*saveInterval+saveInterval-1;
            // with an interval of 15, pixel 2 at slot 3 lands at index 33.
            for (int i = 0; i < frameHeight; i++)
            {
                for (int j = 0; j < frameWidth; j++)
                {
                    // 時刻優先でデータを保存
                    timelineFrames[(i * frameWidth + j) * saveInterval + index] = frame[i * frameWidth + j];
                }
            }
        }

        public override int save()
        {
            // The buffer is sized at 2 bytes per sample, which matches the worst case: the header
            // takes 16 bits, and each later sample takes at most 16 (a flag plus 15 bits).
            BitStream bs = new BitStream(timelineFrames.Length * 2);

            int bitSize = 3;

            System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
            sw.Start();
            // A false flag marks a raw 15-bit value; the first sample is written this way.
            bs.Write(false);
            bs.Write(timelineFrames[0], 15);
            for (int i = 0; i < timelineFrames.Length-1; i++)
            {
                // The difference is previous minus next, and the array is scanned linearly, so the
                // last sample of one pixel is also compared with the first sample of the next.
                int sub = timelineFrames[i] - timelineFrames[i + 1];
                // A difference whose magnitude fits in bitSize bits takes the short path with a
                // sign bit; with bitSize 3 a difference of 8 or more either way writes the raw value.
                if (Math.Abs(sub) >= (1 << bitSize))
                {
                    bs.Write(false);
                    bs.Write(timelineFrames[i+1], 15);
                }
                else
                {
                    // The short path costs 5 bits: the flag, a sign bit from Write(int, count),
                    // and three magnitude bits.
                    bs.Write(true);
                    bs.Write(sub, bitSize);
                }
            }

            // Buckets count floor(log2 |diff|); a difference of 0 or 1 lands in bucket 0, while 13
            // halves to 6, 3 and 1 and lands in bucket 3; 65535 reaches bucket 15.
            int[] log_2 = new int[16];
            char[] ca = new char[timelineFrames.Length];
            ca[0] = (char)timelineFrames[0];
            for (int i = 0; i < timelineFrames.Length-1; i++)
            {
                int diff = timelineFrames[i] - timelineFrames[i + 1];
                ca[i + 1] = (char)diff;

                if (diff < 0)
                {
                    diff = -diff;
                }

                int logValue = 0;
                while (diff > 1)
                {
                    diff /= 2;
                    ++logValue;
                }

                log_2[logValue] += 1;
            }

            System.Console.WriteLine("log_2() count percent");
            for (int i = 0; i < 16; ++i)
            {
                // Percentages divide by the sample count, which is one more than the number of
                // differences, so the column sums to just under 100.
                System.Console.WriteLine(i + " " + log_2[i] + " " + (double)log_2[i] / timelineFrames.Length * 100);
            }

            sw.Stop();
            System.Console.WriteLine(sw.Elapsed +"ms");

            // ファイル名
            String filename = System.DateTime.UtcNow.ToString("HH'-'mm'-'ss'-'fff");

            // The archive path joins the user's Pictures folder with the UTC time of day, down to
            // the millisecond.
            var dir = System.Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);

            Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile();
            zip.CompressionLevel = Ionic.Zlib.CompressionLevel.BestSpeed;

            Console.WriteLine(timelineFrames.Length * 2);
            Console.WriteLine(bs.Size);
            // Only Size bytes are copied, which drops the unused tail of the buffer; pinning gives
            // Marshal.Copy a fixed address to read from.
            byte[] bs_zip = new byte[bs.Size];
            GCHandle h = GCHandle.Alloc(bs.Data, GCHandleType.Pinned);
            Marshal.Copy(h.AddrOfPinnedObject(), bs_zip, 0, bs_zip.Length);
            h.Free();
            zip.AddEntry("timelineframe", bs_zip);

            string arcivePath = Path.Combine(dir, "timeline-" + filename + ".zip");
            zip.Save(arcivePath);
            zip.Dispose();

            // サイズ
            FileInfo fi = new FileInfo(arcivePath);
            // The archive size is read back from disk only to print it.
            int arcive_size = (int)fi.Length;
            Console.WriteLine("Size :" + arcive_size);

            // Returns the base result, 0.
            return base.save();
        }
    }

    /// <summary>
    /// Append-only bit writer: index counts the bits written so far, and bit n goes into byte n/8
    /// at position n%8.
    /// </summary>
    class BitStream
    {
        byte[] data;
        int index;

        public BitStream(int size)
        {
            this.data = new byte[size];
            this.index = 0;
        }

        public void Write(bool b)
        {
            byte bb = b ? (byte)1 : (byte)0;
            byte bi = (byte)(index % 8);
            // Bits are ORed in, so this relies on the buffer starting zeroed; a write past
            // data.Length throws.
            data[index / 8] |= (byte)(bb << bi);

            index++;
        }

        public void Write(UInt16 s, int count)
        {
            for(int i = 0; i < count; i++)
            {
                // Writes count bits, least significant first, each one inverted: a 0 bit in s is
                // stored as 1.
                Write(((s >> i) & 1) == 0);
            }
        }

        public void Write(int s, int count)
        {
            // The leading bit is 1 only for a positive s, so zero and negatives both get 0; the
            // magnitude follows in inverted bits, so s = -3 with count 3 writes 0, then 0, 0, 1.
            Write(s > 0);
            if(s < 0)
            {
                s *= -1;
            }
            for(int i = 0; i < count; i++)
            {
                Write(((s >> i) & 1) == 0);
            }
        }

        public byte[] Data
        {
            get
            {
                return data;
            }
        }
        
        public int Size // byte
        {
            get
            {
                int a = 0;
                if(index % 8 != 0)
                {
                    a = 1;
                }
                // Rounds up to whole bytes: 17 bits give 2 + 1 = 3.
                return index / 8 + a;
            }
        }

        public int BitSize
        {
            get
            {
                return index;
            }
        }
    }
}
