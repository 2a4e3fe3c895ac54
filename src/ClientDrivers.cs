/*
 * Prepares the client's USB drivers by running an embedded PowerShell script in a fresh temporary
 * folder. The script is first asked for a state marker; if setup is needed, or a repair is
 * requested, a hash-checked helper executable is copied beside the script and the script is run
 * again in a prepare or repair mode. A final probe must report ready. Progress messages go through
 * the caller's status callback, failures surface as exceptions, and the temporary files are
 * removed on every exit path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace UsbFriends
{
    internal static class ClientDrivers
    {
        private const string Ready = "SIGMA_DRIVERS_READY";
        private const string Prepare = "SIGMA_DRIVERS_PREPARE";
        private const string NeedSigma = "SIGMA_DRIVERS_NEED_SIGMA";
        /// <summary>
        /// An absolute path under the system directory is used, so no PATH lookup decides which
        /// PowerShell runs.
        /// </summary>
        private static readonly string PowerShell = Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe");

        /// <summary>
        /// Both entry points share one routine; Repair forces the repair mode even when the probe
        /// already reports ready.
        /// </summary>
        internal static void EnsureReady(Action<string> status) { PrepareDrivers(status, false); }
        internal static void Repair(Action<string> status) { PrepareDrivers(status, true); }

        private static void PrepareDrivers(Action<string> status, bool repair)
        {
            status("Проверяем контроллер USB и драйвер считывателя Alcor…");
            // A new GUID per call gives every run its own folder, so CreateNew on the script and
            // File.Copy on the helper cannot hit leftovers from another run.
            string dir = Path.Combine(Path.GetTempPath(), "UsbFriends-ClientSetup-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string script = Path.Combine(dir, "WdmSetup.ps1");
            string session = Path.Combine(dir, "WdmSession.exe");
            try
            {
                using (Stream source = typeof(ClientDrivers).Assembly.GetManifestResourceStream("UsbFriends.WdmSetup.ps1"))
                using (FileStream output = new FileStream(script, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    if (source == null) throw new InvalidOperationException("В сборке отсутствует установщик драйверов.");
                    source.CopyTo(output);
                }
                // File.OpenRead allows only readers, and this handle stays open through all script
                // runs, so the checked script cannot be rewritten until setup finishes.
                using (FileStream kept = File.OpenRead(script))
                {
                    using (Stream shipped = typeof(ClientDrivers).Assembly.GetManifestResourceStream("UsbFriends.WdmSetup.ps1"))
                    using (SHA256 hasher = SHA256.Create())
                        if (!string.Equals(Convert.ToBase64String(hasher.ComputeHash(shipped)), Convert.ToBase64String(hasher.ComputeHash(kept)), StringComparison.Ordinal))
                            throw new IOException("Установщик драйверов изменился. Повторно откройте программу.");
                    string state = RunSetup(script, "ClientProbe");
                    // Any output other than the three markers fails at the next checks rather than
                    // being treated as ready.
                    if (state == Ready && !repair) return;
                    if (state == NeedSigma) throw new InvalidOperationException("Нажмите «Скачать Sigma» и установите Sigma Plus. Затем нажмите «Подключиться», чтобы подготовить драйверы.");
                    if (state != Prepare && state != Ready) throw new IOException("Не удалось определить состояние драйверов.");
                    status(repair ? "Готовим переустановку драйвера Alcor. Подтвердите запрос администратора Windows." : "Устанавливаем недостающие драйверы. Подтвердите запрос администратора Windows.");
                    string adapterPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WDM", "WdmSession.exe");
                    if (!File.Exists(adapterPath)) throw new FileNotFoundException("Распакуйте архив целиком. Рядом с программой нужна папка WDM.");
                    // The hash is taken from the copy, and that copy stays open while the prepare
                    // step runs, so the checked file is the one left in the working folder.
                    File.Copy(adapterPath, session);
                    using (FileStream copied = File.OpenRead(session))
                    using (SHA256 hasher = SHA256.Create())
                    {
                        // BitConverter yields uppercase hex pairs separated by dashes; stripping
                        // them gives the 64-character form compared here, case-sensitively.
                        if (BitConverter.ToString(hasher.ComputeHash(copied)).Replace("-", "") != "D6B800A366A53680402D6AA1910F32AFF0FD5FDACAE95FCDED6ED3474AFD97A1")
                            throw new IOException("Повреждён компонент WDM. Распакуйте архив этой версии ещё раз.");
                        string archive = Path.Combine(Path.GetDirectoryName(adapterPath), "classic-wdm.zip");
                        // The vendor archive is passed only if it exists next to the helper. The
                        // script's output is ignored here; only its exit code and the following
                        // probe matter.
                        RunSetup(script, repair ? "ClientRepair" : "ClientPrepare", File.Exists(archive) ? archive : null);
                    }
                    if (RunSetup(script, "ClientProbe") != Ready) throw new IOException("Windows ещё не подтвердила драйверы. Если система запросила перезагрузку, выполните её и откройте программу снова.");
                }
            }
            finally
            {
                // File.Delete does not throw for a missing file, so cleanup works even if the
                // helper was never copied. The non-recursive Directory.Delete throws if the script
                // left any other files in the folder.
                File.Delete(session);
                File.Delete(script);
                Directory.Delete(dir, false);
            }
        }

        private static string RunSetup(string script, string mode, string archive = null)
        {
            string args = "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy RemoteSigned -File \"" + script + "\" -Mode " + mode;
            if (archive != null) args += " -VendorArchive \"" + archive + "\"";
            ProcessStartInfo start = new ProcessStartInfo(PowerShell, args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(script),
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
            };
            using (Process process = Process.Start(start))
            {
                // Both pipes are drained concurrently before waiting, so a full stderr buffer
                // cannot stall the child while stdout is being read.
                var stdout = process.StandardOutput.ReadToEndAsync();
                var stderr = process.StandardError.ReadToEndAsync();
                process.WaitForExit();
                string output = stdout.Result.Trim();
                // Cancellation is checked before the generic exit-code test so it gets its own
                // message.
                if (process.ExitCode == 1223 || output == "SIGMA_DRIVERS_CANCELLED") throw new InvalidOperationException("Установка отменена в окне Windows. Нажмите «Подключиться», чтобы повторить.");
                if (process.ExitCode != 0)
                {
                    string error = stderr.Result.Trim();
                    // Only the first stderr line is kept: "Bad input\r\n at x" cuts at index 10 to
                    // "Bad input\r", and Trim leaves "Bad input".
                    int line = error.IndexOf('\n');
                    if (line > 0) error = error.Substring(0, line).Trim();
                    throw new InvalidOperationException("Не удалось подготовить драйверы. " + error);
                }
                return output;
            }
        }
    }
}
