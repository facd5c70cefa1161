// Stand-in for MediaDevices, the library that reaches portable devices (MTP) through Windows
// Portable Devices. No such device is here: each folder under the one that the appSetting
// "MediaDevices.Folder" names is a device (its name is the device's friendly name, description
// and serial number), and its files are the device's storage. Without the setting there are no
// devices. Device paths take '\' or '/'. Only the members the project calls.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;

namespace MediaDevices
{
    public enum MediaDeviceAccess
    {
        Default
    }

    public enum MediaDeviceShare
    {
        Default
    }

    public class MediaDevice
    {
        readonly string root;

        MediaDevice(string root)
        {
            this.root = root;
            FriendlyName = Description = SerialNumber = Path.GetFileName(root);
            Manufacturer = string.Empty;
        }

        public string FriendlyName { get; private set; }
        public string Manufacturer { get; private set; }
        public string Description { get; private set; }
        public string SerialNumber { get; private set; }
        public bool IsConnected { get; private set; }

        public static IEnumerable<MediaDevice> GetDevices()
        {
            string folder = ConfigurationManager.AppSettings["MediaDevices.Folder"];
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                return Enumerable.Empty<MediaDevice>();
            return Directory.GetDirectories(folder).OrderBy(d => d).Select(d => new MediaDevice(d)).ToList();
        }

        public void Connect()
        {
            Connect(MediaDeviceAccess.Default, MediaDeviceShare.Default);
        }

        public void Connect(MediaDeviceAccess access, MediaDeviceShare share)
        {
            if (!Directory.Exists(root))
                throw new IOException("Device is not connected: " + FriendlyName);
            IsConnected = true;
        }

        public void Disconnect()
        {
            IsConnected = false;
        }

        /// <summary>
        /// The files of a device folder, as device paths.
        /// </summary>
        public IEnumerable<string> EnumerateFiles(string path)
        {
            CheckConnected();
            return Directory.EnumerateFiles(LocalPath(path)).OrderBy(f => f)
                .Select(f => Path.Combine(path.Replace('\\', Path.DirectorySeparatorChar), Path.GetFileName(f)));
        }

        public MediaFileInfo GetFileInfo(string path)
        {
            CheckConnected();
            var fi = new FileInfo(LocalPath(path));
            if (!fi.Exists)
                throw new FileNotFoundException("No such file on the device", path);
            return new MediaFileInfo(path, fi);
        }

        public void DownloadFile(string path, Stream stream)
        {
            using (var source = GetFileInfo(path).OpenRead())
                source.CopyTo(stream);
        }

        public void DeleteFile(string path)
        {
            CheckConnected();
            File.Delete(LocalPath(path));
        }

        void CheckConnected()
        {
            if (!IsConnected)
                throw new InvalidOperationException("Device is not connected");
        }

        string LocalPath(string path)
        {
            return Path.Combine(root, path.Replace('\\', '/').TrimStart('/'));
        }
    }

    public class MediaFileInfo
    {
        readonly FileInfo file;

        internal MediaFileInfo(string fullName, FileInfo file)
        {
            FullName = fullName;
            this.file = file;
        }

        public string FullName { get; private set; }
        public ulong Length { get { return (ulong)file.Length; } }

        public Stream OpenRead()
        {
            return file.OpenRead();
        }
    }
}
