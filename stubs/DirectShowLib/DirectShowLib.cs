// Stand-in for DirectShowLib, the managed interop for Windows DirectShow (not served; DirectShow
// exists only on Windows). Only the members the project calls. The filter graph classes here are
// plain classes that implement no DirectShow interface, so a graph built from them comes out
// null and the player reports that it could not create a graph: no media is decoded here.
using System;
using System.Runtime.InteropServices;

namespace DirectShowLib
{
    public enum PinDirection { Input, Output }

    public enum FilterState { Stopped, Paused, Running }

    [Flags]
    public enum AMSeekingSeekingFlags { NoPositioning = 0, AbsolutePositioning = 1 }

    [Flags]
    public enum AMRenderExFlags { None = 0, RenderToExistingRenderers = 1 }

    public enum EventCode { Complete = 1 }

    public struct FilterInfo
    {
        public string achName;
        public IFilterGraph pGraph;
    }

    public struct PinInfo
    {
        public IBaseFilter filter;
        public PinDirection dir;
        public string name;
    }

    public class AMMediaType
    {
        public Guid majorType;
    }

    public interface IReferenceClock { }

    public interface IPin
    {
        int QueryDirection(out PinDirection pPinDir);
        int ConnectedTo(out IPin ppPin);
        int QueryPinInfo(out PinInfo pInfo);
    }

    public interface IEnumPins
    {
        int Next(int cPins, IPin[] ppPins, IntPtr pcFetched);
    }

    public interface IBaseFilter
    {
        int EnumPins(out IEnumPins ppEnum);
        int QueryFilterInfo(out FilterInfo pInfo);
    }

    public interface IFilterGraph
    {
        int AddFilter(IBaseFilter pFilter, string pName);
        int Connect(IPin ppinOut, IPin ppinIn);
        int SetDefaultSyncSource();
    }

    public interface IGraphBuilder : IFilterGraph { }

    public interface IFilterGraph2 : IGraphBuilder
    {
        int RenderEx(IPin pPinOut, AMRenderExFlags dwFlags, IntPtr pvContext);
    }

    public interface IMediaFilter
    {
        int GetSyncSource(out IReferenceClock pClock);
        int SetSyncSource(IReferenceClock pClock);
    }

    public interface IMediaControl
    {
        int Run();
        int Pause();
        int Stop();
        int GetState(int msTimeout, out FilterState pfs);
    }

    public interface IMediaSeeking
    {
        int GetDuration(out long pDuration);
        int GetCurrentPosition(out long pCurrent);
        int SetPositions(DsLong pCurrent, AMSeekingSeekingFlags dwCurrentFlags, DsLong pStop, AMSeekingSeekingFlags dwStopFlags);
        int GetRate(out double pdRate);
        int SetRate(double dRate);
        int SetTimeFormat(Guid pFormat);
        int GetTimeFormat(out Guid pFormat);
    }

    public interface IFileSourceFilter
    {
        int Load(string pszFileName, AMMediaType pmt);
    }

    public interface ICaptureGraphBuilder2
    {
        int SetFiltergraph(IGraphBuilder pfg);
        int FindPin(object pSource, PinDirection pindir, DsGuid pCategory, DsGuid pType, bool fUnconnected, int num, out IPin ppPin);
    }

    /// <summary>Filter graph without its own thread (stand-in: no DirectShow, implements nothing).</summary>
    public class FilterGraphNoThread { }

    public class CaptureGraphBuilder2 { }

    public class AsyncReader { }

    public class SystemClock { }

    /// <summary>A GUID as DirectShow methods take it.</summary>
    public class DsGuid
    {
        private readonly Guid guid;

        public DsGuid(string g) { guid = new Guid(g); }

        public DsGuid(Guid g) { guid = g; }

        public static implicit operator Guid(DsGuid g) { return g.guid; }

        public override string ToString() { return guid.ToString(); }
    }

    /// <summary>A 64-bit value passed by reference to DirectShow.</summary>
    public class DsLong
    {
        private readonly long value;

        public DsLong(long value) { this.value = value; }

        public long ToInt64() { return value; }
    }

    public static class DsError
    {
        /// <summary>Throws the exception a failing HRESULT (negative) stands for.</summary>
        public static void ThrowExceptionForHR(int hr)
        {
            if (hr < 0)
                Marshal.ThrowExceptionForHR(hr);
        }
    }

    public static class DsFindPin
    {
        /// <summary>The index-th pin of the filter with the given direction, or null.</summary>
        public static IPin ByDirection(IBaseFilter filter, PinDirection dir, int index)
        {
            if (filter == null || filter.EnumPins(out IEnumPins pins) != 0 || pins == null)
                return null;
            var pin = new IPin[1];
            while (pins.Next(1, pin, IntPtr.Zero) == 0)
            {
                if (pin[0].QueryDirection(out PinDirection d) == 0 && d == dir && index-- == 0)
                    return pin[0];
            }
            return null;
        }
    }

    /// <summary>Entry of a graph in the Running Object Table (stand-in: nothing is registered).</summary>
    public sealed class DsROTEntry : IDisposable
    {
        public DsROTEntry(IFilterGraph graph) { }

        public void Dispose() { }
    }

    public static class TimeFormat
    {
        public static readonly Guid None = Guid.Empty;
        public static readonly Guid Frame = new Guid("7b785570-8c82-11cf-bc0c-00aa00ac74f6");
        public static readonly Guid Field = new Guid("7b785571-8c82-11cf-bc0c-00aa00ac74f6");
        public static readonly Guid Byte = new Guid("7b785572-8c82-11cf-bc0c-00aa00ac74f6");
        public static readonly Guid Sample = new Guid("7b785573-8c82-11cf-bc0c-00aa00ac74f6");
        public static readonly Guid MediaTime = new Guid("7b785574-8c82-11cf-bc0c-00aa00ac74f6");
    }

    public static class MediaType
    {
        public static readonly Guid Audio = new Guid("73647561-0000-0010-8000-00aa00389b71");
    }

    public static class FilterCategory
    {
        public static readonly Guid AudioRendererCategory = new Guid("e0f158e1-cb04-11d0-bd4e-00a0c911ce86");
        public static readonly Guid LegacyAmFilterCategory = new Guid("083863f1-70de-11d0-bd40-00a0c911ce86");
    }
}

namespace DirectShowLib.SBE
{
    /// <summary>Stream buffer events, numbered on from one base in this order.</summary>
    public enum StreamBufferEventCode
    {
        OUT_OF_MEMORY = 0x0326,
        OUT_OF_DISK_SPACE,
        OBSOLETE_TUNING_STATE_CHANGE,
        BAD_INDEX,
        TIMEHOLE,
        ERROR_RECORDING,
    }

    public interface IStreamBufferInitialize
    {
        int SetHKEY(IntPtr hkeyRoot);
        int SetSIDs(int cSIDs, IntPtr[] ppSID);
    }

    public interface IStreamBufferMediaSeeking2
    {
        int GetAvailable(out long pEarliest, out long pLatest);
        int GetCurrentPosition(out long pCurrent);
        int SetPositions(DsLong pCurrent, AMSeekingSeekingFlags dwCurrentFlags, DsLong pStop, AMSeekingSeekingFlags dwStopFlags);
        int GetRate(ref double pdRate);
        int SetRate(double dRate);
        int SetTimeFormat(Guid pFormat);
        int GetTimeFormat(ref Guid pFormat);
    }

    public class StreamBufferSource { }
}
