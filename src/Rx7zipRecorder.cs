/*
 * Groups FPS × SaveIntervalSecond frames into each batch and serializes every depth sample in the
 * batch into one byte stream. That stream is written as a single entry named 0 in an
 * LZMA-compressed zip archive inside a per-hour folder. Each batch is saved through
 * Observable.ToAsync, and the result gives the folder and file name for the base class to upload.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Concurrency;
using System.IO;
using SharpCompress.Writers;

namespace KinectDepthRecordSystem
{
    class Rx7zipRecorder : RxBaseRecorder
    {
        public Rx7zipRecorder(RxKinectManager rkm, Config config) : base(rkm, config)
        {
        }
        
        protected override IObservable<Tuple<string, string>> ProcessRecording(IObservable<KinectFrameData> recordFrameListStream)
        {
            return recordFrameListStream
                .Do(_ => Console.WriteLine("Came"))
                .Buffer(_config.FPS * _config.SaveIntervalSecond)
                .SelectMany(depthFrameDataList =>
                {
                    // Names come from the first frame's local timestamp: a batch starting at
                    // 14:05:09.123 goes into a yyyy-MM-dd-14 folder as timeline-14-05-09-123.zip.
                    DateTime firstTime = depthFrameDataList[0].Timestamp;
                    string filenameTime = firstTime.ToString("HH'-'mm'-'ss'-'fff");
                    string directory = depthFrameDataList[0].Timestamp.ToString("yyyy'-'MM'-'dd'-'HH");

                    // The folder is created before the asynchronous save starts; a folder that
                    // already exists is left as it is.
                    Directory.CreateDirectory(Path.Combine(_config.RootDirectory, directory));

                    string filename = "timeline-" + filenameTime + ".zip";
                    string path = Path.Combine(_config.RootDirectory, 
                                               directory,
                                               filename);

                    // ToAsync returns a function, and calling it at once starts the save on a
                    // background scheduler; SelectMany merges the single results, so several
                    // batches can be saving at the same time.
                    return Observable.ToAsync(() =>
                    {
                        logger.Info("Save Start");
                        logger.Info("To {0}", path);

                        // BitConverter emits two bytes per sample in machine byte order; at 30 FPS
                        // for 15 seconds, 450 frames × 217,088 samples × 2 come to 195,379,200
                        // bytes, all held in memory.
                        var depthByteBuffer = depthFrameDataList.SelectMany(dfd => dfd.Frame).SelectMany(d => BitConverter.GetBytes(d));
                        MemoryStream depthstream = new MemoryStream(depthByteBuffer.ToArray());

                        using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write))
                        {
                            using (var writer = SharpCompress.Writers.WriterFactory.Open(stream,
                                SharpCompress.Common.ArchiveType.Zip,
                                new SharpCompress.Writers.WriterOptions(SharpCompress.Common.CompressionType.LZMA)))
                                {
                                    writer.Write("0", depthstream);
                                }
                        }

                        logger.Info("Save Finish");

                        return Tuple.Create(directory, filename);
                    })();
                });
        }

        static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
    }
}
