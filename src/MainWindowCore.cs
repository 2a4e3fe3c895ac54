/*
 * Runs the main window of a guest connection. On load it prepares client drivers. A typed code
 * then opens a GuestTunnel, devices are listed through WdmClientSession on the tunnel's port,
 * exactly one matching reader is accepted and attached, and a one-second timer shows the lease
 * countdown and ends the session when the tunnel drops. The fields busy, ending and closeRequested
 * serialise the work: each operation sets busy and finishes through FinishOperation, which carries
 * out any close that WindowClosing had to postpone. A tunnel passes from opening to guest to null,
 * and wdm marks the current attach so that late callbacks from an older one are ignored.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace UsbFriends
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Default mode handed to GuestTunnel by the Enter key and the open button; when it is true
        /// the direct recovery panel is never offered.
        /// </summary>
        readonly bool direct;
        /// <summary>
        /// Ticks once per second while a guest session is active, or while a busy deadline from the
        /// server is still counting down.
        /// </summary>
        readonly DispatcherTimer monitor = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>
        /// busy blocks re-entry into connect, repair, end and launch; ending is true only inside
        /// EndSessionAsync; closeRequested remembers a cancelled close so it can be repeated once
        /// the running work completes.
        /// </summary>
        bool busy, ending, closeRequested;
        /// <summary>
        /// opening holds the tunnel only while ConnectAsync runs and moves to guest once the reader
        /// is confirmed; whatever remains in opening is disposed by ConnectAsync's finally block.
        /// </summary>
        GuestTunnel opening, guest;
        /// <summary>
        /// Identifies the current attach by reference, so callbacks and completions from a replaced
        /// session can be told apart.
        /// </summary>
        WdmClientSession wdm;
        /// <summary>
        /// One-shot action set after a successful connect and consumed by the first card state
        /// line.
        /// </summary>
        Action launchSigma;
        string sigmaLaunchMessage;
        /// <summary>
        /// Server-reported time when the desktop program becomes free; used only while there is no
        /// guest session.
        /// </summary>
        DateTime? busyUntilUtc;
        /// <summary>
        /// Non-null exactly while a download runs, which turns the download button into a cancel
        /// button.
        /// </summary>
        CancellationTokenSource downloadCancel;
        /// <summary>
        /// Path returned by the last successful download; a later click reveals it in Explorer
        /// instead of downloading again.
        /// </summary>
        string downloadedInstaller;

        internal MainWindow(bool direct)
        {
            this.direct = direct;
            InitializeComponent();
            // Clamps the window to the work area so it fits on small screens.
            Height = Math.Min(Height, SystemParameters.WorkArea.Height);
            Width = Math.Min(Width, SystemParameters.WorkArea.Width);
            Loaded += WindowLoaded;
            Closing += WindowClosing;
            monitor.Tick += GuestTick;
        }

        async void WindowLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribes so the preparation runs once, and holds busy so no connect can start
            // before the drivers are ready.
            Loaded -= WindowLoaded;
            busy = true;
            UpdateControls();
            try
            {
                await PrepareDrivers();
                SetStatus(SigmaDesktop.FindExecutable() == null ? "Нажмите «Скачать Sigma», установите программу и введите код." : "Введите код", false);
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message, true);
            }
            finally
            {
                FinishOperation();
            }
        }

        /// <summary>
        /// Runs EnsureReady on the thread pool; its progress callback goes through
        /// Dispatcher.Invoke because SetStatus touches controls, and the worker waits until each
        /// message is shown.
        /// </summary>
        Task PrepareDrivers()
        {
            return Task.Run(() => ClientDrivers.EnsureReady(s =>
                Dispatcher.Invoke(() => SetStatus(s, false))));
        }

        /// <summary>
        /// Common exit of every busy operation. A pending close is queued instead of moving focus;
        /// otherwise focus returns to the code editor when no session is active.
        /// </summary>
        void FinishOperation()
        {
            busy = false;
            UpdateControls();
            if (closeRequested)
            {
                QueueClose();
                return;
            }
            if (guest == null)
                FocusCodeEditor();
        }

        void QueueClose()
        {
            // BeginInvoke defers Close until the current handler has unwound; by then busy is
            // false, so WindowClosing no longer cancels for that reason.
            Dispatcher.BeginInvoke(new Action(Close));
        }

        void UpdateControls()
        {
            // Returns early while GuestOpenButton is not yet assigned, since handlers can run
            // before all named elements exist.
            if (GuestOpenButton == null)
                return;
            bool idle = guest == null;
            GuestLabel.Visibility = GuestOpenButton.Visibility = idle ? Visibility.Visible : Visibility.Collapsed;
            GuestEndButton.Visibility = idle ? Visibility.Collapsed : Visibility.Visible;
            UpdateCodeEditor(idle, !busy);
            // Reads only the length of the secure copy, without building a plain string, and
            // disposes it afterwards.
            SecureString code = GuestCode.SecurePassword;
            // Opening requires no session, no running operation and at least 43 characters;
            // GuestTunnel.ValidCode does the full check when connecting.
            try { GuestOpenButton.IsEnabled = idle && !busy && code.Length >= 43; }
            finally { code.Dispose(); }
            if (DirectRecoveryButton != null)
                DirectRecoveryButton.IsEnabled = GuestOpenButton.IsEnabled;
            GuestEndButton.IsEnabled = !busy;
            UpdateSigmaActions();
        }

        async void RepairDriverClicked(object sender, RoutedEventArgs e)
        {
            if (busy || guest != null)
                return;
            busy = true;
            UpdateControls();
            try { await RepairDriverAsync(); }
            finally { FinishOperation(); }
        }

        /// <summary>
        /// Editing the code hides a recovery offer made for the previous attempt and drops a busy
        /// deadline that belonged to it; the timer is left running during a session because it
        /// drives the lease display.
        /// </summary>
        void GuestCodeChanged(object sender, RoutedEventArgs e)
        {
            SyncShownCode();
            if (DirectRecoveryPanel != null)
                DirectRecoveryPanel.Visibility = Visibility.Collapsed;
            if (busyUntilUtc != null && guest == null)
            {
                busyUntilUtc = null;
                monitor.Stop();
                DisplayLeaseTime();
            }
            UpdateControls();
        }

        async void GuestKeyDown(object sender, KeyEventArgs e)
        {
            // Acts only when the button would be enabled, so Enter obeys the same rules as a
            // click.
            if (e.Key == Key.Enter && GuestOpenButton.IsEnabled)
            {
                e.Handled = true;
                await ConnectAsync(direct);
            }
        }

        async void GuestOpenClicked(object sender, RoutedEventArgs e)
        {
            await ConnectAsync(direct);
        }

        async void DirectRecoveryClicked(object sender, RoutedEventArgs e)
        {
            // Always connects in direct mode, whatever the window's default, and only while the
            // panel is showing.
            if (DirectRecoveryPanel.Visibility == Visibility.Visible)
                await ConnectAsync(true);
        }

        /// <summary>
        /// Steps in order: validate the code, prepare drivers, require the program installed but
        /// not running, check WDM availability, open the tunnel, list devices on its port, confirm
        /// one reader, then promote the tunnel to guest. closeRequested is checked after each
        /// await, so a close made during a wait stops the remaining steps.
        /// </summary>
        async Task ConnectAsync(bool useDirect)
        {
            if (busy || guest != null)
                return;
            // Trimming lets a pasted code with surrounding whitespace still pass validation.
            string code = GuestCode.Password.Trim();
            if (!GuestTunnel.ValidCode(code))
            {
                SetStatus("Введите код целиком.", true);
                return;
            }

            busy = true;
            busyUntilUtc = null;
            monitor.Stop();
            DisplayLeaseTime();
            DirectRecoveryPanel.Visibility = Visibility.Collapsed;
            UpdateControls();
            DeviceRow reader = null;
            List<DeviceRow> devices = null;
            try
            {
                await PrepareDrivers();
                if (closeRequested)
                    return;
                string sigma = SigmaDesktop.FindExecutable();
                if (sigma == null)
                    throw new InvalidOperationException("Нажмите «Скачать Sigma» и установите Sigma Plus. Затем повторите подключение.");
                // Refused because the program is launched later, when the card first answers.
                if (SigmaDesktop.IsOpen())
                    throw new InvalidOperationException("Закройте Sigma Plus и нажмите «Подключиться». Программа откроется, когда ответит карта.");
                await Task.Run(WdmClientSession.CheckAvailability);
                if (closeRequested)
                    return;
                SetStatus("Открываем сеанс…", false);

                // Kept in a field so WindowClosing can reach the tunnel while it is opening.
                opening = new GuestTunnel(useDirect);
                await opening.OpenWithTimerAsync(code);
                if (closeRequested)
                    return;

                // The port is copied to a local so the worker lambda never reads the opening
                // field.
                int port = opening.Port;
                devices = await Task.Run(() => WdmClientSession.List(port));
                if (closeRequested)
                    return;

                reader = SelectSigmaReader(devices, port);
                // The tunnel can drop while devices are listed; checked once more before it is
                // promoted.
                if (!opening.IsOpen)
                    throw new IOException("Связь с владельцем завершилась. Повторите подключение.");

                guest = opening;
                opening = null;
                // Launch is deferred to the first STATE CARD line in WdmStateChanged.
                launchSigma = () => SigmaDesktop.Launch(sigma);
                sigmaLaunchMessage = null;
                busyUntilUtc = null;
                GuestCode.Clear();
                monitor.Start();
                DisplayLeaseTime();
            }
            catch (GuestTunnel.PreActivationTransportException ex)
            {
                // Recovery in direct mode is offered only for a transport failure before
                // activation, only when the window is not already direct, and not during closing.
                if (!direct && !closeRequested)
                    DirectRecoveryPanel.Visibility = Visibility.Visible;
                SetStatus(ex.Message, true);
            }
            catch (GuestTunnel.BusyException ex)
            {
                // A non-positive RemainingSeconds means the release time is unknown; otherwise,
                // for example 90, the deadline becomes now plus 90 seconds and the timer counts it
                // down.
                busyUntilUtc = ex.RemainingSeconds <= 0 ? null : DateTime.UtcNow.AddSeconds(ex.RemainingSeconds);
                if (busyUntilUtc != null)
                    monitor.Start();
                DisplayLeaseTime();
                SetStatus(ex.RemainingSeconds > 0 ? ex.Message : "Sigma занята. Время освобождения пока неизвестно.", false);
            }
            catch (Exception ex)
            {
                // Any copy of the code inside the message is shown as bullets.
                SetStatus(ex.Message.Replace(code, "•••"), true);
            }
            finally
            {
                if (opening != null)
                {
                    opening.Dispose();
                    opening = null;
                }
                // FinishOperation runs before the attach, so busy is already false while the
                // long-running attach lasts and the end button stays usable.
                FinishOperation();
            }

            if (guest != null && reader != null && !closeRequested)
                await AttachAsync(reader);
        }

        async Task RepairDriverAsync()
        {
            try
            {
                await Task.Run(() => ClientDrivers.Repair(message => Dispatcher.Invoke(() => SetStatus(message, false))));
                SetStatus("Драйвер подготовлен. При следующем подключении Windows переустановит его для считывателя Sigma.", false);
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message, true);
            }
        }

        internal static DeviceRow SelectSigmaReader(IList<DeviceRow> rows, int port)
        {
            if (rows.Count != 1)
                throw new IOException("Сервер не предоставил один считыватель Sigma.");
            DeviceRow row = rows[0];
            if (!row.CanAttach || row.UsbId != "058F:9540" || !WdmClientSession.ValidBus(row.BusId) ||
                row.Host != "127.0.0.1" || row.TcpPort != port)
                throw new IOException("Считыватель Sigma в этом сеансе не подтверждён.");
            return row;
        }

        /// <summary>
        /// RunAsync lasts for the whole attach. When it returns or throws, the session ends with
        /// the failure message, or with null for a normal return, unless wdm now refers to another
        /// session or EndSessionAsync is already running, in which case that code owns the
        /// teardown.
        /// </summary>
        async Task AttachAsync(DeviceRow reader)
        {
            WdmClientSession session = new WdmClientSession();
            wdm = session;
            SetStatus("Подтвердите запуск компонента WDM в окне Windows.", false);
            string failure = null;
            // BeginInvoke posts each line without blocking the reporting thread; the captured
            // session lets WdmStateChanged drop lines from a replaced attach.
            Action<string> changed = state => Dispatcher.BeginInvoke(new Action(() =>
                WdmStateChanged(session, state)));
            try
            {
                await session.RunAsync(guest.Port, reader.BusId, changed);
            }
            catch (Exception ex)
            {
                failure = ex.Message;
            }
            if (!ReferenceEquals(wdm, session) || ending)
                return;
            wdm = null;
            await EndSessionAsync(failure);
        }

        void WdmStateChanged(WdmClientSession session, string line)
        {
            // Drops lines from an attach that is no longer current, or that arrive after the
            // session ended.
            if (!ReferenceEquals(wdm, session) || guest == null)
                return;
            string text;
            bool error = false;
            if (line.StartsWith("STATE CARD ", StringComparison.Ordinal))
            {
                // launchSigma is cleared before it runs, so repeated card lines never launch
                // twice; no launch once ending has begun or the tunnel has closed. The resulting
                // message is kept and added to later card lines.
                if (launchSigma != null && !ending && guest.IsOpen)
                {
                    Action launch = launchSigma;
                    launchSigma = null;
                    try
                    {
                        launch();
                        sigmaLaunchMessage = "Sigma Plus открыта.";
                    }
                    catch (Exception)
                    {
                        sigmaLaunchMessage = "Автозапуск не удался. Откройте Sigma Plus на этом ПК.";
                    }
                }
                // Substring(11) skips the "STATE CARD " prefix, so "STATE CARD 19" yields "19";
                // likewise 11 for "STATE PORT ", 16 for "STATE PNP_ERROR " and 6 for "ERROR ".
                text = "Карта ответила (ATR, " + line.Substring(11) + " байт).";
                if (sigmaLaunchMessage != null)
                    text += " " + sigmaLaunchMessage;
            }
            else if (line.StartsWith("STATE PORT ", StringComparison.Ordinal))
                text = "Открыт порт WDM " + line.Substring(11) + ". Ожидаем запуска считывателя.";
            else if (line.StartsWith("STATE PNP_ERROR ", StringComparison.Ordinal))
            {
                text = "Windows сообщила об ошибке считывателя (код " + line.Substring(16) + ").";
                error = true;
            }
            else if (line.StartsWith("ERROR ", StringComparison.Ordinal))
            {
                text = WdmClientSession.ErrorText(line.Substring(6));
                error = true;
            }
            else switch (line)
            {
                case "STATE STARTING":
                    text = "Подключаем выбранный считыватель через WDM…"; break;
                case "STATE READER_BINDING":
                    text = "Windows применяет драйвер Alcor к подключённому считывателю…"; break;
                case "STATE READER_RECONNECTING":
                    text = "Драйвер переустановлен. Подключаем считыватель снова в текущем сеансе…"; break;
                case "STATE PNP":
                    text = "Windows запустила считыватель. Ожидаем службу смарт-карт."; break;
                case "STATE PCSC":
                    text = "Windows видит считыватель. Ожидаем ответа карты."; break;
                case "STATE EMPTY":
                    text = "Считыватель доступен. Windows сообщает, что карта отсутствует."; break;
                case "STATE DISCONNECTING":
                    text = "Отключаем порт WDM…"; break;
                case "STATE RELEASED":
                    text = "Порт WDM освобождён."; break;
                default:
                    // Any unrecognised line is shown as an error, using the session's
                    // ReleaseFailure text.
                    text = session.ReleaseFailure;
                    error = true;
                    break;
            }
            SetStatus(text, error);
        }

        void DisplayLeaseTime()
        {
            // Uses the lease end during a session, otherwise the busy deadline; hidden when
            // neither exists.
            DateTime? deadline = guest == null ? busyUntilUtc : guest.LeaseEndsUtc;
            LeaseTime.Visibility = deadline == null ? Visibility.Collapsed : Visibility.Visible;
            if (deadline == null)
                return;
            // Remaining time is rounded up and clamped to 0..3600 seconds: 90.2 s left becomes 91,
            // shown as 00:01:31, and an elapsed deadline shows 0.
            double seconds = Math.Min(3600, Math.Max(0, Math.Ceiling((deadline.Value - DateTime.UtcNow).TotalSeconds)));
            string text = TimeSpan.FromSeconds(seconds).ToString("hh\\:mm\\:ss");
            if (seconds > 0)
                LeaseTime.Text = guest == null ? "Sigma занята. Осталось примерно " + text : "До конца аренды " + text;
            else if (guest == null)
            {
                LeaseTime.Text = "Расчётное время вышло. Нажмите «Подключиться», чтобы проверить доступность Sigma.";
                // The busy estimate has run out, so counting stops until the user tries again.
                monitor.Stop();
            }
            else
                LeaseTime.Text = "Оплаченное время истекло.";
        }

        async void GuestTick(object sender, EventArgs e)
        {
            DisplayLeaseTime();
            // Skipped while busy so it cannot overlap a connect or a running EndSessionAsync.
            if (!busy && guest != null && !guest.IsOpen)
                await EndSessionAsync("Связь с владельцем завершилась. В течение оплаченного часа можно снова ввести тот же код.");
        }

        bool ConfirmEnd()
        {
            // The dialog defaults to No, so pressing Enter does not disconnect.
            return MessageBox.Show(this, "Отключить «Alcor AU9540» от этого ПК? Текущая операция с устройством прервётся.",
                "Отключить устройство", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
        }

        async void GuestEndClicked(object sender, RoutedEventArgs e)
        {
            if (busy || guest == null || !ConfirmEnd())
                return;
            await EndSessionAsync(null);
        }

        /// <summary>
        /// Stops WDM first, then disposes the tunnel and clears all session state. ending makes
        /// AttachAsync return without a second end, and the deadline is read before guest is
        /// cleared so an expired lease can be reported.
        /// </summary>
        async Task EndSessionAsync(string reason)
        {
            if (busy || guest == null)
                return;
            busy = ending = true;
            monitor.Stop();
            UpdateControls();
            SetStatus("Завершаем сеанс…", false);
            DateTime? deadline = guest.LeaseEndsUtc;
            string releaseMessage = null;

            try
            {
                if (wdm != null)
                {
                    bool released = await wdm.StopAsync();
                    if (!released)
                        releaseMessage = wdm.ReleaseFailure;
                }
            }
            catch (Exception ex)
            {
                releaseMessage = ex.Message;
            }
            finally
            {
                guest.Dispose();
                guest = null;
                wdm = null;
                launchSigma = null;
                sigmaLaunchMessage = null;
                busyUntilUtc = null;
                DisplayLeaseTime();
                ending = false;
                if (releaseMessage != null)
                    closeRequested = false;
                FinishOperation();
            }
            // An expired lease takes priority over the given reason; with neither, the plain
            // completion text is used. The status is red when there is a reason or a release
            // failure.
            string completion = deadline != null && deadline.Value <= DateTime.UtcNow ?
                "Час аренды закончился. Срок действия кода истёк." : reason ?? "Сеанс по коду завершён.";
            SetStatus(completion + (releaseMessage == null ? "" : Environment.NewLine + releaseMessage), reason != null || releaseMessage != null);
        }

        /// <summary>
        /// While busy the close is cancelled, recorded, the opening tunnel disposed and any
        /// download cancelled, and FinishOperation closes later. With no session and no download
        /// the window closes at once; otherwise, after confirmation, the session is ended or the
        /// download cancelled, and their completion repeats the close.
        /// </summary>
        async void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (busy)
            {
                e.Cancel = true;
                closeRequested = true;
                if (opening != null)
                    opening.Dispose();
                if (downloadCancel != null)
                    downloadCancel.Cancel();
                SetStatus("Завершаем текущую операцию…", false);
                return;
            }
            if (guest == null && downloadCancel == null)
                return;

            e.Cancel = true;
            if (guest != null && !ConfirmEnd())
                return;
            closeRequested = true;
            if (downloadCancel != null)
                downloadCancel.Cancel();
            if (guest != null)
                await EndSessionAsync(null);
        }

        void SetStatus(string message, bool error)
        {
            StatusText.Text = message;
            // The colour separates errors from normal status.
            StatusText.Foreground = new SolidColorBrush(error ? Color.FromRgb(123, 51, 22) : Color.FromRgb(49, 79, 70));
            // Scrolls back so the start of a long message is visible.
            StatusText.ScrollToHome();
        }

        void OpenGuide(object sender, RoutedEventArgs e)
        {
            try
            {
                // The guide is read from the application folder and opened by the shell; if that
                // fails, the user is told where to find it.
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ПРОЧТИ МЕНЯ.txt");
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception)
            {
                SetStatus("Откройте «ПРОЧТИ МЕНЯ.txt» в папке приложения.", true);
            }
        }

        /// <summary>
        /// The button has three roles: cancel a running download, reveal an installer already
        /// saved, or start a new download.
        /// </summary>
        async void DownloadSigmaClicked(object sender, RoutedEventArgs e)
        {
            if (downloadCancel != null)
            {
                downloadCancel.Cancel();
                return;
            }
            if (downloadedInstaller != null && File.Exists(downloadedInstaller))
            {
                try
                {
                    // /select makes Explorer highlight the file; the Process object is disposed as
                    // soon as it starts.
                    using (Process.Start(new ProcessStartInfo(
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"),
                        "/select,\"" + downloadedInstaller + "\"") { UseShellExecute = false }))
                    {
                    }
                }
                catch (Exception)
                {
                    SigmaDownloadStatus.Text = "Установщик сохранён в " + downloadedInstaller;
                }
                return;
            }

            // Cleared so a stale path, for example to a deleted file, cannot survive a failed new
            // download.
            downloadedInstaller = null;
            var cancel = new CancellationTokenSource();
            downloadCancel = cancel;
            SigmaDownloadButton.Content = "Отменить загрузку";
            SigmaDownloadStatus.Text = "Проверяем доступную версию…";
            Action<string> progress = message => Dispatcher.BeginInvoke(new Action(() =>
            {
                // Progress from a download that is no longer current is dropped.
                if (ReferenceEquals(downloadCancel, cancel))
                    SigmaDownloadStatus.Text = message;
            }));
            try
            {
                downloadedInstaller = await SigmaDownload.DownloadAsync(progress, cancel.Token);
                SigmaDownloadStatus.Text = "Установщик сохранён. Откройте его в папке и установите Sigma Plus.";
            }
            catch (OperationCanceledException)
            {
                SigmaDownloadStatus.Text = "Загрузка отменена.";
            }
            catch (Exception ex)
            {
                SigmaDownloadStatus.Text = "Загрузка не удалась. " + ex.Message;
            }
            finally
            {
                downloadCancel = null;
                cancel.Dispose();
                SigmaDownloadButton.Content = downloadedInstaller == null ? "Скачать Sigma" : "Показать установщик в папке";
                // A close postponed only because of the download is carried out here, provided no
                // operation or session remains.
                if (closeRequested && !busy && guest == null)
                    QueueClose();
            }
        }

        /// <summary>
        /// Returns until both controls exist. A session forces the code hidden; otherwise one of
        /// the two editors is visible, and the label's target follows it so its access key focuses
        /// the visible one.
        /// </summary>
        void UpdateCodeEditor(bool idle, bool enabled)
        {
            if (ShowGuestCode == null || GuestPlainCode == null)
                return;
            if (!idle)
                ShowGuestCode.IsChecked = false;
            bool reveal = idle && ShowGuestCode.IsChecked == true;
            ShowGuestCode.Visibility = idle ? Visibility.Visible : Visibility.Collapsed;
            GuestCode.Visibility = idle && !reveal ? Visibility.Visible : Visibility.Collapsed;
            GuestPlainCode.Visibility = reveal ? Visibility.Visible : Visibility.Collapsed;
            GuestPlainCode.IsEnabled = GuestCode.IsEnabled = ShowGuestCode.IsEnabled = enabled;
            GuestLabel.Target = reveal ? GuestPlainCode : GuestCode;
        }

        void GuestVisibilityChanged(object sender, RoutedEventArgs e)
        {
            if (GuestPlainCode == null || GuestOpenButton == null)
                return;
            bool reveal = ShowGuestCode.IsChecked == true;
            if (reveal)
            {
                // Copies the password into the visible box with the caret at the end; hiding
                // clears the plain text so it does not stay in that box.
                GuestPlainCode.Text = GuestCode.Password;
                GuestPlainCode.CaretIndex = GuestPlainCode.Text.Length;
            }
            else
                GuestPlainCode.Clear();
            // Idle is read from the open button's visibility and enabled from the password box,
            // matching UpdateControls.
            UpdateCodeEditor(GuestOpenButton.Visibility == Visibility.Visible, GuestCode.IsEnabled);
        }

        void GuestPlainChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Sync runs only while revealed; the inequality checks stop the echo between this
            // handler and SyncShownCode, since setting one control fires the other's change event.
            if (ShowGuestCode != null && ShowGuestCode.IsChecked == true &&
                GuestCode.Password != GuestPlainCode.Text)
                GuestCode.Password = GuestPlainCode.Text;
        }

        void SyncShownCode()
        {
            if (ShowGuestCode != null && ShowGuestCode.IsChecked == true &&
                GuestPlainCode.Text != GuestCode.Password)
                GuestPlainCode.Text = GuestCode.Password;
        }

        void FocusCodeEditor()
        {
            if (ShowGuestCode.IsChecked == true)
                GuestPlainCode.Focus();
            else
                GuestCode.Focus();
        }

        void UpdateSigmaActions()
        {
            LaunchSigmaButton.IsEnabled = !busy;
            // The driver can be repaired only without a session, and the tooltip explains why when
            // it cannot.
            RepairDriverButton.IsEnabled = !busy && guest == null;
            RepairDriverButton.ToolTip = guest == null
                ? "Подготовить драйвер Alcor и переустановить его при следующем подключении считывателя."
                : "Завершите сеанс, чтобы переустановить драйвер считывателя.";
        }

        void LaunchSigmaClicked(object sender, RoutedEventArgs e)
        {
            if (busy)
                return;
            try
            {
                // Each of the four results sets its own status; any other value leaves the status
                // unchanged, and an exception is reported as an error.
                switch (SigmaDesktop.OpenOrActivate())
                {
                    case SigmaOpenResult.NotInstalled: SetStatus("Установите Sigma Plus с помощью кнопки «Скачать Sigma», затем нажмите «Запустить Sigma Plus».", true); break;
                    case SigmaOpenResult.Started: SetStatus("Sigma Plus запущена на этом ПК.", false); break;
                    case SigmaOpenResult.Activated: SetStatus("Окно Sigma Plus открыто.", false); break;
                    case SigmaOpenResult.AlreadyRunning: SetStatus("Sigma Plus уже запущена. Перейдите к её окну на панели задач.", false); break;
                }
            }
            catch (Exception ex)
            {
                SetStatus("Не удалось открыть Sigma Plus. " + ex.Message, true);
            }
        }
    }
}
