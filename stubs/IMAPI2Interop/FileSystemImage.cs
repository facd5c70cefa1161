// Stand-in for IMAPI2Interop's file-system image types (MsftFileSystemImage, MsftIsoImageManager).
// The image is real: CreateResultImage hands the files and folders added to the image to Debian's
// genisoimage (found on PATH) and returns the ISO image it writes as a stream, which the caller
// copies to its target; disposing the result deletes the temporary image.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace IMAPI2Interop
{
    public interface IFsiFileItem
    {
    }

    public interface IFsiDirectoryItem
    {
        void AddFile(string path, IStream fileData);
        void AddTree(string sourceDirectory, bool includeBaseDirectory);
    }

    public interface IFileSystemImageResult
    {
        IStream ImageStream { get; }
        int BlockSize { get; }
    }

    public interface MsftFileSystemImage
    {
        FsiFileSystems FileSystemsToCreate { get; set; }
        string VolumeName { get; set; }
        IFsiDirectoryItem Root { get; }
        int FreeMediaBlocks { get; }
        void ChooseImageDefaults(IDiscRecorder2 recorder);
        void ChooseImageDefaultsForMediaType(IMAPI_MEDIA_PHYSICAL_TYPE value);
        IFsiFileItem CreateFileItem(string name);
        IFileSystemImageResult CreateResultImage();
    }

    public class MsftFileSystemImageClass : MsftFileSystemImage, IDisposable
    {
        readonly FsiDirectoryItem root = new FsiDirectoryItem();

        public FsiFileSystems FileSystemsToCreate { get; set; }
        public string VolumeName { get; set; }
        public IFsiDirectoryItem Root => root;
        public IMAPI_MEDIA_PHYSICAL_TYPE MediaType { get; private set; }

        /// <summary>The free space of the recorder's media: there is no recorder.</summary>
        public int FreeMediaBlocks => throw NoRecorder.Error();

        /// <summary>
        /// ChooseImageDefaults always throws here, while the IMAPI2 one sets the file systems and
        /// image size from the recorder's current media.
        /// </summary>
        public void ChooseImageDefaults(IDiscRecorder2 recorder) => throw NoRecorder.Error();

        /// <summary>
        /// Only records the media type here; unlike IMAPI2, FileSystemsToCreate and the image size
        /// are left as they were.
        /// </summary>
        public void ChooseImageDefaultsForMediaType(IMAPI_MEDIA_PHYSICAL_TYPE value) => MediaType = value;

        /// <summary>
        /// The name is ignored and the returned item holds nothing, whereas IMAPI2 creates a file
        /// item with that name.
        /// </summary>
        public IFsiFileItem CreateFileItem(string name) => new FsiFileItem();

        public IFileSystemImageResult CreateResultImage()
        {
            string iso = Path.Combine(Path.GetTempPath(), "imapi2-" + Guid.NewGuid().ToString("N") + ".iso");
            var args = new List<string> { "-quiet", "-iso-level", "3", "-r", "-o", iso };
            if ((FileSystemsToCreate & FsiFileSystems.FsiFileSystemUDF) != 0)
                args.Add("-udf");
            if (!string.IsNullOrEmpty(VolumeName))
                args.AddRange(new[] { "-V", VolumeName });
            args.Add("-graft-points");
            args.AddRange(root.GraftPoints.Select(g => g.Key + "=" + g.Value));

            var psi = new ProcessStartInfo("genisoimage", string.Join(" ", args.Select(Quote)))
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            };
            using (var p = Process.Start(psi))
            {
                p.StandardOutput.ReadToEndAsync();
                string err = p.StandardError.ReadToEnd();
                p.WaitForExit();
                root.DeleteCopies();
                if (p.ExitCode != 0)
                {
                    File.Delete(iso);
                    throw new COMException("genisoimage failed: " + err.Trim(), unchecked((int)0x80004005));
                }
            }
            return new FileSystemImageResult(iso);
        }

        public void Dispose() => root.DeleteCopies();

        /// <summary>Quotes an argument the way the process start splits it again: backslashes are doubled only before a quote.</summary>
        static string Quote(string a)
        {
            var quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in a)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                quoted.Append('\\', c == '"' ? 2 * backslashes + 1 : backslashes).Append(c);
                backslashes = 0;
            }
            return quoted.Append('\\', 2 * backslashes).Append('"').ToString();
        }
    }

    public class FsiFileItem : IFsiFileItem
    {
    }

    /// <summary>
    /// The image's root: graft points "path in image=path on disk". A stream that is not a file on
    /// disk (its Stat gives no existing file name) is first copied to a temporary file.
    /// </summary>
    public class FsiDirectoryItem : IFsiDirectoryItem
    {
        internal readonly List<KeyValuePair<string, string>> GraftPoints = new List<KeyValuePair<string, string>>();
        readonly List<string> copies = new List<string>();

        public void AddFile(string path, IStream fileData)
        {
            fileData.Stat(out System.Runtime.InteropServices.ComTypes.STATSTG stat, 0);
            string source = stat.pwcsName;
            if (string.IsNullOrEmpty(source) || !File.Exists(source))
            {
                source = Path.GetTempFileName();
                copies.Add(source);
                using (var copy = new ComStream(File.OpenWrite(source), source))
                    fileData.CopyTo(copy, stat.cbSize, IntPtr.Zero, IntPtr.Zero);
            }
            GraftPoints.Add(new KeyValuePair<string, string>(Escape(path.TrimStart('\\', '/')), source));
        }

        public void AddTree(string sourceDirectory, bool includeBaseDirectory)
        {
            string target = includeBaseDirectory ? Escape(Path.GetFileName(sourceDirectory.TrimEnd('/', '\\'))) + "/" : "/";
            GraftPoints.Add(new KeyValuePair<string, string>(target, sourceDirectory));
        }

        internal void DeleteCopies()
        {
            copies.ForEach(File.Delete);
            copies.Clear();
        }

        /// <summary>'=' and '\' are special in a graft point's image path.</summary>
        static string Escape(string name) => name.Replace("\\", "\\\\").Replace("=", "\\=");
    }

    public class FileSystemImageResult : IFileSystemImageResult, IDisposable
    {
        readonly ComStream stream;

        public FileSystemImageResult(string isoFile)
        {
            stream = new ComStream(new FileStream(isoFile, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 1 << 16, FileOptions.DeleteOnClose), isoFile);
        }

        public IStream ImageStream => stream;
        public int BlockSize => 2048;

        public void Dispose() => stream.Dispose();
    }

    public interface MsftIsoImageManager
    {
        IStream Stream { get; }
        void SetPath(string path);
        void Validate();
    }

    /// <summary>Opens an existing ISO image as a stream; Validate checks it holds an ISO 9660 volume descriptor.</summary>
    public class MsftIsoImageManagerClass : MsftIsoImageManager, IDisposable
    {
        string path;
        ComStream stream;

        public IStream Stream => stream ?? (stream = new ComStream(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read), path));

        public void SetPath(string path)
        {
            if (!File.Exists(path))
                throw new COMException("ISO image not found: " + path, unchecked((int)0x80070002));
            this.path = path;
        }

        public void Validate()
        {
            var id = new byte[6];
            using (var f = File.OpenRead(path))
            {
                f.Position = 16 * 2048;
                if (f.Read(id, 0, 6) != 6 || System.Text.Encoding.ASCII.GetString(id, 1, 5) != "CD001")
                    throw new COMException("Not an ISO 9660 image: " + path, unchecked((int)0x80004005));
            }
        }

        public void Dispose() => stream?.Dispose();
    }
}
