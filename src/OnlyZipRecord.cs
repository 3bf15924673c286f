/*
 * Empty class whose parameterless constructor does nothing.
 */
namespace KinectDepthRecordSystem
{
    class OnlyZipRecord
    {
        public OnlyZipRecord()
        {
        }
    }
}
