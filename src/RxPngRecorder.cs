/*
 * Takes frames in pairs and treats the raw bytes of both depth frames as one 512 × 424 BGRA image,
 * which it saves as a PNG in a per-hour folder. The folder and file name are then handed to the
 * base class for upload. Each save runs through Observable.ToAsync, so pairs can be encoded in
 * parallel.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Concurrency;
using System.IO;

using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace KinectDepthRecordSystem
{
    class RxPngRecorder : RxBaseRecorder
    {
        public RxPngRecorder(RxKinectManager rkm, Config config) : base(rkm, config)
        {
        }
        
        protected override IObservable<Tuple<string, string>> ProcessRecording(IObservable<KinectFrameData> recordFrameListStream)
        {
            // A pair gives 2 × 217,088 × 2 = 868,352 bytes, which is exactly 512 × 424 × 4, the
            // size of one Bgra32 image, so each pixel's four bytes hold two depth samples.
            return recordFrameListStream
                .Buffer(2)
                .Do(_ => Console.WriteLine("Came"))
                .SelectMany(depthFrameDataList =>
                {
                    DateTime firstTime = depthFrameDataList[0].Timestamp;
                    string filenameTime = firstTime.ToString("HH'-'mm'-'ss'-'fff");
                    string directory = depthFrameDataList[0].Timestamp.ToString("yyyy'-'MM'-'dd'-'HH");

                    // The name comes from the first frame of the pair; the folder is created
                    // synchronously before the save is scheduled.
                    Directory.CreateDirectory(Path.Combine(_config.RootDirectory, directory));

                    string filename = "timeline-" + filenameTime + ".png";
                    string path = Path.Combine(_config.RootDirectory, 
                                               directory,
                                               filename);

                    // Calling the ToAsync function at once starts the encode in the background and
                    // yields its single result to SelectMany.
                    return Observable.ToAsync(() =>
                    {
                        logger.Info("Save Start");
                        logger.Info("To {0}", path);

                        var depthByteBuffer = depthFrameDataList.SelectMany(x => x.Frame).SelectMany(x => BitConverter.GetBytes(x));
                        WriteableBitmap writeableBitmap = new WriteableBitmap(512, 424, 96.0, 96.0, PixelFormats.Bgra32, null);
                        var arr = depthByteBuffer.ToArray();
                        // Prints the pixel count beside the byte count; for a full pair these are
                        // 217,088 and 868,352, a ratio of four to one.
                        Console.WriteLine("{0} {1}", writeableBitmap.PixelHeight * writeableBitmap.PixelWidth, arr.Length);
                        // Stride is the byte length of one row: 512 × 32 / 8 = 2048.
                        writeableBitmap.WritePixels(
                            new Int32Rect(0, 0, 512, 424),
                            arr,
                            512 * (PixelFormats.Bgra32.BitsPerPixel / 8),
                            0);

                        // PNG is lossless, so the file keeps every byte written into the bitmap.
                        PngBitmapEncoder encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(writeableBitmap));
                        using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write))
                        {
                            encoder.Save(stream);
                        };

                        return Tuple.Create(directory, filename);
                    })();
                });
        }

        static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
    }
}
