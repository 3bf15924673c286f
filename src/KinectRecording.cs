/*
 * Opens the default Kinect sensor, subscribes to its depth frames, and feeds each complete frame
 * as a ushort array to a BitLevelRecorder that batches 15 frames of 512 × 424. The reader and its
 * handler are set up before the sensor is opened. All recording, including saving, runs inside the
 * frame event handler.
 */
using Microsoft.Kinect;
using Ionic.Zip;
using Kinect = Microsoft.Kinect;

namespace KinectDepthRecordSystem
{
    class KinectRecording
    {
        KinectSensor kinectSensor = null;
        DepthFrameReader depthFrameReader = null;
        FrameDescription depthFrameDescription = null;

        BaseRecorder recorder = null;

        public KinectRecording()
        {
            this.kinectSensor = KinectSensor.GetDefault();
            this.depthFrameReader = this.kinectSensor.DepthFrameSource.OpenReader();
            this.depthFrameReader.FrameArrived += Reader_FrameArrived;
            this.depthFrameDescription = this.kinectSensor.DepthFrameSource.FrameDescription;

            recorder = new BitLevelRecorder(15, 512, 424);

            this.kinectSensor.Open();
        }

        /// <summary>
        /// AcquireFrame can return null when the frame is no longer available, and such events are
        /// simply dropped.
        /// </summary>
        private void Reader_FrameArrived(object sender, DepthFrameArrivedEventArgs e)
        {
            using (DepthFrame depthFrame = e.FrameReference.AcquireFrame())
            {
                if (depthFrame != null)
                {
                    using (KinectBuffer depthBuffer = depthFrame.LockImageBuffer())
                    {
                        // データが正常ならフレームを追加する
                        if(this.depthFrameDescription.Width * this.depthFrameDescription.Height
                            == depthBuffer.Size / this.depthFrameDescription.BytesPerPixel)
                        {
                            // Copies the frame into a fresh array, since the locked buffer is
                            // released when the using blocks end.
                            ushort[] df = new ushort[depthFrameDescription.Width * depthFrameDescription.Height];
                            depthFrame.CopyFrameDataToArray(df);

                            // addFrame may run a full save here, which blocks this event callback
                            // until the archive has been written.
                            recorder.addFrame(df);
                        }
                    }
                }
            }
        }
    }
}
