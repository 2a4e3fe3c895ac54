/*
 * Locates the installed program's executable by scanning uninstall entries in three registry
 * views, then checks by process name whether it runs, starts it, or brings its window forward.
 * OpenOrActivate joins these steps: it finds the path, lists processes named after the
 * executable's file name, and launches the program when none exist. Otherwise it restores the
 * first process that has a main window and tries to make it the foreground window. No state is
 * kept between calls, so every call reads the registry again, and every Process object is disposed
 * before returning.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace UsbFriends
{
    /// <summary>
    /// Sigma Plus, the desktop program that uses the rented reader, found through its uninstall
    /// entry.
    /// </summary>
    internal static class SigmaDesktop
    {
        private const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        private const int Restore = 9; // SW_RESTORE

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr window, int command);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr window);

        internal static string FindExecutable()
        {
            // A 32-bit installer writes its entry to the 32-bit view, a per-user one to HKCU.
            foreach (var (hive, view) in new[] { (RegistryHive.LocalMachine, RegistryView.Registry64),
                (RegistryHive.LocalMachine, RegistryView.Registry32), (RegistryHive.CurrentUser, RegistryView.Default) })
                using (RegistryKey root = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey entries = root.OpenSubKey(Uninstall))
                {
                    // A view without the uninstall key is skipped rather than treated as an error.
                    if (entries == null) continue;
                    foreach (string name in entries.GetSubKeyNames())
                        using (RegistryKey entry = entries.OpenSubKey(name))
                        {
                            // The match is a case-insensitive prefix, so "Sigma Plus 1.2"
                            // qualifies. The first qualifying entry with a usable icon wins,
                            // searched in the order 64-bit machine, 32-bit machine, current user.
                            if (entry == null || !(entry.GetValue("DisplayName") as string ?? "").StartsWith("Sigma Plus", StringComparison.OrdinalIgnoreCase)) continue;
                            // DisplayIcon may be quoted and carry an icon index, for example
                            // "C:\Program Files\Sigma Plus\SigmaPlus.exe",0.
                            string icon = Regex.Replace(entry.GetValue("DisplayIcon") as string ?? "", @",\s*-?[0-9]+\s*\z", "").Trim().Trim('"');
                            // An entry whose icon is not an .exe or whose file no longer exists is
                            // passed over, and the search goes on to later entries and views.
                            if (icon.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(icon)) return icon;
                        }
                }
            return null;
        }

        private static Process[] Running(string path)
        {
            // Any process with the same base name counts, wherever its file lives; "SigmaPlus.exe"
            // is searched as "SigmaPlus".
            return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path));
        }

        internal static bool IsOpen()
        {
            string path = FindExecutable();
            if (path == null) return false;
            Process[] running = Running(path);
            // Only the count is needed, so the handles are released at once.
            foreach (Process process in running) process.Dispose();
            return running.Length > 0;
        }

        internal static void Launch(string path)
        {
            // The working directory is the executable's folder, so relative paths inside the
            // program resolve there. The returned Process is not kept.
            using (Process.Start(new ProcessStartInfo(path) { WorkingDirectory = Path.GetDirectoryName(path), UseShellExecute = true }))
            {
            }
        }

        internal static SigmaOpenResult OpenOrActivate()
        {
            string path = FindExecutable();
            if (path == null) return SigmaOpenResult.NotInstalled;
            Process[] running = Running(path);
            try
            {
                if (running.Length == 0)
                {
                    Launch(path);
                    return SigmaOpenResult.Started;
                }
                foreach (Process process in running)
                {
                    IntPtr window = process.MainWindowHandle;
                    // Processes with no main window (hidden, or still starting) are skipped.
                    if (window == IntPtr.Zero) continue;
                    // ShowWindow returns the earlier visibility, not success, so only the
                    // foreground switch decides.
                    ShowWindow(window, Restore);
                    if (SetForegroundWindow(window)) return SigmaOpenResult.Activated;
                }
                // Reached when processes exist but none could be brought to the foreground.
                return SigmaOpenResult.AlreadyRunning;
            }
            finally
            {
                // Runs on every path, including the launch branch and exceptions, so no process
                // handle is leaked.
                foreach (Process process in running) process.Dispose();
            }
        }
    }
}
