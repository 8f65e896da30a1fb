// Stand-in for the MediaDevices library (MTP phones and cameras through Windows Portable Devices),
// which NuGet does not serve here. Only the members that PortableStorage calls exist. No portable
// device manager exists off Windows, so no device is ever listed and the rest is never reached.
using System;
using System.Collections.Generic;
using System.IO;

namespace MediaDevices
{
    public enum MediaDeviceAccess { GenericRead }

    [Flags]
    public enum MediaDeviceShare { Read = 1, Write = 2 }

    public sealed class MediaDevice
    {
        public string DeviceId { get; private set; }
        public static IEnumerable<MediaDevice> GetDevices() { return new MediaDevice[0]; }
        public void Connect(MediaDeviceAccess access, MediaDeviceShare share, bool enableCache) { throw new NotSupportedException("Nessun gestore di dispositivi portatili."); }
        public void Disconnect() { }
        public MediaDirectoryInfo GetRootDirectory() { throw new NotSupportedException("Nessun gestore di dispositivi portatili."); }
    }

    public abstract class MediaFileSystemInfo
    {
        public string Id { get; protected set; }
        public string Name { get; protected set; }
        public string FullName { get; protected set; }
        public ulong Length { get; protected set; }
    }

    public sealed class MediaDirectoryInfo : MediaFileSystemInfo
    {
        public IEnumerable<MediaFileSystemInfo> EnumerateFileSystemInfos() { return new MediaFileSystemInfo[0]; }
    }

    public sealed class MediaFileInfo : MediaFileSystemInfo
    {
        public Stream OpenRead() { throw new NotSupportedException("Nessun gestore di dispositivi portatili."); }
    }
}
