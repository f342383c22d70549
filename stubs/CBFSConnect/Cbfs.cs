// Stand-in for the CBFS Connect library's Cbfs component. There is no driver here: the installed state of a
// driver GUID is kept in a small file of its own, mounting keeps the list of mounting points and raises
// OnMount/OnUnmount, and the file events are raised by whoever plays the OS (see Raise; OsPlayer.cs plays it from
// commands on standard input while mounted).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace callback.CBFSConnect
{
    public class CBFSConnectCbfsException : Exception
    {
        public CBFSConnectCbfsException(string message) : base(message) { }
    }

    public enum CbfsFileCaches
    {
        fcNone = 0,
        fcUseLimitedCachingWithReadAhead = 1,
        fcUseSystemCache = 2,
    }

    public class MountingPoint
    {
        public MountingPoint(string name, int flags, long authId) { Name = name; Flags = flags; AuthenticationId = authId; }
        public string Name { get; }
        public int Flags { get; }
        public long AuthenticationId { get; }
    }

    public class MountingPoints : List<MountingPoint> { }

    public partial class Cbfs
    {
        /// <summary>Folder holding one file per installed driver GUID.</summary>
        public static string StateFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CBFSConnect.standin");

        private string license = "";
        private bool storageCreated, mediaMounted;

        public string RuntimeLicense { get { return license; } set { license = value ?? ""; } }
        public string FileSystemName { get; set; } = "";
        public int StorageCharacteristics { get; set; }
        public int StorageType { get; set; }
        public bool UseShortFileNames { get; set; }
        public CbfsFileCaches FileCache { get; set; }
        public bool FireAllOpenCloseEvents { get; set; }
        public bool SerializeAccess { get; set; }
        public bool UseDirectoryEmptyCheck { get; set; }
        public bool NonExistentFilesCacheEnabled { get; set; }
        public int NonExistentFilesCacheSize { get; set; }
        public bool MetadataCacheEnabled { get; set; }
        public MountingPoints MountingPoints { get; } = new MountingPoints();
        public bool Active => mediaMounted;

        private readonly Dictionary<string, string> config = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public event EventHandler<CbfsMountEventArgs> OnMount;
        public event EventHandler<CbfsUnmountEventArgs> OnUnmount;
        public event EventHandler<CbfsGetVolumeSizeEventArgs> OnGetVolumeSize;
        public event EventHandler<CbfsGetVolumeLabelEventArgs> OnGetVolumeLabel;
        public event EventHandler<CbfsSetVolumeLabelEventArgs> OnSetVolumeLabel;
        public event EventHandler<CbfsGetVolumeObjectIdEventArgs> OnGetVolumeObjectId;
        public event EventHandler<CbfsGetVolumeIdEventArgs> OnGetVolumeId;
        public event EventHandler<CbfsEnumerateDirectoryEventArgs> OnEnumerateDirectory;
        public event EventHandler<CbfsCloseDirectoryEnumerationEventArgs> OnCloseDirectoryEnumeration;
        public event EventHandler<CbfsGetFileInfoEventArgs> OnGetFileInfo;
        public event EventHandler<CbfsReadFileEventArgs> OnReadFile;
        public event EventHandler<CbfsWriteFileEventArgs> OnWriteFile;
        public event EventHandler<CbfsCreateFileEventArgs> OnCreateFile;
        public event EventHandler<CbfsOpenFileEventArgs> OnOpenFile;
        public event EventHandler<CbfsCloseFileEventArgs> OnCloseFile;
        public event EventHandler<CbfsDeleteFileEventArgs> OnDeleteFile;
        public event EventHandler<CbfsCanFileBeDeletedEventArgs> OnCanFileBeDeleted;
        public event EventHandler<CbfsRenameOrMoveFileEventArgs> OnRenameOrMoveFile;
        public event EventHandler<CbfsSetAllocationSizeEventArgs> OnSetAllocationSize;
        public event EventHandler<CbfsSetFileAttributesEventArgs> OnSetFileAttributes;
        public event EventHandler<CbfsSetFileSizeEventArgs> OnSetFileSize;
        public event EventHandler<CbfsIsDirectoryEmptyEventArgs> OnIsDirectoryEmpty;

        /// <summary>Raises one of the file events above, as the OS would, and hands back its arguments.</summary>
        public T Raise<T>(T e) where T : EventArgs
        {
            Delegate handler;
            switch (e)
            {
                case CbfsMountEventArgs _: handler = OnMount; break;
                case CbfsUnmountEventArgs _: handler = OnUnmount; break;
                case CbfsGetVolumeSizeEventArgs _: handler = OnGetVolumeSize; break;
                case CbfsGetVolumeLabelEventArgs _: handler = OnGetVolumeLabel; break;
                case CbfsSetVolumeLabelEventArgs _: handler = OnSetVolumeLabel; break;
                case CbfsGetVolumeObjectIdEventArgs _: handler = OnGetVolumeObjectId; break;
                case CbfsGetVolumeIdEventArgs _: handler = OnGetVolumeId; break;
                case CbfsEnumerateDirectoryEventArgs _: handler = OnEnumerateDirectory; break;
                case CbfsCloseDirectoryEnumerationEventArgs _: handler = OnCloseDirectoryEnumeration; break;
                case CbfsGetFileInfoEventArgs _: handler = OnGetFileInfo; break;
                case CbfsReadFileEventArgs _: handler = OnReadFile; break;
                case CbfsWriteFileEventArgs _: handler = OnWriteFile; break;
                case CbfsCreateFileEventArgs _: handler = OnCreateFile; break;
                case CbfsOpenFileEventArgs _: handler = OnOpenFile; break;
                case CbfsCloseFileEventArgs _: handler = OnCloseFile; break;
                case CbfsDeleteFileEventArgs _: handler = OnDeleteFile; break;
                case CbfsCanFileBeDeletedEventArgs _: handler = OnCanFileBeDeleted; break;
                case CbfsRenameOrMoveFileEventArgs _: handler = OnRenameOrMoveFile; break;
                case CbfsSetAllocationSizeEventArgs _: handler = OnSetAllocationSize; break;
                case CbfsSetFileAttributesEventArgs _: handler = OnSetFileAttributes; break;
                case CbfsSetFileSizeEventArgs _: handler = OnSetFileSize; break;
                case CbfsIsDirectoryEmptyEventArgs _: handler = OnIsDirectoryEmpty; break;
                default: throw new ArgumentException("no such event: " + e.GetType().Name);
            }
            handler?.DynamicInvoke(this, e);
            return e;
        }

        public string Config(string setting)
        {
            string[] kv = (setting ?? "").Split(new[] { '=' }, 2);
            if (kv.Length == 2) config[kv[0].Trim()] = kv[1].Trim();
            return config.TryGetValue(kv[0].Trim(), out string v) ? v : "";
        }

        private static string StateFile(string productGuid) => Path.Combine(StateFolder, productGuid.Trim('{', '}') + ".driver");

        /// <summary>0 when no driver is installed under the GUID, else 4 (running).</summary>
        public int GetDriverStatus(string productGuid, int module)
        {
            // The module argument is ignored, and an installed GUID always reports 4 in this stub.
            // The library reports the driver module's actual state.
            return File.Exists(StateFile(productGuid)) ? 4 : 0;
        }

        /// <summary>
        /// In this stub only a marker file is written and installationPath and flags are ignored,
        /// whereas the library installs the driver from the cab file.
        /// </summary>
        public int Install(string cabFileName, string productGuid, string installationPath, int modulesToInstall, int flags)
        {
            if (!File.Exists(cabFileName)) throw new CBFSConnectCbfsException("Cannot find the file " + cabFileName);
            Directory.CreateDirectory(StateFolder);
            File.WriteAllText(StateFile(productGuid), "modules=" + modulesToInstall + "\ncab=" + Path.GetFullPath(cabFileName) + "\n");
            return 0;
        }

        public int Uninstall(string cabFileName, string productGuid, string installationPath, int flags)
        {
            if (!File.Exists(StateFile(productGuid))) throw new CBFSConnectCbfsException("The driver is not installed");
            File.Delete(StateFile(productGuid));
            return 0;
        }

        /// <summary>
        /// Does nothing in this stub; the library's Initialize prepares the component for the
        /// driver installed under the GUID and must be called first.
        /// </summary>
        public void Initialize(string productGuid) { }

        public void CreateStorage() { storageCreated = true; }

        public void MountMedia(int timeout)
        {
            if (!storageCreated) throw new CBFSConnectCbfsException("The storage is not created");
            mediaMounted = true;
            Raise(new CbfsMountEventArgs());
        }

        public void AddMountingPoint(string mountingPoint, int flags, long authenticationId)
        {
            if (!storageCreated) throw new CBFSConnectCbfsException("The storage is not created");
            MountingPoints.Add(new MountingPoint(mountingPoint, flags, authenticationId));
            Console.WriteLine("CBFS stand-in: mounted at " + mountingPoint);
            StartPlayer();
        }

        public void RemoveMountingPoint(int index, string mountingPoint, int flags, long authenticationId)
        {
            int i = index >= 0 && index < MountingPoints.Count ? index : MountingPoints.FindIndex(m => m.Name == mountingPoint);
            if (i < 0) return;
            Console.WriteLine("CBFS stand-in: unmounted " + MountingPoints[i].Name);
            MountingPoints.RemoveAt(i);
        }

        public void UnmountMedia(bool forceUnmount)
        {
            if (!mediaMounted) return;
            mediaMounted = false;
            Raise(new CbfsUnmountEventArgs());
        }

        public void DeleteStorage(bool forceUnmount)
        {
            if (mediaMounted) UnmountMedia(forceUnmount);
            MountingPoints.Clear();
            storageCreated = false;
        }

        /// <summary>
        /// An empty body in this stub, while the library frees files it no longer needs from its
        /// cache.
        /// </summary>
        public void ReleaseUnusedFiles() { }

        [DllImport("libc")] private static extern uint getuid();

        /// <summary>The caller's user: here the uid of this process.</summary>
        public long GetOriginatorToken()
        {
            // In this stub this is the process's libc uid, or 0 when the call fails, whereas the
            // library returns an access-token handle of the process that made the request.
            try { return getuid(); } catch (Exception) { return 0; }
        }

        /// <summary>Name of the process that opened the file: an ordinary application, not Explorer.</summary>
        public string HandleCreatorProcessName { get; set; } = @"C:\Windows\System32\cmd.exe";

        /// <summary>
        /// The handleInfo argument is ignored and a fixed name is returned, whereas the library
        /// looks up the process that opened the handle.
        /// </summary>
        public string GetHandleCreatorProcessName(long handleInfo) => HandleCreatorProcessName;

        /// <summary>
        /// Always true in this stub, and nothing is sent to the OS, whereas the library reports the
        /// directory change to the system.
        /// </summary>
        public bool NotifyDirectoryChange(string path, int flags, string newName, bool wait) => true;
    }
}
