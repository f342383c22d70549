// Stand-in for the Windows Script Host COM library IWshRuntimeLibrary, which does not exist off Windows.
// It has only the members the installer calls; Save() writes the shortcut as a small text file.
using System.IO;
using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary
{
    [ComImport, Guid("41904400-BE18-11D3-A28B-00104BD35090"), CoClass(typeof(WshShellClass))]
    public interface WshShell
    {
        object CreateShortcut(string PathLink);
    }

    public class WshShellClass : WshShell
    {
        public object CreateShortcut(string PathLink) { return new WshShortcut(PathLink); }
    }

    public interface IWshShortcut
    {
        string Description { get; set; }
        string IconLocation { get; set; }
        string TargetPath { get; set; }
        void Save();
    }

    public class WshShortcut : IWshShortcut
    {
        private readonly string fullName;
        public WshShortcut(string fullName) { this.fullName = fullName; }
        public string Description { get; set; }
        public string IconLocation { get; set; }
        public string TargetPath { get; set; }

        public void Save()
        {
            File.WriteAllText(fullName, "[InternetShortcut]\r\nURL=file:///" + TargetPath + "\r\nIconFile=" + IconLocation
                + "\r\nComment=" + Description + "\r\n");
        }
    }
}
