using System.Runtime.InteropServices;

namespace Interop.VUMeter
{
    /// <summary>
    /// The native VU meter filter (CLSID 06CEB338-...), seen through its IVUMeterFilter interface:
    /// casting the created COM object to it queries for that interface.
    /// </summary>
    [ComImport]
    [Guid("F9E83E18-8981-49A8-B353-5B0B3948D83A")]
    [CoClass(typeof(VUMeterFilterClass))]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface VUMeterFilter : IVUMeterFilter
    {
    }

    [ComImport]
    [Guid("06CEB338-D383-4A59-B825-90C427D60C9F")]
    public class VUMeterFilterClass
    {
    }
}
