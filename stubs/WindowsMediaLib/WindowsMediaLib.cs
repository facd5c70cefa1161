// Stand-in for WindowsMediaLib, the managed wrapper of the Windows Media Format SDK that reads
// DVR-MS (ASF) files. That framework is part of Windows and is not rebuilt: the reader opens the
// file (a missing one fails as it would there) and offers no outputs, so callers keep their
// defaults. Only the members the project calls.
using System;
using System.IO;
using System.Runtime.InteropServices;
using WindowsMediaLib.Defs;

namespace WindowsMediaLib
{
    public enum Rights
    {
        None = 0,
        Playback = 1
    }

    public interface IWMOutputMediaProps
    {
        void GetMediaType(AMMediaType pType, ref int pcbType);
    }

    public interface IWMSyncReader
    {
        void Open(string pwszFilename);
        void GetOutputCount(ref int pcOutputs);
        void GetOutputProps(int dwOutputNum, ref IWMOutputMediaProps ppOutput);
    }

    public static class WMUtils
    {
        public static void WMCreateSyncReader(IntPtr pUnkCert, Rights dwRights, out IWMSyncReader ppSyncReader)
        {
            ppSyncReader = new SyncReader();
        }

        public static void FreeWMMediaType(AMMediaType mt)
        {
            if (mt != null && mt.formatPtr != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(mt.formatPtr);
                mt.formatPtr = IntPtr.Zero;
                mt.formatSize = 0;
            }
        }

        class SyncReader : IWMSyncReader
        {
            public void Open(string pwszFilename)
            {
                if (!File.Exists(pwszFilename))
                    throw new FileNotFoundException("Cannot open media file", pwszFilename);
            }

            public void GetOutputCount(ref int pcOutputs)
            {
                pcOutputs = 0;
            }

            public void GetOutputProps(int dwOutputNum, ref IWMOutputMediaProps ppOutput)
            {
                throw new ArgumentOutOfRangeException("dwOutputNum");
            }
        }
    }
}

namespace WindowsMediaLib.Defs
{
    [StructLayout(LayoutKind.Sequential)]
    public class AMMediaType
    {
        public Guid majorType;
        public Guid subType;
        [MarshalAs(UnmanagedType.Bool)] public bool fixedSizeSamples;
        [MarshalAs(UnmanagedType.Bool)] public bool temporalCompression;
        public int sampleSize;
        public Guid formatType;
        public IntPtr unkPtr;
        public int formatSize;
        public IntPtr formatPtr;
    }

    public static class MediaType
    {
        public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00aa00389b71");
        public static readonly Guid Audio = new Guid("73647561-0000-0010-8000-00aa00389b71");
    }

    public static class FormatType
    {
        public static readonly Guid WaveEx = new Guid("05589f81-c356-11ce-bf01-00aa0055595a");
    }

    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public class WaveFormat
    {
        public short wFormatTag;
        public short nChannels;
        public int nSamplesPerSec;
        public int nAvgBytesPerSec;
        public short nBlockAlign;
        public short wBitsPerSample;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public class WaveFormatEx : WaveFormat
    {
        public short cbSize;
    }
}
