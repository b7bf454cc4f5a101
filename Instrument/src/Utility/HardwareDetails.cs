using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Utility
{
    /// <summary>
    /// Describes the machine the program runs on, for the issue and crash reports.
    /// </summary>
    public static class HardwareDetails
    {
        /// <summary>
        /// The operating system name, version and architecture.
        /// </summary>
        public static string OS()
        {
            return RuntimeInformation.OSDescription + " " + RuntimeInformation.OSArchitecture;
        }

        /// <summary>
        /// The .NET runtime the program runs on, then one line per .NET Framework version listed
        /// in the registry. Off Windows there is no registry, so only the first line is given.
        /// </summary>
        public static string GetVersionFromRegistry()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("Running: " + RuntimeInformation.FrameworkDescription);

            if (!OperatingSystem.IsWindows())
            {
                return builder.ToString();
            }

            using (RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\"))
            {
                if (ndpKey == null)
                {
                    return builder.ToString();
                }

                foreach (string versionKeyName in ndpKey.GetSubKeyNames())
                {
                    if (!versionKeyName.StartsWith("v"))
                    {
                        continue;
                    }

                    using (RegistryKey versionKey = ndpKey.OpenSubKey(versionKeyName))
                    {
                        // From 4.0 on the version sits one level down, under "Full" or "Client".
                        string version = versionKey.GetValue("Version", "").ToString();
                        if (version.Length > 0)
                        {
                            builder.AppendLine(versionKeyName + " " + version);
                        }
                        foreach (string subKeyName in versionKey.GetSubKeyNames())
                        {
                            using (RegistryKey subKey = versionKey.OpenSubKey(subKeyName))
                            {
                                string subVersion = subKey.GetValue("Version", "").ToString();
                                if (subVersion.Length > 0)
                                {
                                    builder.AppendLine(versionKeyName + " " + subKeyName + " " + subVersion);
                                }
                            }
                        }
                    }
                }
            }

            return builder.ToString();
        }
    }
}
