/*
 * Queries WMI video controllers and reports the first adapter whose lower-cased name contains both
 * matched substrings, returning true with its name and driver version. A failed query or no match
 * returns false with both outputs left empty.
 */
using System;
using System.Management;
using CyleNia;

namespace CyleNia.TIProGUI {
    public static class GpuChecker {
        public static bool IsIntelArcPresent(out string gpuName, out string driverVersion) {
            gpuName = string.Empty;
            driverVersion = string.Empty;

            try {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("select Name, DriverVersion from Win32_VideoController")) {
                    foreach (ManagementObject obj in searcher.Get()) {
                        string name = obj["Name"]?.ToString() ?? "";
                        string driver = obj["DriverVersion"]?.ToString() ?? "";

                        // Both substrings must appear in the same adapter name; a missing name is
                        // read as empty and does not match.
                        if (name.ToLower().Contains("intel") && name.ToLower().Contains("arc")) {
                            gpuName = name;
                            driverVersion = driver;
                            return true;
                        }
                    }
                }
                
            } catch {
               
            }
            return false;
        }
    }
}
