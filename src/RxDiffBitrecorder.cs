/*
 * Empty class whose parameterless constructor does nothing.
 */
using System.Reactive.Linq;

namespace KinectDepthRecordSystem
{
    class RxDiffBitRecorder
    {
        public RxDiffBitRecorder()
        {

        }
    }
}
