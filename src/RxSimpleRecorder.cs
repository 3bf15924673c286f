/*
 * Used by the program as its recorder: it groups FPS × SaveIntervalSecond frames into each batch
 * and saves each batch as a zip archive with one entry per frame. Each entry holds that frame's
 * raw sample bytes. The compression level comes from the config, the archive is written
 * asynchronously, and the folder and file name are handed to the base class for upload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Concurrency;
using System.IO;

using Ionic.Zip;

namespace KinectDepthRecordSystem
{
    class RxSimpleRecorder : RxBaseRecorder
    {
        
        public RxSimpleRecorder(RxKinectManager rkm, Config config) : base(rkm, config)
        {
        }
        
        protected override IObservable<Tuple<string, string>> ProcessRecording(IObservable<KinectFrameData> recordFrameListStream)
        {
            return recordFrameListStream
                .Buffer(_config.FPS * _config.SaveIntervalSecond)
                .SelectMany(depthFrameDataList =>
                {

                    // A batch that straddles an hour boundary is filed under the hour of its first
                    // frame.
                    DateTime firstTime = depthFrameDataList[0].Timestamp;
                    string filenameTime = firstTime.ToString("HH'-'mm'-'ss'-'fff");
                    string directory = depthFrameDataList[0].Timestamp.ToString("yyyy'-'MM'-'dd'-'HH");

                    Directory.CreateDirectory(Path.Combine(_config.RootDirectory, directory));

                    string filename = "timeline-" + filenameTime + ".zip";
                    string path = Path.Combine(_config.RootDirectory, 
                                               directory,
                                               filename);

                    return Observable.ToAsync(() =>
                    {
                        logger.Info("Save Start");
                        logger.Info("To {0}", path);

                        // The projection is lazy, so each frame's byte copy is made only when the
                        // loop below reaches it.
                        IEnumerable<byte[]> byteBuffer =
                            depthFrameDataList
                                .Select(dfd => dfd.Frame)
                                .Select(df => {
                                    // Pinning the ushort array lets Marshal.Copy take its 2 ×
                                    // Length bytes straight into buf, keeping each sample's
                                    // in-memory byte order.
                                    byte[] buf = new byte[df.Length * 2];
                                    System.Runtime.InteropServices.GCHandle h
                                        = System.Runtime.InteropServices.GCHandle.Alloc(df, System.Runtime.InteropServices.GCHandleType.Pinned);
                                    System.Runtime.InteropServices.Marshal.Copy(h.AddrOfPinnedObject(), buf, 0, buf.Length);
                                    h.Free();
                                    return buf;
                                    });

                        ZipFile zip = new ZipFile();
                        zip.CompressionLevel = _config.ComplessLevel;
                        int i = 0;
                        foreach (var bb in byteBuffer)
                        {
                            // Entry names are zero-padded to three digits, so the twelfth frame is
                            // 011; from index 1000 the names grow to four digits.
                            zip.AddEntry(i.ToString("000"), bb);
                            ++i;
                        }

                        // Save compresses and writes every entry in one pass; the tuple for upload
                        // is returned only after that finishes.
                        zip.Save(path);
                        zip.Dispose();
                        logger.Info("Save Finish");

                        return Tuple.Create(directory, filename);
                    })();
                });
        }

        static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
    }
}
