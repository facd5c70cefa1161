using ErrorLog;
using CalneVo.Interview.ProcUtils;
using CalneVo.Interview.StreamBufferSrcInfo;

namespace CalneVo.Interview.VideoExport
{
    /// <summary>
    /// Export strategies for MOV output.
    /// </summary>
    public enum MOVExportMode
    {
        Recontainer,
        LargeConversion,
        LargeMP4,
        StandardMP4,
        Custom,
        Remux,
    }
}
