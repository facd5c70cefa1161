/*
 * A COM interface, identified by its GUID, through which a VU meter filter is given an
 * IVUMeterCallback to send levels to.
 */
using System;
using System.Runtime.InteropServices;

namespace Interop.VUMeter

{
    [ComVisible(true)]
    [ComImport]
    [Guid("F9E83E18-8981-49A8-B353-5B0B3948D83A")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVUMeterFilter
    {
        void SetCallback([MarshalAs(UnmanagedType.Interface)] IVUMeterCallback pCallback);
    }
}
