/*
 * Buffers a fixed number of depth frames so that each pixel's values over time sit next to each
 * other, then on save turns that sequence into successive differences. It prints a histogram of
 * difference sizes and zips the differences into the user's Pictures folder. Each frame must be
 * passed to processFrame with an index below saveInterval before save is called.
 */
using Ionic.Zip;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace KinectDepthRecordSystem
{
    class TimelineZippingRecorder:BaseRecorder
    {
        protected ushort[] timelineFrames;
        public TimelineZippingRecorder(int saveInterval_, int width = 512, int height = 424):base(saveInterval_,width,height)
        {
            timelineFrames = new ushort[saveInterval_ * width * height];
        }

        override public void processFrame(ushort[] frame,int index)
        {
            for (int _height = 0; _height < frameHeight; ++_height)
            {
                for (int _width = 0; _width < frameWidth; ++_width)
                {
                    // Pixel p of frame index lands at p*saveInterval+index; with saveInterval 30,
                    // pixel 2, frame 5 goes to slot 65.
                    timelineFrames[(_height * frameWidth + _width) * saveInterval + index] = frame[_height * frameWidth + _width];
                }

            }
        }
        override public int save()
        {
            String utime = DateTime.UtcNow.ToString("HH'-'mm'-'ss'-'fff");
            string dir = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            int[] log2Counter = new int[16];

            char[] diffFrames = new char[timelineFrames.Length];
            diffFrames[0] = (char)timelineFrames[0];
            for (int i = 0;i<timelineFrames.Length - 1;++i)
            {
                // Previous minus next can be negative; the char cast keeps its low 16 bits as a
                // wrapped value.
                int iDiff = timelineFrames[i] - timelineFrames[i + 1];
                diffFrames[i + 1] = (char)iDiff;
                uint log2 = 0;
                // Zero, one and negative differences fall in bucket 0; a difference of 300 reaches
                // bucket 8.
                while(iDiff > 1)
                {
                    iDiff >>= 1;
                    ++log2;
                }
                log2Counter[log2]++;
            }
            Console.WriteLine("log_2() count percent");
            for (int i = 0; i < 16; ++i)
            {
                Console.WriteLine(i + " " + log2Counter[i] + " " + (((double)log2Counter[i])/timelineFrames.Length)*100);
            }
            
            ZipFile zipFile = new ZipFile();
            byte[] tFrames = new byte[timelineFrames.Length * 2];
            GCHandle handle = GCHandle.Alloc(diffFrames, GCHandleType.Pinned);
            // Copies two bytes per delta, in machine byte order, into the zip entry.
            Marshal.Copy(handle.AddrOfPinnedObject(), tFrames, 0, tFrames.Length);
            handle.Free();
            zipFile.AddEntry("timelineframe", tFrames);
            String savepath = Path.Combine(dir, "timeline-" + utime + ".zip");
            zipFile.Save(savepath);
            zipFile.Dispose();
            FileInfo fInfo = new FileInfo(savepath);
            int fsize = (int)fInfo.Length;
            Console.WriteLine("Size :" + fsize);

            return 0;
        }
    }
}
