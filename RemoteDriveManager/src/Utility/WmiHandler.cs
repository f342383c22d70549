/*
 * Reads hardware and OS properties through WMI queries built from a property name and a Win32
 * class name, and derives a 16-character PC id from them. getWmiValue returns the first non-empty
 * value among the matching instances. getWmiValueSum adds up a numeric property across all
 * instances; it is used for installed memory capacity. Each public getter names one property and
 * class pair. GetPcId prefers the disk PNPDeviceID, falls back to ProcessorId, and fits the result
 * to exactly 16 characters.
 */
using System.Management; //參考 system.management.dll

namespace Remote_Drive_Manager.Utility
{
    /// <summary>
    /// 硬體資訊取得
    /// </summary>
    class WmiHandler
    {

        /// <summary>
        /// Queries only the requested property, in the default namespace, and stops at the first
        /// instance whose value is non-empty. If there are no instances, or every value is empty,
        /// it returns "". Exceptions, such as a query error or a null property, are not caught here
        /// and reach the caller.
        /// </summary>
        private static string getWmiValue(string item, string cate)
        {
            string result = "";

            ManagementObjectSearcher mos = new ManagementObjectSearcher("SELECT " + item + " FROM " + cate);

            foreach (ManagementObject mo in mos.Get())
            {
                result = mo[item].ToString();
                if (result.Length > 0) break;
            }

            mos = null;

            return result;
        }

        /// <summary>
        /// Queries every property in root\CIMV2 and adds item across all instances as long values.
        /// For example, two instances with Capacity 8589934592 give "17179869184". No instances
        /// gives "0". Any failure, such as a null or non-numeric value or a query error, returns
        /// "unknow" instead of throwing.
        /// </summary>
        private static string getWmiValueSum(string item, string cate)
        {
            try
            {
                ManagementObjectSearcher mos = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM " + cate);

                long sum = 0;

                foreach (ManagementObject mo in mos.Get())
                {
                    sum = sum + long.Parse(mo[item].ToString());
                }

                return sum.ToString();
            }
            catch
            {
                return "unknow";
            }


        }

        public static string get_CDROMDriveCaption()
        {
            return getWmiValue("Caption", "Win32_CDROMDrive");
        }

        public static string get_CDROMDriveName()
        {
            return getWmiValue("Name", "Win32_CDROMDrive");
        }

        public static string getPNPDeviceID()
        {
            return getWmiValue("PNPDeviceID", "Win32_DiskDrive");
        }

        public static string getProcessorId()
        {
            return getWmiValue("ProcessorId", "Win32_Processor");
        }

        public static string get_BiosSMBIOSBIOSVersion()
        {
            return getWmiValue("SMBIOSBIOSVersion", "Win32_BIOS");
        }

        public static string get_BiosSerialNumber()
        {
            return getWmiValue("SerialNumber", "Win32_BIOS");
        }

        public static string get_ComputerSystemModel()
        {
            return getWmiValue("Model", "Win32_ComputerSystem");
        }

        public static string get_ComputerSystemTotalPhysicalMemory()
        {
            return getWmiValue("TotalPhysicalMemory", "Win32_ComputerSystem");
        }

        public static string get_ComputerSystemProductIdentifyingNumber()
        {
            return getWmiValue("IdentifyingNumber", "Win32_ComputerSystemProduct");
        }

        public static string get_ComputerSystemProductName()
        {
            return getWmiValue("Name", "Win32_ComputerSystemProduct");
        }

        public static string get_ComputerSystemManufacturer()
        {
            return getWmiValue("Manufacturer", "Win32_ComputerSystem");
        }

        public static string get_ComputerSystemProductUUID()
        {
            return getWmiValue("UUID", "Win32_ComputerSystemProduct");
        }

        public static string get_DiskDriveCaption()
        {
            return getWmiValue("Caption", "Win32_DiskDrive");
        }

        public static string get_DiskDriveModel()
        {
            return getWmiValue("Model", "Win32_DiskDrive");
        }

        public static string get_DiskDriveSize()
        {
            return getWmiValue("Size", "Win32_DiskDrive");
        }

        public static string get_OperatingSystemCaption()
        {
            return getWmiValue("Caption", "Win32_OperatingSystem");
        }

        public static string get_PhysicalMemoryCapacity()
        {
            return getWmiValueSum("Capacity", "Win32_PhysicalMemory");
        }

        public static string get_PhysicalMemoryDeviceLocator()
        {
            return getWmiValue("DeviceLocator", "Win32_PhysicalMemory");
        }

        public static string get_ProcessorName()
        {
            return getWmiValue("Name", "Win32_Processor");
        }

        /// <summary>
        /// If both lookups return "", the result is "". Exceptions from either lookup propagate to
        /// the caller.
        /// </summary>
        public static string GetPcId()
        {
            string PcId = getPNPDeviceID();

            if (PcId.Length == 0)
            {
                PcId = getProcessorId();
            }

            if (PcId.Length != 0)
            {
                if (PcId.Length > 16)
                {
                    // Keeps the last 16 characters. For example, a 20-character id drops its first
                    // 4 characters.
                    PcId = PcId.Substring(PcId.Length - 16, 16);
                }
                else
                {

                    // Repeats the id by doubling it until it reaches at least 16 characters, then
                    // keeps the first 16. For example, "ABC" becomes 6, 12 and then 24 characters,
                    // giving "ABCABCABCABCABCA".
                    while (PcId.Length < 16)
                    {
                        PcId = PcId + PcId;
                    }

                    PcId = PcId.Substring(0, 16);
                }
            }

                return PcId;
        }
    }
}
