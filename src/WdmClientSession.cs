using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace UsbFriends
{
    /// <summary>
    /// The guest's side of the reader: lists what the owner exports over USB/IP through the
    /// tunnel's local port, and runs the WDM helper that attaches the reader to Windows.
    /// </summary>
    internal sealed class WdmClientSession
    {
        private static readonly string Helper = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WDM", "WdmSession.exe");
        private readonly object gate = new object();
        private readonly TaskCompletionSource<bool> exited = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private Process helper;
        private bool released, stopping;
        private string wdmPort;

        internal static void CheckAvailability()
        {
            if (!File.Exists(Helper)) throw new FileNotFoundException("Распакуйте архив целиком. Рядом с программой нужна папка WDM.");
            Process[] running = Process.GetProcessesByName("WdmSession");
            foreach (Process process in running) process.Dispose();
            if (running.Length > 0)
                throw new InvalidOperationException("Предыдущий сеанс WDM ещё завершается. Подождите минуту и повторите подключение или перезагрузите Windows.");
        }

        internal static List<DeviceRow> List(int port)
        {
            using (TcpClient client = new TcpClient(AddressFamily.InterNetwork))
            {
                // 20 s per read covers the tunnel's own 12 s for opening the data channel, so a
                // silent peer ends the connect with an error instead of hanging it.
                client.ReceiveTimeout = client.SendTimeout = 20000;
                client.Connect(IPAddress.Loopback, port);
                NetworkStream stream = client.GetStream();
                // OP_REQ_DEVLIST: version 0x0111, code 0x8005, status 0, all big-endian.
                stream.Write(new byte[] { 0x01, 0x11, 0x80, 0x05, 0, 0, 0, 0 }, 0, 8);
                byte[] header = Read(stream, 12);
                int count = BigEndian(header, 8, 4);
                // OP_REP_DEVLIST is code 0x0005 with status 0. The count is capped, so a broken
                // reply cannot keep the loop reading.
                if (BigEndian(header, 0, 2) != 0x0111 || BigEndian(header, 2, 2) != 0x0005 || BigEndian(header, 4, 4) != 0 || count < 0 || count > 64)
                    throw new IOException("Сервер прислал неверный список устройств. Повторите подключение.");
                List<DeviceRow> rows = new List<DeviceRow>();
                for (int i = 0; i < count; i++)
                {
                    // The 312-byte record: path[256], busid[32], then busnum, devnum and speed at
                    // 288, 292 and 296, idVendor at 300, idProduct at 302 and bNumInterfaces at 311.
                    // For example, speed 2 is full speed and 0x058F, 0x9540 reads as "058F:9540".
                    byte[] device = Read(stream, 312);
                    int speed = BigEndian(device, 296, 4);
                    rows.Add(new DeviceRow
                    {
                        Detail = Text(device, 0, 256),
                        BusId = Text(device, 256, 32),
                        UsbId = BigEndian(device, 300, 2).ToString("X4") + ":" + BigEndian(device, 302, 2).ToString("X4"),
                        Host = "127.0.0.1",
                        TcpPort = port,
                        // The WDM controller is a USB 2.0 controller: low, full or high speed only.
                        CanAttach = speed >= 1 && speed <= 3,
                    });
                    Read(stream, 4 * device[311]);
                }
                return rows;
            }
        }

        private static byte[] Read(NetworkStream stream, int length)
        {
            byte[] data = new byte[length];
            for (int done = 0, read; done < length; done += read)
                if ((read = stream.Read(data, done, length - done)) == 0)
                    throw new IOException("Сервер прервал список устройств. Повторите подключение.");
            return data;
        }

        private static int BigEndian(byte[] data, int offset, int length)
        {
            int value = 0;
            for (int i = 0; i < length; i++) value = value << 8 | data[offset + i];
            return value;
        }

        private static string Text(byte[] data, int offset, int length)
        {
            int end = Array.IndexOf(data, (byte)0, offset, length);
            return Encoding.ASCII.GetString(data, offset, (end < 0 ? offset + length : end) - offset);
        }

        internal static bool ValidBus(string busId)
        {
            return busId != null && Regex.IsMatch(busId, @"\A[0-9]{1,3}-[0-9]{1,3}(?:\.[0-9]{1,3}){0,5}\z");
        }

        internal async Task RunAsync(int port, string busId, Action<string> changed)
        {
            ProcessStartInfo start = new ProcessStartInfo(Helper, "attach 127.0.0.1 " + port + " " + busId)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
            };
            string error = null;
            try
            {
                Process process = Process.Start(start);
                lock (gate) helper = process;
                // Standard error is drained so a full pipe cannot stall the helper.
                Task<string> errors = process.StandardError.ReadToEndAsync();
                string line;
                while ((line = await process.StandardOutput.ReadLineAsync().ConfigureAwait(false)) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0) continue;
                    lock (gate)
                    {
                        if (line == "STATE RELEASED") released = true;
                        else if (line.StartsWith("STATE PORT ", StringComparison.Ordinal)) wdmPort = line.Substring(11);
                    }
                    if (error == null && line.StartsWith("ERROR ", StringComparison.Ordinal)) error = line.Substring(6);
                    changed(line);
                }
                await errors.ConfigureAwait(false);
                await Task.Run(() => process.WaitForExit()).ConfigureAwait(false);
                // 1223 is ERROR_CANCELLED: the user declined the helper's elevation prompt.
                if (process.ExitCode == 1223) throw new InvalidOperationException("Запуск компонента WDM отменён в окне Windows. Нажмите «Подключиться», чтобы повторить.");
                if (error != null) throw new InvalidOperationException(ErrorText(error));
                lock (gate) if (!released && !stopping) throw new InvalidOperationException(ReleaseFailure);
            }
            finally
            {
                lock (gate) if (helper != null) helper.Dispose();
                exited.TrySetResult(true);
            }
        }

        internal async Task<bool> StopAsync()
        {
            Process process;
            lock (gate) { stopping = true; process = helper; }
            if (process == null) return true;
            try
            {
                process.StandardInput.WriteLine("STOP");
                process.StandardInput.Close();
            }
            catch (Exception)
            {
                // The helper has already exited or RunAsync disposed it; its last lines decide.
            }
            // The helper gets 20 s to detach the port before the release counts as failed.
            await Task.WhenAny(exited.Task, Task.Delay(TimeSpan.FromSeconds(20))).ConfigureAwait(false);
            lock (gate) return released;
        }

        internal string ReleaseFailure
        {
            get
            {
                string number;
                lock (gate) number = wdmPort;
                return "Порт WDM" + (number == null ? "" : " " + number) +
                    " не освобождён. Отключите считыватель Alcor в диспетчере устройств или перезагрузите Windows.";
            }
        }

        internal static string ErrorText(string code)
        {
            switch (code)
            {
                case "CONNECT": return "Компонент WDM не смог подключиться к сеансу. Повторите подключение.";
                case "IMPORT": return "Владелец не передал считыватель: он занят другим подключением. Повторите подключение позже.";
                default: return "Компонент WDM сообщил об ошибке (код " + code + "). Повторите подключение или перезагрузите Windows.";
            }
        }
    }
}
