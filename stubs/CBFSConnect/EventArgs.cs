// Stand-in for the CBFS Connect library: the event-argument classes of the events the drive program handles.
using System;

namespace callback.CBFSConnect
{
    /// <summary>
    /// Every property here has a public setter, so the player in this namespace can fill in the
    /// inputs itself and read back the outputs a handler sets. In the library, the inputs arrive
    /// already filled and cannot be set, and its argument classes carry more members than the ones
    /// kept here.
    /// </summary>
    public class CbfsMountEventArgs : EventArgs { }
    public class CbfsUnmountEventArgs : EventArgs { }
    public class CbfsGetVolumeObjectIdEventArgs : EventArgs { }

    public class CbfsGetVolumeSizeEventArgs : EventArgs
    {
        public long TotalSectors { get; set; }
        public long AvailableSectors { get; set; }
    }

    public class CbfsGetVolumeLabelEventArgs : EventArgs { public string Buffer { get; set; } = ""; }
    public class CbfsSetVolumeLabelEventArgs : EventArgs { public string VolumeLabel { get; set; } = ""; }
    public class CbfsGetVolumeIdEventArgs : EventArgs { public int VolumeId { get; set; } }

    public class CbfsEnumerateDirectoryEventArgs : EventArgs
    {
        public string DirectoryName { get; set; }
        public string Mask { get; set; } = "*";
        public long HandleInfo { get; set; }
        public bool Restart { get; set; }
        public IntPtr EnumerationContext { get; set; }
        public string FileName { get; set; } = "";
        public bool FileFound { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime ChangeTime { get; set; }
        public DateTime LastAccessTime { get; set; }
        public DateTime LastWriteTime { get; set; }
        public long Size { get; set; }
        public long AllocationSize { get; set; }
        public long FileId { get; set; }
        public long Attributes { get; set; }
        public int ResultCode { get; set; }
    }

    public class CbfsCloseDirectoryEnumerationEventArgs : EventArgs
    {
        public string DirectoryName { get; set; }
        public IntPtr DirectoryContext { get; set; }
        public IntPtr EnumerationContext { get; set; }
        public int ResultCode { get; set; }
    }

    public class CbfsGetFileInfoEventArgs : EventArgs
    {
        public string FileName { get; set; }
        public bool FileExists { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime LastAccessTime { get; set; }
        public DateTime LastWriteTime { get; set; }
        public long Size { get; set; }
        public long AllocationSize { get; set; }
        public long Attributes { get; set; }
        public int ResultCode { get; set; }
    }

    public class CbfsFileEventArgs : EventArgs
    {
        public string FileName { get; set; }
        public IntPtr FileContext { get; set; }
        public long HandleInfo { get; set; }
        public int ResultCode { get; set; }
    }

    public class CbfsCreateFileEventArgs : CbfsFileEventArgs
    {
        public int DesiredAccess { get; set; }
        public long Attributes { get; set; }
    }

    public class CbfsOpenFileEventArgs : CbfsFileEventArgs
    {
        public int DesiredAccess { get; set; }
        public long Attributes { get; set; }
    }

    public class CbfsCloseFileEventArgs : CbfsFileEventArgs { }

    public class CbfsReadFileEventArgs : CbfsFileEventArgs
    {
        public long Position { get; set; }
        public IntPtr Buffer { get; set; }
        public long BytesToRead { get; set; }
        public long BytesRead { get; set; }
    }

    public class CbfsWriteFileEventArgs : CbfsFileEventArgs
    {
        public long Position { get; set; }
        public IntPtr Buffer { get; set; }
        public long BytesToWrite { get; set; }
        public long BytesWritten { get; set; }
    }

    public class CbfsDeleteFileEventArgs : CbfsFileEventArgs { }

    public class CbfsCanFileBeDeletedEventArgs : CbfsFileEventArgs { public bool CanBeDeleted { get; set; } = true; }

    public class CbfsRenameOrMoveFileEventArgs : CbfsFileEventArgs { public string NewFileName { get; set; } }

    public class CbfsSetAllocationSizeEventArgs : CbfsFileEventArgs { public long AllocationSize { get; set; } }

    public class CbfsSetFileAttributesEventArgs : CbfsFileEventArgs { public long Attributes { get; set; } }

    public class CbfsSetFileSizeEventArgs : CbfsFileEventArgs { public long Size { get; set; } }

    public class CbfsIsDirectoryEmptyEventArgs : EventArgs
    {
        public string DirectoryName { get; set; }
        public bool IsEmpty { get; set; }
        public int ResultCode { get; set; }
    }
}
