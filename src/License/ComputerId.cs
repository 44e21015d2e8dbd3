/*
 * Derives a machine identifier from hardware data read through WMI: the first non-null baseboard
 * serial, the first processor ID and the volume serial of the system drive. When no processor ID
 * is found, the registry ProductID is used in its place. The three values are joined into one
 * fixed format and hashed with MD5 into 32 uppercase hex characters. Any exception while
 * collecting makes the raw string empty, and an empty input hashes to "", so callers get an empty
 * ID instead of an error.
 */
using System.Text;
using System.Security.Cryptography;
using System.Management;
using System.Security;

namespace Service.License
{
    public class ComputerId
    {
        /// <summary>
        ///     Generates an unique computer ID from retrieved information:
        ///     Motherboard SerialNumber
        ///     Disk drive SerialNumber
        ///     Processor ID
        /// </summary>
        /// <returns> MD5 Hash from Hardware infos </returns>
        public static string GetComputerID()
        {
            return CalculateMD5Hash(GetComputerId());
        }

        private static string GetComputerId()
        {
            string cpuSerial = string.Empty;
            string motherboardSerial = string.Empty;

            #pragma warning disable CA1416 // This call site is reachable on all platforms. 'ManagementClass' is unsupported on: 'ios', 'maccatalyst', 'tvos'
            try
            {
                ManagementClass managClass = new("Win32_BaseBoard");
                if (managClass != null)
                {
                    ManagementObjectCollection mcollection = managClass.GetInstances();
                    if (mcollection != null && mcollection.Count > 0)
                    {
                        // Only the first instance with a non-null serial counts; the loop stops
                        // there.
                        foreach (ManagementObject m in mcollection)
                        {
                            if (m.Properties["SerialNumber"] != null
                                && m.Properties["SerialNumber"].Value != null)
                            {
                                motherboardSerial = m.Properties["SerialNumber"].Value.ToString() ?? "";
                                break;
                            }
                        }
                    }
                }

                managClass = new ManagementClass("Win32_Processor");
                if (managClass != null)
                {
                    ManagementObjectCollection mcollection = managClass.GetInstances();
                    if (mcollection != null && mcollection.Count > 0)
                    {
                        // On machines with several processors, the first one WMI enumerates
                        // decides the value.
                        foreach (ManagementObject m in mcollection)
                        {
                            if (m.Properties["ProcessorID"] != null
                                && m.Properties["ProcessorID"].Value != null)
                            {
                                cpuSerial = m.Properties["ProcessorID"].Value.ToString() ?? "";
                                break;
                            }
                        }
                    }
                }

                string diskSerial = string.Empty;
                // Path.GetPathRoot of the system directory is like "C:\", and [..2] keeps "C:",
                // which gives the WMI object path Win32_logicaldisk.deviceid="C:".
                string deviceId = "Win32_logicaldisk.deviceid=\"" + Path.GetPathRoot(Environment.SystemDirectory)[..2] + "\"";
                // The disk part starts as the object path itself, so when VolumeSerialNumber is
                // null the path string is what goes into the ID.
                diskSerial = deviceId;
                ManagementObject disk = new (deviceId);
                if (disk["VolumeSerialNumber"] != null)
                {
                    diskSerial = disk["VolumeSerialNumber"].ToString() ?? "";
                }

                if (string.IsNullOrEmpty(cpuSerial))
                {
                    // Read only when WMI gave no processor ID; the empty-string default is used
                    // when the value is absent.
                    cpuSerial = Microsoft.Win32.Registry.GetValue(
                        "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion",
                        "ProductID", string.Empty).ToString() ?? "";
                }

                #pragma warning restore CA1416 // Validate platform compatibility

                if (string.IsNullOrEmpty(cpuSerial) && string.IsNullOrEmpty(motherboardSerial) && string.IsNullOrEmpty(diskSerial))
                {
                    throw new Exception("Unable to generate Computer ID: ID and Serial is empty!");
                }
                // The format and the order of parts fix every resulting ID, and LicenseManager
                // compares the hash with the license's ComputerID option, so changing either
                // invalidates existing licenses.
                var data = string.Format("Xpress-P={0}-M={1}-D={2}",
                    cpuSerial,
                    motherboardSerial,
                    diskSerial);

                return data;
            }
            catch
            {
                // Any failure, including a platform without WMI, yields an empty string.
                return string.Empty;
            }
        }

        private static string CalculateMD5Hash(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return "";
            }
            // ASCII encoding replaces any non-ASCII character with '?' before hashing.
            byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
            byte[] hash = MD5.HashData(inputBytes);

            var sb = new StringBuilder();

            for (int i = 0; i < hash.Length; i++)
            {
                // X2 writes two uppercase hex digits per byte, so the 16-byte MD5 digest gives 32
                // characters.
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }
    }
}
