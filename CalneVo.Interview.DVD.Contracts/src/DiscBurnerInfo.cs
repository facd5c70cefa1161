/*
 * Describes one recorder and its loaded media for selection and status display. ToString returns
 * DeviceName, so wherever the object is turned into text it shows the device name. The string
 * properties start empty rather than null, and MediaStatus starts as NotDetected until something
 * sets it.
 */
namespace CalneVo.Interview.DVD
{
    using IMAPI2Interop;

    public class DiscBurnerInfo
    {
        public bool IsIsoWriter { get; set; }

        public IMAPI_MEDIA_PHYSICAL_TYPE MediaPhysicalType { get; set; }

        public override string ToString()
        {
            return DeviceName;
        }

        public string DeviceId { get; set; } = "";

        public string VolumePath { get; set; } = "";

        public string DeviceName { get; set; } = "";

        public MediaReadyResult MediaStatus { get; set; } = MediaReadyResult.NotDetected;
    }
}
