using System;
using System.Runtime.InteropServices;

namespace Interop.VUMeter
{
    [ComVisible(true)]
    [ComImport]
    [Guid("396737D9-77EF-4D1A-80F5-817D7D4556AA")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVUMeterCallback
    {
        // note: using [MarshalAs] instead of UnmanagedType.SAFEARRAY on parameters
        // here is a bad idea, since COM code may expect a C-style array or other
        // custom array-marshaled types
        void SetLevelsDb([MarshalAs(UnmanagedType.LPArray, SizeConst = 2)][In] int[] levels,
            [In] uint channels);
    }
}
