/*
 * Lists six export strategies, then maps each name that callers use onto one of them as an alias.
 * An alias has the same underlying value as its target, so converting, comparing or switching
 * treats the two as identical.
 */
using ErrorLog;
using CalneVo.Interview.ProcUtils;
using CalneVo.Interview.StreamBufferSrcInfo;

namespace CalneVo.Interview.VideoExport
{
    public enum MOVExportMode
    {
        Recontainer,
        LargeConversion,
        LargeMP4,
        StandardMP4,
        Custom,
        Remux,
        // the names the callers use (008 client, 009 server, 013 DVD), on the strategy each means
        Standard = StandardMP4,
        MP4 = LargeMP4,
        ForUpload = LargeMP4,
        LargerFilesNoTranscode = LargeMP4,
        Large = LargeConversion,
        HalfSize = Custom,
        OriginalVideoSettings = Recontainer,
        MOV_STREAMBUFFER_TO_MOV_MPEG = LargeConversion,
        MOV_MKV_TO_MOV_MPEG = Recontainer,
        MOV_STREAMBUFFER_TO_MP4_MPEG2 = StandardMP4,
        MOV_MP4_TO_MP4_MPEG2 = Remux,
    }
}
