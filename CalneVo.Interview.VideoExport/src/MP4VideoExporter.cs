/*
 * Declares the choices for a decoder level, 3.0 or 4.0, and a video profile: Baseline, Main or
 * High.
 */
using System.Runtime.Remoting.Metadata.W3cXsd2001;
using ErrorLog;
using CalneVo.Interview.ProcUtils;
using CalneVo.Interview.StreamBufferSrcInfo;

namespace CalneVo.Interview.VideoExport
{
    public enum DecoderLevelEnum
    {
        Level3_0,
        Level4_0,
    }

    public enum VideoProfileEnum
    {
        Baseline,
        Main,
        High,
    }
}
