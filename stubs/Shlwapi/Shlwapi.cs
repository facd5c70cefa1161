// Stand-in for shlwapi.dll's SHCreateStreamOnFileEx, a Windows system library that is not here.
// It opens the file as a System.IO.FileStream and hands it out as a COM IStream (ComStream), which
// is what the callers read, write, copy and stat.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

public static class Shlwapi
{
    const uint STGM_WRITE = 0x1, STGM_READWRITE = 0x2, STGM_CREATE = 0x1000;
    const uint FILE_FLAG_WRITE_THROUGH = 0x80000000;

    /// <summary>Returns 0 (S_OK) with the stream, or the HRESULT of the I/O error with null.</summary>
    public static int SHCreateStreamOnFileEx(string pszFile, uint grfMode, uint dwAttributes, bool fCreate, IntPtr pstmTemplate, out IStream ppstm)
    {
        ppstm = null;
        var access = (grfMode & STGM_READWRITE) != 0 ? FileAccess.ReadWrite : (grfMode & STGM_WRITE) != 0 ? FileAccess.Write : FileAccess.Read;
        var mode = (grfMode & STGM_CREATE) != 0 ? FileMode.Create : fCreate ? FileMode.OpenOrCreate : FileMode.Open;
        var options = (dwAttributes & FILE_FLAG_WRITE_THROUGH) != 0 ? FileOptions.WriteThrough : FileOptions.None;
        try
        {
            ppstm = new ComStream(new FileStream(pszFile, mode, access, FileShare.ReadWrite | FileShare.Delete, 1 << 16, options), Path.GetFullPath(pszFile));
            return 0;
        }
        catch (Exception e)
        {
            return e.HResult != 0 ? e.HResult : unchecked((int)0x80004005); // E_FAIL
        }
    }
}

/// <summary>A COM IStream over a .NET stream; Dispose closes the stream (what Release does to a COM one).</summary>
public class ComStream : IStream, IDisposable
{
    readonly Stream stream;
    readonly string name;

    public ComStream(Stream stream, string name)
    {
        this.stream = stream;
        this.name = name;
    }

    public void Read(byte[] pv, int cb, IntPtr pcbRead)
    {
        int n = 0, r;
        while (n < cb && (r = stream.Read(pv, n, cb - n)) > 0) n += r;
        if (pcbRead != IntPtr.Zero) Marshal.WriteInt32(pcbRead, n);
    }

    public void Write(byte[] pv, int cb, IntPtr pcbWritten)
    {
        stream.Write(pv, 0, cb);
        if (pcbWritten != IntPtr.Zero) Marshal.WriteInt32(pcbWritten, cb);
    }

    public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
    {
        long pos = stream.Seek(dlibMove, (SeekOrigin)dwOrigin);
        if (plibNewPosition != IntPtr.Zero) Marshal.WriteInt64(plibNewPosition, pos);
    }

    public void SetSize(long libNewSize) => stream.SetLength(libNewSize);

    public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
    {
        var buffer = new byte[1 << 20];
        long done = 0;
        int r;
        while (done < cb && (r = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, cb - done))) > 0)
        {
            pstm.Write(buffer, r, IntPtr.Zero);
            done += r;
        }
        if (pcbRead != IntPtr.Zero) Marshal.WriteInt64(pcbRead, done);
        if (pcbWritten != IntPtr.Zero) Marshal.WriteInt64(pcbWritten, done);
    }

    public void Commit(int grfCommitFlags) => stream.Flush();

    public void Revert() { }

    public void LockRegion(long libOffset, long cb, int dwLockType) { }

    public void UnlockRegion(long libOffset, long cb, int dwLockType) { }

    /// <summary>Flag 1 (STATFLAG_NONAME) leaves the name out, as in COM.</summary>
    public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag)
    {
        pstatstg = new System.Runtime.InteropServices.ComTypes.STATSTG { cbSize = stream.Length, type = 2 /* STGTY_STREAM */, pwcsName = (grfStatFlag & 1) != 0 ? null : name };
    }

    public void Clone(out IStream ppstm) => throw new NotSupportedException();

    public void Dispose() => stream.Dispose();
}
