// Stand-in for IMAPI2Interop's disc master, recorder and data-format types. A disc recorder is a
// device, which this machine does not have and which is not rebuilt here: the disc master lists no
// recorders, and every call that needs one fails with a COMException, as IMAPI2 does for a device
// it cannot open. Callers on that path catch it or report it.
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace IMAPI2Interop
{
    public interface IDiscMaster2 : IEnumerable
    {
    }

    public interface MsftDiscMaster2 : IDiscMaster2
    {
    }

    /// <summary>Enumerates the unique ids of the disc recorders present: none here.</summary>
    public class MsftDiscMaster2Class : MsftDiscMaster2
    {
        /// <summary>
        /// Every call returns an empty enumerator, whatever drives are attached, so no recorder id
        /// ever reaches InitializeDiscRecorder; IMAPI2's disc master yields one unique id string
        /// per attached recorder.
        /// </summary>
        public IEnumerator GetEnumerator() => new string[0].GetEnumerator();
    }

    public interface IDiscRecorder2
    {
        void InitializeDiscRecorder(string recorderUniqueId);
        string ProductId { get; }
        string VolumeName { get; }
        object VolumePathNames { get; }
        object SupportedProfiles { get; }
        object CurrentProfiles { get; }
        void EjectMedia();
        void CloseTray();
    }

    public interface IDiscRecorder2Ex
    {
        void GetSupportedFeaturePages(byte currentFeatureOnly, ref IntPtr featureData, ref uint byteSize);
    }

    public interface MsftDiscRecorder2 : IDiscRecorder2
    {
    }

    public class MsftDiscRecorder2Class : MsftDiscRecorder2
    {
        /// <summary>
        /// Throws for any id, where IMAPI2 binds the object to the recorder with that id; every
        /// other member of this class throws as well.
        /// </summary>
        public void InitializeDiscRecorder(string recorderUniqueId) => throw NoRecorder.Error(recorderUniqueId);
        public string ProductId => throw NoRecorder.Error();
        public string VolumeName => throw NoRecorder.Error();
        public object VolumePathNames => throw NoRecorder.Error();
        public object SupportedProfiles => throw NoRecorder.Error();
        public object CurrentProfiles => throw NoRecorder.Error();
        public void EjectMedia() => throw NoRecorder.Error();
        public void CloseTray() => throw NoRecorder.Error();
    }

    public delegate void DiscFormat2Data_EventHandler(object sender, object progress);

    public interface IDiscFormat2DataEventArgs
    {
        IMAPI_FORMAT2_DATA_WRITE_ACTION CurrentAction { get; }
        int StartLba { get; }
        int SectorCount { get; }
        int LastWrittenLba { get; }
    }

    public interface IBurnVerification
    {
        IMAPI_BURN_VERIFICATION_LEVEL BurnVerificationLevel { get; set; }
    }

    public interface MsftDiscFormat2Data
    {
        string ClientName { get; set; }
        IDiscRecorder2 Recorder { get; set; }
        bool ForceMediaToBeClosed { get; set; }
        IMAPI_MEDIA_PHYSICAL_TYPE CurrentPhysicalMediaType { get; }
        bool MediaHeuristicallyBlank { get; }
        object SupportedWriteSpeeds { get; }
        int CurrentWriteSpeed { get; }
        bool IsRecorderSupported(IDiscRecorder2 recorder);
        bool IsCurrentMediaSupported(IDiscRecorder2 recorder);
        void SetWriteSpeed(int requestedSectorsPerSecond, bool rotationTypeIsPureCAV);
        void Write(IStream data);
        void CancelWrite();
        event DiscFormat2Data_EventHandler Update;
    }

    /// <summary>Holds its settings; everything that asks the recorder's media fails (no recorder).</summary>
    public class MsftDiscFormat2DataClass : MsftDiscFormat2Data, IBurnVerification
    {
        public string ClientName { get; set; }
        public IDiscRecorder2 Recorder { get; set; }
        public bool ForceMediaToBeClosed { get; set; }
        public IMAPI_BURN_VERIFICATION_LEVEL BurnVerificationLevel { get; set; }
        public IMAPI_MEDIA_PHYSICAL_TYPE CurrentPhysicalMediaType => throw NoRecorder.Error();
        public bool MediaHeuristicallyBlank => throw NoRecorder.Error();
        public object SupportedWriteSpeeds => throw NoRecorder.Error();
        public int CurrentWriteSpeed => throw NoRecorder.Error();
        public bool IsRecorderSupported(IDiscRecorder2 recorder) => throw NoRecorder.Error();
        public bool IsCurrentMediaSupported(IDiscRecorder2 recorder) => throw NoRecorder.Error();
        public void SetWriteSpeed(int requestedSectorsPerSecond, bool rotationTypeIsPureCAV) => throw NoRecorder.Error();
        /// <summary>
        /// Throws at once, so Update is never raised in this stub; IMAPI2 raises it with progress
        /// during a write.
        /// </summary>
        public void Write(IStream data) => throw NoRecorder.Error();
        public void CancelWrite() => throw NoRecorder.Error();
        public event DiscFormat2Data_EventHandler Update;
    }

    static class NoRecorder
    {
        const int E_FAIL = unchecked((int)0x80004005);

        public static COMException Error(string id = null) =>
            new COMException("No disc recorder" + (id == null ? "" : " '" + id + "'") + " is present on this machine", E_FAIL);
    }
}
