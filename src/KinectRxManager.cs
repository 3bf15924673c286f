/*
 * Turns Kinect depth-frame events into one shared Rx stream of copied frames with local
 * timestamps, and logs an error for each one-second window that sees no frames. The stream is
 * published and connected before the sensor opens, so one event subscription serves every
 * subscriber and frames flow even without listeners. A subscriber that joins later sees only
 * frames that arrive after it subscribes. KinectFrameData pairs a frame copy with the time it was
 * taken from the event.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows;

using Microsoft.Kinect;

namespace KinectDepthRecordSystem
{
    class KinectFrameData
    {
        public ushort[] Frame { private set; get; }
        public DateTime Timestamp { private set; get; }

        public KinectFrameData(ushort[] frame, DateTime timestamp)
        {
            this.Frame = frame;
            Timestamp = timestamp;
        }
    }

    class RxKinectManager
    {
        /// <summary>
        /// Length of the watchdog window, in seconds.
        /// </summary>
        const int KINECT_TIMEOUT_THRESH_SEC = 1;

        /// <summary>
        /// Hot stream: subscribing neither restarts nor replays anything.
        /// </summary>
        public IObservable<KinectFrameData> DepthFrameStream
        {
            get { return depthFrameStream; }
        }
        IConnectableObservable<KinectFrameData> depthFrameStream;

        DepthFrameReader depthFrameReader = null;
        KinectSensor kinectSensor = null;

        static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public RxKinectManager()
        {
            kinectSensor = KinectSensor.GetDefault();
            depthFrameReader = this.kinectSensor.DepthFrameSource.OpenReader();

            // Kinectから出るイベントをRxのストリームにしておく
            depthFrameStream =
            Observable
                .FromEventPattern<DepthFrameArrivedEventArgs>(
                    h => depthFrameReader.FrameArrived += h,
                    h => depthFrameReader.FrameArrived -= h)
                .Select<
                    System.Reactive.EventPattern<DepthFrameArrivedEventArgs>,
                    KinectFrameData>
                    (e =>
                    {
                        // Frames that cannot be acquired, or whose buffer size does not match
                        // width × height, map to null and are removed by the Where below.
                        using (var depthFrame = e.EventArgs.FrameReference.AcquireFrame())
                        {
                            if (depthFrame != null)
                            {
                                using (KinectBuffer depthBuffer = depthFrame.LockImageBuffer())
                                {
                                    var description = depthFrame.DepthFrameSource.FrameDescription;
                                    // Buffer size is in bytes, so dividing by BytesPerPixel gives
                                    // the pixel count, which must equal width × height, for
                                    // example 512 × 424 = 217,088.
                                    if (description.Width * description.Height
                                    == depthBuffer.Size / description.BytesPerPixel)
                                    {
                                        // フレームコピー
                                        ushort[] frames
                                            = new ushort[depthFrame.DepthFrameSource.FrameDescription.Width
                                            * depthFrame.DepthFrameSource.FrameDescription.Height];
                                        depthFrame.CopyFrameDataToArray(frames);

                                        // DateTime.Now is local time, which the recorders use for
                                        // hour filtering and file names.
                                        return new KinectFrameData(frames, DateTime.Now);
                                    }

                                }
                            }
                        }
                        return null;
                    })
                //忘れずにnullチェック
                    .Where(d => d != null)
                .Publish();
            // Connect attaches the single FrameArrived handler before Open, and the connection
            // stays up for the life of the process.
            depthFrameStream.Connect();

            // Opening the sensor starts events flowing into the connected stream; the watchdog
            // that follows gathers frames into one-second lists and logs once for each empty list,
            // so a two-second outage logs twice.
            kinectSensor.Open();

            //Kinectの動作チェックを行うストリームを作成
            depthFrameStream
                .Buffer(TimeSpan.FromSeconds(KINECT_TIMEOUT_THRESH_SEC))
                .Where(dfdl => dfdl.Count == 0)
                .Subscribe(dfd =>
                {
                    //1秒たっても来ていない場合
                    logger.Error("Kinect frame dropped {0}sec.", KINECT_TIMEOUT_THRESH_SEC);
                });
        }
    }
}
