/*
 * Registers a per-user uninstall entry that points to a copied executable in a temporary folder.
 * It then checks that OpenOrActivate starts that program and that IsOpen later sees it running.
 * Finally it removes the entry, kills the processes and checks that the program is reported as not
 * installed.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace UsbFriends
{
    public class SigmaDesktopTests
    {
        [Fact]
        public void StartsTheInstalledProgram()
        {
            // Mono names a managed program's process after the runtime, so the stand-in for Sigma
            // Plus is a copy of bash that runs BASH_ENV, a 20-second sleep, before it exits.
            string folder = Path.Combine(Path.GetTempPath(), "SigmaPlus-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The process name searched for is "SigmaPlusTest", the file name without ".exe".
            string program = Path.Combine(folder, "SigmaPlusTest.exe"), wait = Path.Combine(folder, "wait.sh");
            File.Copy("/bin/bash", program);
            File.WriteAllText(wait, "sleep 20\n");
            Environment.SetEnvironmentVariable("BASH_ENV", wait);
            string key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SigmaPlusTest";
            using (RegistryKey entry = Registry.CurrentUser.CreateSubKey(key))
            {
                entry.SetValue("DisplayName", "Sigma Plus 1.2");
                // The quoted path with ",0" exercises the icon-index stripping in FindExecutable.
                entry.SetValue("DisplayIcon", "\"" + program + "\",0");
            }
            try
            {
                Assert.Equal(SigmaOpenResult.Started, SigmaDesktop.OpenOrActivate());
                // The process appears asynchronously, so IsOpen is polled for up to 5000 ms.
                Assert.True(System.Threading.SpinWait.SpinUntil(SigmaDesktop.IsOpen, 5000));
            }
            finally
            {
                // Cleanup sits in finally so a failed assertion does not leave the entry, the
                // variable or the process behind.
                Environment.SetEnvironmentVariable("BASH_ENV", null);
                Registry.CurrentUser.DeleteSubKeyTree(key);
                foreach (Process process in Process.GetProcessesByName("SigmaPlusTest")) using (process) process.Kill();
            }
            // This holds only when no other matching uninstall entry exists on the machine.
            Assert.Equal(SigmaOpenResult.NotInstalled, SigmaDesktop.OpenOrActivate());
        }
    }
}
