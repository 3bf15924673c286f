// Stand-in for the Kinect v2 depth camera and its SDK, with only the members the program calls.
// After Open(), it plays the raw little-endian 16-bit depth frames of the file named by the
// environment variable KINECT_DEPTH_FILE once, at about 30 frames a second; without it no frame comes.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Microsoft.Kinect
{
    public class KinectSensor
    {
        public DepthFrameSource DepthFrameSource { get; } = new DepthFrameSource();

        public static KinectSensor GetDefault()
        {
            return new KinectSensor();
        }

        public void Open()
        {
            string path = Environment.GetEnvironmentVariable("KINECT_DEPTH_FILE");
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                new Thread(() => Play(path)) { IsBackground = true }.Start();
            }
        }

        void Play(string path)
        {
            var description = DepthFrameSource.FrameDescription;
            var clock = Stopwatch.StartNew();
            using (var file = File.OpenRead(path))
            {
                // Like a camera warming up, the first frame comes a second after Open.
                for (int n = 30; ; n++)
                {
                    var data = new byte[description.Width * description.Height * description.BytesPerPixel];
                    int size = 0, read;
                    while (size < data.Length && (read = file.Read(data, size, data.Length - size)) > 0)
                    {
                        size += read;
                    }
                    // A trailing partial frame is still raised with its short size, so
                    // LockImageBuffer reports fewer bytes and CopyFrameDataToArray fills only the
                    // front of the array; the Kinect SDK delivers whole frames only.
                    if (size == 0)
                    {
                        return;
                    }
                    long wait = n * 1000 / 30 - clock.ElapsedMilliseconds;
                    if (wait > 0)
                    {
                        Thread.Sleep((int)wait);
                    }
                    DepthFrameSource.Raise(data, size);
                }
            }
        }
    }

    public class FrameDescription
    {
        public int Width { get; } = 512;
        public int Height { get; } = 424;
        public int BytesPerPixel { get; } = 2;
    }

    public class DepthFrameSource
    {
        readonly List<DepthFrameReader> readers = new List<DepthFrameReader>();

        public FrameDescription FrameDescription { get; } = new FrameDescription();

        public DepthFrameReader OpenReader()
        {
            var reader = new DepthFrameReader();
            lock (readers) readers.Add(reader);
            return reader;
        }

        internal void Raise(byte[] data, int size)
        {
            DepthFrameReader[] current;
            lock (readers) current = readers.ToArray();
            foreach (var reader in current)
            {
                var args = new DepthFrameArrivedEventArgs(new DepthFrameReference(new DepthFrame(this, data, size)));
                reader.Raise(args);
            }
        }
    }

    public class DepthFrameReader
    {
        public event EventHandler<DepthFrameArrivedEventArgs> FrameArrived;

        internal void Raise(DepthFrameArrivedEventArgs args)
        {
            FrameArrived?.Invoke(this, args);
        }
    }

    public class DepthFrameArrivedEventArgs : EventArgs
    {
        public DepthFrameReference FrameReference { get; }

        internal DepthFrameArrivedEventArgs(DepthFrameReference frameReference)
        {
            FrameReference = frameReference;
        }
    }

    public class DepthFrameReference
    {
        readonly DepthFrame frame;

        internal DepthFrameReference(DepthFrame frame)
        {
            this.frame = frame;
        }

        public DepthFrame AcquireFrame()
        {
            // Every call returns the same frame and never null, unlike the SDK's AcquireFrame,
            // which can give null once the frame is no longer available.
            return frame;
        }
    }

    public class DepthFrame : IDisposable
    {
        readonly byte[] data;
        readonly int size;

        public DepthFrameSource DepthFrameSource { get; }

        internal DepthFrame(DepthFrameSource source, byte[] data, int size)
        {
            DepthFrameSource = source;
            this.data = data;
            this.size = size;
        }

        public KinectBuffer LockImageBuffer()
        {
            return new KinectBuffer(size);
        }

        public void CopyFrameDataToArray(ushort[] frameData)
        {
            Buffer.BlockCopy(data, 0, frameData, 0, Math.Min(size, frameData.Length * 2));
        }

        /// <summary>
        /// Releases nothing in this stub; in the SDK, frames kept undisposed hold back the arrival
        /// of new ones.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class KinectBuffer : IDisposable
    {
        public int Size { get; }

        internal KinectBuffer(int size)
        {
            Size = size;
        }

        public void Dispose()
        {
        }
    }
}
