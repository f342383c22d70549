/*
 * Passes log text to writeLog2 only while the C:\RemoteDriveLog folder exists; otherwise the text
 * is dropped.
 */
using System.IO;

namespace RalvoRio
{
    public class QuickLOG
    {
        public void Add_QuickLOG(string logstr)
        {
            if (Directory.Exists(@"C:\RemoteDriveLog"))
            {
                Obsaza.Utility.log.writeLog2(logstr, false);
            }
        }
    }
}
