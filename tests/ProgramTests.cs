/*
 * Runs the program's Main in-process against a registry Uninstall entry and copies of sleep named
 * as the product's process, then checks how many copies survive, whether the entry remains and how
 * long Main took. The program's type is found by reflection, and its private static fields supply
 * the names, so the tests follow its values. Every run kills leftover copies and removes the entry
 * in finally.
 */
using Microsoft.Win32;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

namespace WW52213.Tests
{
    public class ProgramTests
    {
        private const String Key = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{282F0FF7-BA12-47AB-B0E0-E67A05C056E9}";
        /// <summary>
        /// Static initializers run in textual order, so Program must stay above DisplayName, or
        /// Field would read through a null type.
        /// </summary>
        private static readonly Type Program = Type.GetType("WW52213.Program, WW52213");
        private static readonly String DisplayName = Field("_szDisplayName");

        private static String Field(String name)
        {
            return (String)Program.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        // Registers the entry, starts copies of sleep named as the product's process and runs Main.
        private static (int running, Boolean registered, double seconds) Run(String displayName, String displayVersion, int processes)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Key))
            {
                key.SetValue("DisplayName", displayName);
                key.SetValue("DisplayVersion", displayVersion);
            }
            String path = Path.Combine(Path.GetTempPath(), Field("_szProcessName"));
            if (!File.Exists(path))
            {
                File.Copy("/bin/sleep", path);
            }
            var started = new List<Process>();
            try
            {
                for (int i = 0; i < processes; ++i)
                {
                    // Sleeping 60 seconds outlasts every run the tests allow, so an exited copy
                    // was stopped during Main.
                    started.Add(Process.Start(new ProcessStartInfo(path, "60") { UseShellExecute = false }));
                }
                Stopwatch watch = Stopwatch.StartNew();
                AppDomain.CurrentDomain.ExecuteAssembly(Program.Assembly.Location);
                return (started.FindAll(p => !p.HasExited).Count, Registry.LocalMachine.OpenSubKey(Key) != null, watch.Elapsed.TotalSeconds);
            } finally
            {
                started.FindAll(p => !p.HasExited).ForEach(p => p.Kill());
                // Passing false avoids an exception when Main has already deleted the key.
                Registry.LocalMachine.DeleteSubKeyTree(Key, false);
            }
        }

        [Fact]
        public void OtherVersionIsLeftAlone()
        {
            var result = Run(DisplayName, "5.22.12.0", 1);
            Assert.Equal(1, result.running);
            Assert.True(result.registered);
        }

        [Fact]
        public void RegisteredVersionIsStoppedAndUninstalled()
        {
            var result = Run(DisplayName, "5.22.13.0", 2);
            Assert.Equal(0, result.running);
            Assert.False(result.registered);
            Assert.InRange(result.seconds, 0, 5);
        }

        [Fact]
        public void UninstallNotFoundGivesUpAfterPolling()
        {
            // The changed name matches no DisplayName, so no product is found, yet the process
            // must still be stopped and Main must take 24 to 40 seconds.
            var result = Run(DisplayName + " (other)", "5.22.13.0", 1);
            Assert.Equal(0, result.running);
            Assert.True(result.registered);
            Assert.InRange(result.seconds, 24, 40);
        }
    }
}
