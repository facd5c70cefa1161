namespace CalneVo.Interview.DVD
{
    using System;
    using System.Runtime.InteropServices.ComTypes;

    /// <summary>
    /// Flags and the call of shlwapi's SHCreateStreamOnFileEx, which opens a file as a COM stream
    /// for the image and ISO writers. Off Windows the stand-in in stubs/Shlwapi answers it.
    /// </summary>
    internal static class NativeMethods
    {
        [Flags]
        internal enum STGM : uint
        {
            STGM_READ = 0x0,
            STGM_WRITE = 0x1,
            STGM_SHARE_DENY_NONE = 0x40,
            STGM_CREATE = 0x1000
        }

        internal enum STATFLAG
        {
            STATFLAG_DEFAULT = 0,
            STATFLAG_NONAME = 1
        }

        internal enum STGC
        {
            STGC_DEFAULT = 0
        }

        [Flags]
        internal enum FILE_ATTRIBUTES : uint
        {
            FILE_ATTRIBUTE_NORMAL = 0x80,
            FILE_FLAG_WRITE_THROUGH = 0x80000000
        }

        internal static int SHCreateStreamOnFileEx(string pszFile, STGM grfMode, FILE_ATTRIBUTES dwAttributes, bool fCreate, IntPtr pstmTemplate, out IStream ppstm)
        {
            return Shlwapi.SHCreateStreamOnFileEx(pszFile, (uint)grfMode, (uint)dwAttributes, fCreate, pstmTemplate, out ppstm);
        }
    }
}
