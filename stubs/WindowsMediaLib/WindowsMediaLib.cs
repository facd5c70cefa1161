// Stand-in for WindowsMediaLib, the managed wrapper of the Windows Media Format SDK that reads
// DVR-MS (ASF) files. That framework is part of Windows and is not rebuilt: the reader opens the
// file (a missing one fails as it would there) and offers one output per stream of the file, as
// Debian's ffprobe reads them. An audio output carries a WAVEFORMATEX with the stream's channel
// count, and the DVD LPCM subtype where the samples are big-endian LPCM, the PCM subtype otherwise.
// Only the members the project calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
        void Close();
    }

    public static class WMUtils
    {
        /// <summary>
        /// This stub ignores pUnkCert and dwRights and always returns a new reader; the real
        /// wrapper passes them to the Windows Media Format SDK's WMCreateSyncReader.
        /// </summary>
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
            private Dictionary<string, string>[] streams = new Dictionary<string, string>[0];

            public void Open(string pwszFilename)
            {
                if (!File.Exists(pwszFilename))
                    throw new FileNotFoundException("Cannot open media file", pwszFilename);
                var psi = new ProcessStartInfo("ffprobe", "-v error -show_entries stream=codec_type,codec_name,channels -of compact=p=0 \"" + pwszFilename + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                };
                using (var ffprobe = Process.Start(psi))
                {
                    // a line a stream: codec_name=pcm_s16le|codec_type=audio|channels=1
                    streams = ffprobe.StandardOutput.ReadToEnd().Split('\n')
                        .Select(l => l.Trim().Split('|').Select(f => f.Split('=')).Where(f => f.Length == 2).ToDictionary(f => f[0], f => f[1]))
                        .Where(f => f.ContainsKey("codec_type")).ToArray();
                    ffprobe.WaitForExit();
                }
            }

            public void GetOutputCount(ref int pcOutputs)
            {
                pcOutputs = streams.Length;
            }

            public void GetOutputProps(int dwOutputNum, ref IWMOutputMediaProps ppOutput)
            {
                ppOutput = new OutputProps(streams[dwOutputNum]);
            }

            public void Close()
            {
                streams = new Dictionary<string, string>[0];
            }
        }

        class OutputProps : IWMOutputMediaProps
        {
            // The DVD LPCM subtype (big-endian samples) and the PCM subtype of a WAVEFORMATEX.
            static readonly Guid LPCM = new Guid("e06d8032-db46-11cf-b4d1-00805f6cbbea");
            static readonly Guid PCM = new Guid("00000001-0000-0010-8000-00aa00389b71");
            private readonly Dictionary<string, string> stream;

            public OutputProps(Dictionary<string, string> stream)
            {
                this.stream = stream;
            }

            public void GetMediaType(AMMediaType pType, ref int pcbType)
            {
                bool audio = stream["codec_type"] == "audio";
                int formatSize = audio ? Marshal.SizeOf(typeof(WaveFormatEx)) : 0;
                if (pType == null)
                {
                    pcbType = Marshal.SizeOf(typeof(AMMediaType)) + formatSize;
                    return;
                }
                pType.majorType = audio ? MediaType.Audio : stream["codec_type"] == "video" ? MediaType.Video : Guid.Empty;
                // In this stub, video and other outputs get only a major type, with no subtype or
                // format block; the SDK also gives a video output its subtype and a format such as
                // a VIDEOINFOHEADER.
                if (!audio)
                    return;
                string codec = stream["codec_name"];
                pType.subType = codec == "pcm_dvd" || (codec.StartsWith("pcm_") && codec.EndsWith("be")) ? LPCM : PCM;
                pType.formatType = FormatType.WaveEx;
                pType.formatSize = formatSize;
                pType.formatPtr = Marshal.AllocCoTaskMem(formatSize);
                // This stub sets only the format tag and the channel count. Sample rate, byte
                // rate, block align and bits per sample stay zero, and so do fixedSizeSamples and
                // sampleSize. The SDK fills in the whole WAVEFORMATEX for an audio output.
                Marshal.StructureToPtr(new WaveFormatEx { wFormatTag = 1, nChannels = short.Parse(stream["channels"]) }, pType.formatPtr, false);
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
