/*
 * Removes one installed version of a program and waits for the removal to finish. It first reads
 * an uninstall registry entry to see whether that version is installed, and records the answer in
 * the shared _Status flag. If it is installed, it ends running processes with the given name, asks
 * WMI's Win32_Product class to uninstall the product by display name, then re-reads the registry
 * until the entry goes away. If it is not installed, it only beeps. RemoveWW52213 relies on
 * DetectWW52213 having already set _Status.
 */
using Microsoft.Win32;

using System;
using System.Diagnostics;
using System.Management;
using System.Threading;

namespace WW52213
{
    internal class Program
    {
        /// <summary>
        /// Written only by DetectWW52213; RemoveWW52213 reads it as its entry guard and as its
        /// polling-loop condition.
        /// </summary>
        private static bool _Status = false;
        private static String _szDisplayName = @"WIN-911 Workspace";
        private static String _szDisplayVersion = @"5.22.13.0";
        private static String _szProcessName = @"WIN911.Workspace";
        static void Main(string[] args)
        {
            DetectWW52213();
            if (_Status)
            {
                KillProcess(_szProcessName);
                RemoveWW52213();
            } else
            {
                Console.Beep(1000, 500);
            }
        }

        private static void DetectWW52213()
        {
            // GetValue returns null for a missing key and "" for a missing value, so either case
            // makes _Status false.
            _Status = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{282F0FF7-BA12-47AB-B0E0-E67A05C056E9}", "DisplayVersion", "") as String == "5.22.13.0";
            if (_Status)
            {
                _szDisplayVersion = "5.22.13.0";
            } else
            {
                _szDisplayVersion = "";
            }
        }

        public static void KillProcess(string name)
        {
            foreach (Process p in Process.GetProcessesByName(name))
            {
                // Waiting for each process to exit means no instance is still running when the
                // uninstall starts.
                p.Kill();
                p.WaitForExit();
            }
        }

        public static void RemoveWW52213()
        {
            if (_Status)
            {
                InvokeUninstallProgram(_szDisplayName);

                // The registry is re-read every 1.1 s for at most 24 passes, so the wait is capped
                // near 24 × 1.1 = 26.4 s.
                for (int i = 0; (_Status) && (i < 24); ++i)
                {
                    DetectWW52213();
                    Thread.Sleep(1100);

                    if (!_Status)
                    {
                        i = 24;
                    }
                }
            }
        }

        private static void InvokeUninstallProgram(string programName)
        {
            //query the Win32_Product WMIC class looking for the program name given
            string escapedName = (programName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
            var searcher = new ManagementObjectSearcher(string.Format("SELECT * FROM Win32_Product WHERE Name = '{0}'", escapedName));
            //search our results
            foreach (ManagementObject program in searcher.Get())
            {
                try
                {
                    // Only an exact name match is uninstalled, and the method returns after the
                    // first success.
                    if (program["Name"].ToString() == programName)
                    {
                        // Win32_Product.Uninstall returns 0 on success; a failure is thrown on to the caller.
                        if ((UInt32)program.InvokeMethod("Uninstall", null) == 0)
                        {
                            return;
                        }
                        else
                        {
                            throw new Exception("Unable to uninstall a targeted component of WIN-911");
                        }
                    }
                } catch
                {
                    throw;
                }
            }
        }

    }
}
