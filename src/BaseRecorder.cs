/*
 * Counts incoming depth frames, hands each one to processFrame with its slot in the current batch,
 * and calls save once every saveInterval frames; subclasses override both hooks.
 */
namespace KinectDepthRecordSystem
{
    class BaseRecorder
    {
        protected int saveInterval;
        protected int frameCount;
        protected int frameWidth;
        protected int frameHeight;

        public BaseRecorder(int saveInterval_, int width=512, int height=424)
        {
            frameCount = 0;
            saveInterval = saveInterval_;
            frameWidth = width;
            frameHeight = height;
        }

        public void addFrame(ushort[] frame)
        {
            // Slots run from 0 to saveInterval-1; with an interval of 15, frames 0 to 14 fill a
            // batch, and save follows right after the fifteenth.
            processFrame(frame, frameCount % saveInterval);

            frameCount += 1;

            if (frameCount % saveInterval == 0)
            {
                save();
            }
        }

        public virtual void processFrame(ushort[] frame, int index)
        {
        }

        public virtual int save()
        {
            return 0;
        }
    }
}
