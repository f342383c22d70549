using System;
using System.Windows.Forms;
using Remote_Drive_Manager.Data;

namespace Remote_Drive_Manager
{
    internal static class Program
    {
        /// <summary>The one sign-in profile of this session.</summary>
        public static ClientProfile ClientProfile = new ClientProfile();

        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new Main());
        }

        /// <summary>The manager's log: Obsaza.Utility.log (log4net, RemoteDrive.config next to the exe).</summary>
        public static class log
        {
            public static void WriteLog(string s)
            {
                Obsaza.Utility.log.writeLog2(s, false);
            }
        }
    }
}
