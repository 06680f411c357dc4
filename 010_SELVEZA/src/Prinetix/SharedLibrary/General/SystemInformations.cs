/*
 * Runs one WMI query per identifier and returns the first non-null value of the asked property as
 * trimmed text, or an empty string when no instance has one.
 */
using System;
using System.Management;

namespace Prinetix.SharedLibrary.General
{
    /// <summary>
    /// Hardware identifiers read through WMI.
    /// </summary>
    public static class SystemInformations
    {
        private static string Query(string query, string property)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
            {
                // With several instances, such as more than one processor, only the first one WMI
                // enumerates that has the value counts.
                foreach (ManagementObject item in searcher.Get())
                {
                    object value = item[property];
                    if (value != null)
                        return value.ToString().Trim();
                }
            }
            return string.Empty;
        }

        public static string MotherBoardInfo()
        {
            return Query("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber");
        }

        /// <summary>
        /// The serial number of a volume, by default C:.
        /// </summary>
        public static string GetVolumeSerial(string drive)
        {
            if (string.IsNullOrEmpty(drive))
                drive = "C";
            // TrimEnd strips any trailing colons before one is added back, so "D", "D:" and "D::"
            // all query DeviceID 'D:'.
            return Query("SELECT VolumeSerialNumber FROM Win32_LogicalDisk WHERE DeviceID = '" + drive.TrimEnd(':') + ":'", "VolumeSerialNumber");
        }

        public static string GetCPUId()
        {
            return Query("SELECT ProcessorId FROM Win32_Processor", "ProcessorId");
        }
    }
}
