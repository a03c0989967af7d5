/*
 * Runs a WPF launcher window that signs the user in through the system browser, keeps the session
 * encrypted for the current Windows user, downloads and checks the game archive, and starts the
 * game with a short-lived config file. On load the window fetches the server manifest, falling
 * back to the embedded version, hash and archive name, then refreshes any saved session;
 * UpdateState then sets every label and button from the connected flag and the files on disk.
 * Browser login waits on a loopback port on a pool thread and hands the returned code back to the
 * dispatcher for exchange. Form posts and the manifest fetch run synchronously on the UI thread,
 * while the archive download and the file hashing run in the background under the downloading
 * flag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Cache;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using Path = System.IO.Path;

/// <summary>
/// Entry point: sets process-wide network options, then runs the single launcher window inside a
/// WPF Application.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Used whenever launcher_server.cfg is absent or contains no usable line.
    /// </summary>
    private const string DefaultServerUrl = "https://game-portal.example";

    /// <summary>
    /// WPF windows must be created on a single-threaded apartment thread.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        // Any exception that escapes startup or the dispatcher loop, for example a missing or
        // malformed XAML file, is written next to the executable and shown in a message box
        // instead of ending the process silently.
        try
        {
            ConfigureNetworkSecurity();
            // The application ends as soon as the launcher window closes.
            Application application = new Application();
            application.ShutdownMode = ShutdownMode.OnMainWindowClose;
            application.Run(new LauncherWindow());
        }
        catch (Exception exception)
        {
            string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher_error.log");
            // WriteAllText overwrites the file, so only the most recent failure is kept.
            File.WriteAllText(logPath, exception.ToString(), Encoding.UTF8);
            MessageBox.Show(exception.Message, "Контра Сити", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// ORs TLS 1.1 and 1.2 into the existing flags, so protocols already enabled stay enabled.
    /// Expect100Continue is turned off so POST bodies go out with the first request instead of
    /// waiting for an interim reply. Runtimes that reject these values are ignored.
    /// </summary>
    private static void ConfigureNetworkSecurity()
    {
        try
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            ServicePointManager.Expect100Continue = false;
        }
        catch { }
    }

    /// <summary>
    /// The only window. Its visual tree comes from a XAML file loaded at run time, and all
    /// behaviour is attached in code through named elements.
    /// </summary>
    private sealed class LauncherWindow : Window
    {
        /// <summary>
        /// Fallback version, used until RefreshGameManifest supplies one and restored whenever it
        /// fails.
        /// </summary>
        private const string CurrentGameVersion = "1.0.25";
        /// <summary>
        /// Fallback archive hash in lowercase hex, which is the form Sha256File produces and
        /// VerifyArchiveSha256 compares against.
        /// </summary>
        private const string ExpectedGameSha256 = "d7b6946465eeeca9574e04cb7d035c553863925b8066c794d0ae00f54ca6482e";
        /// <summary>
        /// A second host accepted by IsAllowedGameEntry for game entry URLs, but only on port 443.
        /// </summary>
        private const string DirectGameHost = "game-direct.example";
        /// <summary>
        /// Attribute identifiers and value passed to DwmSetWindowAttribute in
        /// EnableNativeWindowStyle.
        /// </summary>
        private const int DwmWindowCornerPreference = 33;
        private const int DwmWindowBorderColor = 34;
        private const int DwmWindowCornerRound = 2;
        /// <summary>
        /// With PreserveSig the call returns its result code instead of throwing;
        /// EnableNativeWindowStyle does not read that code.
        /// </summary>
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int valueSize);
        private readonly Grid root;
        private readonly Grid loginView;
        private readonly Grid clientView;
        private readonly TextBlock accountName;
        private readonly TextBlock loginState;
        private readonly TextBlock filesState;
        private readonly TextBlock launcherStatus;
        private readonly TextBlock clientHeading;
        private readonly TextBlock clientDescription;
        private readonly TextBlock clientVersionText;
        private readonly TextBlock progressText;
        private readonly Button mainActionButton;
        private readonly Button repairButton;
        private readonly Border progressTrack;
        private readonly Border progressFill;
        /// <summary>
        /// The three target fields are replaced by RefreshGameManifest when the manifest passes its
        /// format checks, and reset to the constants when it fails.
        /// </summary>
        private string targetGameVersion = CurrentGameVersion;
        private string targetGameSha256 = ExpectedGameSha256;
        private string targetGameArchive = "ContraCity_Game-" + CurrentGameVersion + ".zip";
        /// <summary>
        /// Raw manifest text. Empty means no manifest was fetched, which makes VerifyInstalledFiles
        /// refuse to run.
        /// </summary>
        private string targetManifestJson = "";
        /// <summary>
        /// Empty means there is no session; Play and Logout test its length before using it.
        /// </summary>
        private string refreshToken = "";
        private string accountLogin = "";
        /// <summary>
        /// Chooses between the login view and the client view in UpdateState and gates the main
        /// button.
        /// </summary>
        private bool connected;
        /// <summary>
        /// Set while either a download or a file check runs, so neither can start while the other
        /// is in progress.
        /// </summary>
        private bool downloading;
        /// <summary>
        /// Keeps a second click from opening a second listener and browser tab while one login is
        /// still waiting.
        /// </summary>
        private bool browserLoginPending;
        /// <summary>
        /// The listener of the latest login attempt; stopped when the window closes.
        /// </summary>
        private TcpListener callbackListener;

        /// <summary>
        /// Loads ui\LauncherWindow.xaml from the executable folder; its root must be a Grid and
        /// every named element used below must exist, because Find throws otherwise and Main
        /// reports the error.
        /// </summary>
        public LauncherWindow()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ui", "LauncherWindow.xaml");
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Не найден интерфейс лаунчера.", path);
            }
            ParserContext context = new ParserContext();
            // A base URI lets relative resource references inside the XAML resolve against the
            // file's own folder.
            context.BaseUri = new Uri(path);
            using (FileStream stream = File.OpenRead(path))
            {
                // The cast throws if the XAML root is not a Grid.
                root = (Grid)XamlReader.Load(stream, context);
            }
            Content = root;
            Title = "Контра Сити";
            // Equal minimum, maximum and size values fix the window at 900 by 640.
            Width = 900;
            Height = 640;
            MinWidth = 900;
            MinHeight = 640;
            MaxWidth = 900;
            MaxHeight = 640;
            // Without system chrome, the TitleBar drag handler and the minimize and close buttons
            // take over those roles.
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Brushes.Black;
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;

            loginView = Find<Grid>("LoginView");
            clientView = Find<Grid>("ClientView");
            accountName = Find<TextBlock>("AccountName");
            loginState = Find<TextBlock>("LoginState");
            filesState = Find<TextBlock>("FilesState");
            launcherStatus = Find<TextBlock>("LauncherStatus");
            clientHeading = Find<TextBlock>("ClientHeading");
            clientDescription = Find<TextBlock>("ClientDescription");
            clientVersionText = Find<TextBlock>("ClientVersionText");
            progressText = Find<TextBlock>("ProgressText");
            mainActionButton = Find<Button>("MainActionButton");
            repairButton = Find<Button>("RepairButton");
            progressTrack = Find<Border>("ProgressTrack");
            progressFill = Find<Border>("ProgressFill");

            // ToString(3) gives major.minor.build, for example 2.4.1, dropping the revision.
            string launcherVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            clientVersionText.Text = targetGameVersion;
            Find<TextBlock>("BuildVersionText").Text = "CONTRA CITY LAUNCHER · BUILD " + launcherVersion;
            Find<Button>("MinimizeButton").Click += delegate { WindowState = WindowState.Minimized; };
            Find<Button>("CloseButton").Click += delegate { Close(); };
            // When already signed in, this button does nothing.
            Find<Button>("AccountButton").Click += delegate
            {
                if (!connected) { BeginBrowserLogin(); }
            };
            Find<Button>("LoginButton").Click += delegate { BeginBrowserLogin(); };
            Find<Button>("LogoutButton").Click += delegate { Logout(); };
            mainActionButton.Click += delegate { MainAction(); };
            // Ignored while a download or check is running, even if the button is still enabled.
            repairButton.Click += delegate { if (!downloading) { VerifyInstalledFiles(); } };
            Find<Border>("TitleBar").MouseLeftButtonDown += delegate
            {
                // DragMove throws unless the left button is down, so the state is checked first.
                if (Mouse.LeftButton == MouseButtonState.Pressed) { DragMove(); }
            };
            // SourceInitialized is the first point at which the window handle exists for the DWM
            // calls.
            SourceInitialized += delegate { EnableNativeWindowStyle(); };
            Closed += delegate
            {
                // Releases the loopback port if a browser login is still waiting when the window
                // closes.
                if (callbackListener != null) { try { callbackListener.Stop(); } catch {} }
            };

            // The manifest is fetched first so targetGameVersion is final before the session
            // refresh and before UpdateState compares it with the installed version file.
            Loaded += delegate
            {
                RefreshGameManifest();
                LoadExistingSession();
                UpdateState();
                BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
            };
        }

        /// <summary>
        /// Looks up a named element in the loaded XAML and throws with the name if it is missing or
        /// of another type, so a broken layout file fails early.
        /// </summary>
        private T Find<T>(string name) where T : class
        {
            T found = root.FindName(name) as T;
            if (found == null) { throw new InvalidOperationException("Не найден элемент интерфейса: " + name); }
            return found;
        }

        /// <summary>
        /// Asks the desktop window manager for rounded corners and a border colour. Systems without
        /// the library or entry point are skipped; other failures are ignored because results are
        /// not checked.
        /// </summary>
        private void EnableNativeWindowStyle()
        {
            try
            {
                IntPtr handle = new WindowInteropHelper(this).Handle;
                int preference = DwmWindowCornerRound;
                DwmSetWindowAttribute(handle, DwmWindowCornerPreference, ref preference, sizeof(int));
                int border = 0x00576262;
                DwmSetWindowAttribute(handle, DwmWindowBorderColor, ref border, sizeof(int));
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }
        /// <summary>
        /// Switches views without touching the connected flag, so the next UpdateState call
        /// restores the view that matches the session.
        /// </summary>
        private void ShowLogin()
        {
            loginView.Visibility = Visibility.Visible;
            clientView.Visibility = Visibility.Collapsed;
            loginView.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
        }

        /// <summary>
        /// Opens a loopback listener on a port the system picks, sends the browser to the server's
        /// auth page with that callback address and a random state, then waits on a pool thread for
        /// one GET that carries the same state and a code.
        /// </summary>
        private void BeginBrowserLogin()
        {
            if (browserLoginPending) { return; }
            try
            {
                callbackListener = new TcpListener(IPAddress.Loopback, 0);
                callbackListener.Start();
                int port = ((IPEndPoint)callbackListener.LocalEndpoint).Port;
                // 32 random bytes give 44 base64 characters with one padding sign; trimming it
                // leaves a 43-character URL-safe token.
                string state = RandomUrlToken(32);
                string callbackUrl = "http://127.0.0.1:" + port + "/callback";
                string authUrl = ServerUrl.TrimEnd('/') + "/auth?launcher=1&callback="
                    + Uri.EscapeDataString(callbackUrl) + "&state=" + Uri.EscapeDataString(state);
                // Set only after the listener has started; if the browser cannot be opened, the
                // catch below clears it again.
                browserLoginPending = true;
                loginState.Text = "ОЖИДАНИЕ БРАУЗЕРА";
                launcherStatus.Text = "ЗАВЕРШИ ВХОД В БРАУЗЕРЕ";
                progressText.Text = "Окно авторизации открыто";
                Process.Start(new ProcessStartInfo { FileName = authUrl, UseShellExecute = true });
                // Captured in a local so the pool thread stops exactly the listener it waited on.
                TcpListener listener = callbackListener;
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        // Only the first connection is accepted; if none arrives within three
                        // minutes a timeout is raised and reported.
                        IAsyncResult accepted = listener.BeginAcceptTcpClient(null, null);
                        if (!accepted.AsyncWaitHandle.WaitOne(TimeSpan.FromMinutes(3)))
                        {
                            throw new TimeoutException("Время ожидания входа истекло.");
                        }
                        using (TcpClient client = listener.EndAcceptTcpClient(accepted))
                        using (NetworkStream stream = client.GetStream())
                        {
                            string requestLine;
                            // leaveOpen keeps the reader from closing the network stream, which
                            // the outer using still owns and the response is written to.
                            using (StreamReader reader = new StreamReader(stream, Encoding.ASCII, false, 1024, true))
                            {
                                // A request line such as GET /callback?code=…&state=… HTTP/1.1
                                // splits on spaces so parts[1] holds the path and query.
                                requestLine = reader.ReadLine() ?? "";
                                string[] parts = requestLine.Split(' ');
                                if (parts.Length < 2 || parts[0] != "GET") { throw new InvalidOperationException("Некорректный callback браузера."); }
                                // Reads and discards headers up to the blank line so the whole
                                // request is consumed before the reply is sent.
                                while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                                // Prefixing a host turns the request target into an absolute URI
                                // so its query can be read; the path itself is not checked.
                                Uri callbackUri = new Uri("http://127.0.0.1" + parts[1]);
                                string returnedState = QueryValue(callbackUri.Query, "state");
                                string code = QueryValue(callbackUri.Query, "code");
                                // The state must match exactly and the code must be at least 20
                                // characters; otherwise the browser gets the failure page and the
                                // login ends with an error.
                                if (!SlowEquals(state, returnedState) || code.Length < 20)
                                {
                                    SendCallbackPage(stream, false);
                                    FinishCallbackResponse(client);
                                    throw new InvalidOperationException("Ответ браузера не прошёл проверку.");
                                }
                                SendCallbackPage(stream, true);
                                FinishCallbackResponse(client);
                                // The code exchange touches controls, so it is queued onto the UI
                                // thread rather than run here.
                                Dispatcher.BeginInvoke(new Action(delegate { CompleteBrowserLogin(code); }));
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        // Every failure on this thread, including the timeout, is reported on the
                        // UI thread, and clearing the pending flag lets the user try again.
                        Dispatcher.BeginInvoke(new Action(delegate
                        {
                            browserLoginPending = false;
                            Error(exception.Message);
                            UpdateState();
                        }));
                    }
                    finally { try { listener.Stop(); } catch {} }
                });
            }
            catch (Exception exception)
            {
                // Covers failures before the wait starts, such as the listener not binding or the
                // browser not opening.
                browserLoginPending = false;
                if (callbackListener != null) { try { callbackListener.Stop(); } catch {} }
                Error(exception.Message);
                UpdateState();
            }
        }

        /// <summary>
        /// Trades the one-time browser code for a refresh token and login, stores them encrypted
        /// and marks the window connected. The pending flag is cleared and the UI refreshed whether
        /// the exchange succeeds or fails.
        /// </summary>
        private void CompleteBrowserLogin(string code)
        {
            try
            {
                launcherStatus.Text = "ЗАВЕРШАЕМ ВХОД";
                string response = PostForm("/api/auth/browser/exchange", new Dictionary<string, string>
                {
                    { "code", code }
                });
                RequireSuccess(response);
                refreshToken = JsonValue(response, "refresh_token");
                accountLogin = JsonValue(response, "login");
                // Checked after assignment: on failure the token stays empty and connected stays
                // false.
                if (refreshToken.Length == 0) { throw new InvalidOperationException("Сервер не вернул сессию."); }
                SaveProtectedSession(refreshToken, accountLogin);
                connected = true;
            }
            catch (Exception exception)
            {
                Error(exception.Message);
            }
            finally
            {
                browserLoginPending = false;
                UpdateState();
            }
        }

        /// <summary>
        /// Tells the server to revoke the token when one exists, then clears the in-memory session,
        /// the encrypted session file and any leftover launch config.
        /// </summary>
        private void Logout()
        {
            try
            {
                if (refreshToken.Length > 0)
                {
                    try { PostForm("/api/auth/logout", new Dictionary<string, string> { { "refresh_token", refreshToken } }); }
                    catch { /* Local session will be removed even if the server is unreachable. */ }
                }
                refreshToken = "";
                accountLogin = "";
                connected = false;
                DeleteSession();
                // Removes a launch config that may still be waiting for the game to read it.
                DeleteLaunchConfig();
                UpdateState();
            }
            catch (Exception exception)
            {
                Error(exception.Message);
            }
        }

        /// <summary>
        /// Main button: not signed in shows the login view, a current install plays, and anything
        /// else downloads the archive, which covers both first install and update.
        /// </summary>
        private void MainAction()
        {
            if (downloading) { return; }
            if (!connected)
            {
                ShowLogin();
                return;
            }
            if (IsGameCurrent()) { Play(); return; }
            DownloadGame();
        }

        /// <summary>
        /// Turns the refresh token into a launch token, exchanges that for an entry URL through a
        /// redirect, writes the URL to the game's config file, starts the executable from the game
        /// folder and minimizes the launcher.
        /// </summary>
        private void Play()
        {
            try
            {
                if (!connected || refreshToken.Length == 0)
                {
                    ShowLogin();
                    throw new InvalidOperationException("Сначала войдите в аккаунт.");
                }
                // Only the executable's presence is checked here; MainAction has already checked
                // the version before calling Play.
                if (!File.Exists(GameExePath()))
                {
                    throw new FileNotFoundException("Не найден файл Game\\ContraCity.exe.");
                }
                string response = PostForm("/api/auth/launch", new Dictionary<string, string>
                {
                    { "refresh_token", refreshToken }
                });
                RequireSuccess(response);
                string launchToken = JsonValue(response, "launch_token");
                if (launchToken.Length == 0) { throw new InvalidOperationException("Сервер не выдал ключ запуска."); }
                string entryUrl = ExchangeLaunchToken(launchToken);
                WriteLaunchConfig(entryUrl);
                Process.Start(new ProcessStartInfo
                {
                    FileName = GameExePath(),
                    WorkingDirectory = GameDir(),
                    UseShellExecute = true
                });
                // The config is deleted 15 seconds later on a pool thread, so the game must read
                // it within that window; LoadExistingSession also deletes any leftover at the next
                // start.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    Thread.Sleep(15000);
                    try { DeleteLaunchConfig(); } catch { }
                });
                // The launcher stays running but minimized after the game starts.
                WindowState = WindowState.Minimized;
            }
            catch (Exception exception)
            {
                Error(exception.Message);
            }
        }

        /// <summary>
        /// Runs at startup: removes any old launch config, decrypts the saved session and asks the
        /// server to rotate the refresh token. Any exception, whether decryption, network or a
        /// server refusal, clears the session and deletes the stored file, leaving the user signed
        /// out.
        /// </summary>
        private void LoadExistingSession()
        {
            connected = false;
            DeleteLaunchConfig();
            try
            {
                string[] session = LoadProtectedSession();
                if (session == null) { return; }
                refreshToken = session[0];
                accountLogin = session[1];
                string response = PostForm("/api/auth/refresh", new Dictionary<string, string>
                {
                    { "refresh_token", refreshToken }
                });
                RequireSuccess(response);
                refreshToken = JsonValue(response, "refresh_token");
                string freshLogin = JsonValue(response, "login");
                // An empty login in the reply keeps the stored one.
                if (freshLogin.Length > 0) { accountLogin = freshLogin; }
                // The rotated token is written back so the next start uses the new one.
                SaveProtectedSession(refreshToken, accountLogin);
                connected = true;
            }
            catch
            {
                refreshToken = "";
                accountLogin = "";
                DeleteSession();
            }
        }

        /// <summary>
        /// Derives every label, button and indicator from two inputs: connected and the state of
        /// the game files. For example, with the executable present but game.version holding an
        /// older version than targetGameVersion, gameInstalled is true and gameCurrent false, so
        /// needsUpdate selects the update texts and button.
        /// </summary>
        private void UpdateState()
        {
            bool gameInstalled = IsGameInstalled();
            bool gameCurrent = IsGameCurrent();
            bool needsUpdate = gameInstalled && !gameCurrent;

            clientVersionText.Text = targetGameVersion;
            loginView.Visibility = connected ? Visibility.Collapsed : Visibility.Visible;
            clientView.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
            // Looked up on each call, so a missing element throws here as well.
            Find<Button>("LogoutButton").Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
            accountName.Text = connected ? accountLogin.ToUpperInvariant() : "ВОЙТИ";
            loginState.Text = connected ? "ВХОД СОХРАНЁН" : "ВХОД НЕ СОХРАНЁН";
            filesState.Text = gameCurrent ? "ГОТОВО" : (needsUpdate ? "НУЖНО ОБНОВЛЕНИЕ" : "НУЖНА УСТАНОВКА");
            mainActionButton.Content = gameCurrent ? "ИГРАТЬ" : (needsUpdate ? "ОБНОВИТЬ ИГРУ" : "СКАЧАТЬ ИГРУ");
            // Repair needs a session and no running download or check.
            repairButton.IsEnabled = connected && !downloading;
            clientHeading.Text = gameCurrent ? "КЛИЕНТ ГОТОВ" : (needsUpdate ? "ОБНОВИТЬ ИГРУ" : "УСТАНОВИТЬ ИГРУ");
            clientDescription.Text = gameCurrent
                ? "Все файлы игры находятся на месте.\nМожно запускать Контра Сити."
                : (needsUpdate
                    ? "Доступна новая версия клиента.\nНажмите кнопку, чтобы скачать обновление."
                    : "Клиент ещё не установлен.\nНажмите кнопку, чтобы скачать игру.");
            launcherStatus.Text = gameCurrent
                ? (connected ? "КЛИЕНТ ГОТОВ К ЗАПУСКУ" : "ВОЙДИ В АККАУНТ ПЕРЕД ЗАПУСКОМ")
                : (needsUpdate ? "ДОСТУПНО ОБНОВЛЕНИЕ" : (connected ? "ИГРА НЕ УСТАНОВЛЕНА" : "ВОЙДИ В АККАУНТ"));
            progressText.Text = gameCurrent
                ? "Файлы игры найдены"
                : (needsUpdate ? "Требуется обновление клиента" : "Требуется загрузка клиента");
            Find<Ellipse>("FilesDot").Fill = gameCurrent
                ? Brushes.GreenYellow
                : Brushes.Orange;
            // Resets the bar to full when current and to empty otherwise, clearing any progress
            // left by a finished task.
            SetProgress(gameCurrent ? 100 : 0);
        }

        /// <summary>
        /// Maps a percentage onto the fill width, clamped to 0–100, with the track reduced by 6
        /// pixels. With a track 406 pixels wide, 50 gives 400 × 50 / 100 = 200; 150 is clamped to
        /// 100 and gives 400. Before layout ActualWidth is 0, so the fill stays 0.
        /// </summary>
        private void SetProgress(int percent)
        {
            int clamped = Math.Max(0, Math.Min(100, percent));
            double trackWidth = Math.Max(0, progressTrack.ActualWidth - 6);
            progressFill.Width = trackWidth * clamped / 100.0;
        }

        /// <summary>
        /// Downloads the target archive into a temporary zip beside the executable, then checks its
        /// hash, extracts it into the executable folder and records the version. Controls stay
        /// disabled until the completion handler's finally block runs.
        /// </summary>
        private void DownloadGame()
        {
            string archivePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game-download.tmp.zip");
            // The archive name has already been limited to a plain file name by
            // RefreshGameManifest and is escaped again here.
            string url = ServerUrl.TrimEnd('/') + "/downloads/" + Uri.EscapeDataString(targetGameArchive);
            downloading = true;
            mainActionButton.IsEnabled = false;
            repairButton.IsEnabled = false;
            mainActionButton.Content = "СКАЧИВАНИЕ...";
            launcherStatus.Text = "СКАЧИВАЕМ КЛИЕНТ";
            progressText.Text = "Подготовка загрузки";
            SetProgress(0);
            // WebClient raises its events through the synchronization context captured when the
            // download starts, so these handlers run on the UI thread and may update controls.
            WebClient client = new LongDownloadWebClient();
            client.DownloadProgressChanged += delegate(object sender, DownloadProgressChangedEventArgs args)
            {
                SetProgress(args.ProgressPercentage);
                // Bytes are divided by 1048576 to show megabytes; 52428800 received bytes shows as
                // 50.0.
                progressText.Text = string.Format("Загружено {0:N1} из {1:N1} МБ", args.BytesReceived / 1048576.0, args.TotalBytesToReceive / 1048576.0);
            };
            client.DownloadFileCompleted += delegate(object sender, AsyncCompletedEventArgs args)
            {
                client.Dispose();
                try
                {
                    // A cancelled or failed download is thrown so it goes through the same cleanup
                    // and message as a failed check or extraction.
                    if (args.Cancelled) { throw new InvalidOperationException("Загрузка отменена."); }
                    if (args.Error != null) { throw args.Error; }
                    launcherStatus.Text = "ПРОВЕРЯЕМ КЛИЕНТ";
                    progressText.Text = "Проверка целостности архива";
                    VerifyArchiveSha256(archivePath);
                    launcherStatus.Text = "РАСПАКОВЫВАЕМ КЛИЕНТ";
                    progressText.Text = "Установка файлов игры";
                    ExtractArchive(archivePath, AppDomain.CurrentDomain.BaseDirectory);
                    RemoveObsoleteDiagnosticFiles();
                    // The version file is written last, so IsGameCurrent only becomes true after
                    // hash check and extraction both succeed.
                    File.WriteAllText(Path.Combine(GameDir(), "game.version"), targetGameVersion + Environment.NewLine, Encoding.ASCII);
                    File.Delete(archivePath);
                }
                catch (Exception exception)
                {
                    // The temporary archive is deleted on any failure; files already extracted
                    // stay in place.
                    if (File.Exists(archivePath)) { File.Delete(archivePath); }
                    Error("Не удалось установить игру: " + exception.Message);
                }
                finally
                {
                    // Runs after success or failure and hands the controls back before the state
                    // is redrawn.
                    downloading = false;
                    mainActionButton.IsEnabled = true;
                    repairButton.IsEnabled = connected;
                    UpdateState();
                }
            };
            // DownloadFileAsync can also throw before starting, for example on a malformed URL,
            // and that path restores the controls itself.
            try { client.DownloadFileAsync(new Uri(url), archivePath); }
            catch (Exception exception)
            {
                client.Dispose();
                downloading = false;
                mainActionButton.IsEnabled = true;
                repairButton.IsEnabled = connected;
                Error("Не удалось начать загрузку: " + exception.Message);
                UpdateState();
            }
        }

        /// <summary>
        /// Extracts every entry under destinationRoot, overwriting existing files. Each entry's
        /// resolved full path must start with the root path or the whole extraction stops; an entry
        /// such as ../x.dll resolves outside and throws, although entries before it have already
        /// been written. Entries with an empty Name are directory entries and only create the
        /// folder.
        /// </summary>
        private static void ExtractArchive(string archivePath, string destinationRoot)
        {
            string root = Path.GetFullPath(destinationRoot);
            using (ZipArchive archive = ZipFile.OpenRead(archivePath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                    if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("Архив содержит недопустимый путь.");
                    }
                    if (entry.Name.Length == 0)
                    {
                        Directory.CreateDirectory(target);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    entry.ExtractToFile(target, true);
                }
            }
        }

        /// <summary>
        /// An empty expected hash skips the check. Otherwise the expected value is lowercased to
        /// match the lowercase hex from Sha256File before comparison.
        /// </summary>
        private void VerifyArchiveSha256(string archivePath)
        {
            if (targetGameSha256.Length == 0) { return; }
            string actual = Sha256File(archivePath);
            if (!SlowEquals(targetGameSha256.ToLowerInvariant(), actual))
            {
                throw new InvalidDataException("Архив игры не прошел проверку SHA256.");
            }
        }

        /// <summary>
        /// Streams the file through SHA-256 and writes each of the 32 bytes as two lowercase hex
        /// digits, giving 64 characters.
        /// </summary>
        private static string Sha256File(string path)
        {
            using (SHA256 sha256 = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                byte[] hash = sha256.ComputeHash(stream);
                StringBuilder builder = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++) { builder.Append(hash[i].ToString("x2")); }
                return builder.ToString();
            }
        }

        /// <summary>
        /// Installed only means the game executable exists; version and support files are not
        /// checked.
        /// </summary>
        private static bool IsGameInstalled()
        {
            return File.Exists(GameExePath());
        }

        /// <summary>
        /// Current requires the executable, a game.version file whose trimmed text equals
        /// targetGameVersion exactly, and three managed assemblies. A version file holding 1.0.25
        /// followed by a line break trims to 1.0.25 and matches that target.
        /// </summary>
        private bool IsGameCurrent()
        {
            if (!File.Exists(GameExePath())) { return false; }
            string versionPath = Path.Combine(GameDir(), "game.version");
            string managedDir = Path.Combine(GameDir(), "ContraCity_Data", "Managed");
            return File.Exists(versionPath)
                   && string.Equals(File.ReadAllText(versionPath).Trim(), targetGameVersion, StringComparison.Ordinal)
                   && File.Exists(Path.Combine(managedDir, "Assembly-CSharp.dll"))
                   && File.Exists(Path.Combine(managedDir, "CCDiag.Runtime.dll"))
                   && File.Exists(Path.Combine(managedDir, "CCAnimDiag.Runtime.dll"));
        }

        /// <summary>
        /// Refetches the manifest on the UI thread, then checks every listed file on a pool thread.
        /// Any mismatch starts a full archive download instead of repairing single files.
        /// </summary>
        private void VerifyInstalledFiles()
        {
            // Guarded here as well as at the button, because the check and a download share the
            // same flag and controls.
            if (downloading) { return; }
            RefreshGameManifest();
            if (targetManifestJson.Length == 0)
            {
                Error("Не удалось получить список файлов для проверки.");
                return;
            }
            downloading = true;
            mainActionButton.IsEnabled = false;
            repairButton.IsEnabled = false;
            launcherStatus.Text = "ПРОВЕРЯЕМ ФАЙЛЫ";
            progressText.Text = "Подготовка проверки";
            SetProgress(0);
            ThreadPool.QueueUserWorkItem(delegate
            {
                string problem;
                bool valid;
                Exception failure = null;
                // Hashing runs on a pool thread; only the result is passed back to the dispatcher.
                // A file that cannot be read, e.g. one the running game holds open, is reported
                // instead of ending the process.
                try { valid = ValidateManifestFiles(targetManifestJson, out problem); }
                catch (Exception exception) { valid = false; problem = ""; failure = exception; }
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    downloading = false;
                    mainActionButton.IsEnabled = true;
                    repairButton.IsEnabled = connected;
                    if (failure != null)
                    {
                        Error("Не удалось проверить файлы: " + failure.Message);
                        UpdateState();
                        return;
                    }
                    if (!valid)
                    {
                        progressText.Text = problem;
                        // downloading was cleared just above, so the download starts with the
                        // normal control handling.
                        DownloadGame();
                        return;
                    }
                    UpdateState();
                    launcherStatus.Text = "ФАЙЛЫ ПРОВЕРЕНЫ";
                    progressText.Text = "Все файлы соответствуют версии " + targetGameVersion;
                }));
            });
        }

        /// <summary>
        /// Finds manifest entries with a regular expression that requires the keys path, size and
        /// sha256 in exactly that order with no other keys, so other shapes are not counted. Files
        /// are checked in manifest order and the first problem ends the scan. Per file, the cheap
        /// checks come first: path and size parsing, existence, length, and only then the hash.
        /// </summary>
        private static bool ValidateManifestFiles(string json, out string problem)
        {
            MatchCollection matches = Regex.Matches(json,
                "\\{\\s*\"path\"\\s*:\\s*\"(?<path>[^\"]+)\"\\s*,\\s*\"size\"\\s*:\\s*(?<size>\\d+)\\s*,\\s*\"sha256\"\\s*:\\s*\"(?<hash>[0-9a-fA-F]{64})\"\\s*\\}",
                RegexOptions.CultureInvariant);
            if (matches.Count == 0)
            {
                problem = "Манифест не содержит файлов.";
                return false;
            }
            string root = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
            foreach (Match match in matches)
            {
                // JSON escapes slashes as \/, so a path written as Game\/data\/a.bin becomes
                // Game/data/a.bin and then uses the platform separator.
                string relative = match.Groups["path"].Value.Replace("\\/", "/").Replace('/', Path.DirectorySeparatorChar);
                string full = Path.GetFullPath(Path.Combine(root, relative));
                long expectedSize;
                // A resolved path outside the root, or a size too large for a long, counts as a
                // bad manifest entry.
                if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !long.TryParse(match.Groups["size"].Value, out expectedSize))
                {
                    problem = "Некорректная запись в манифесте.";
                    return false;
                }
                FileInfo file = new FileInfo(full);
                if (!file.Exists)
                {
                    problem = "Отсутствует файл: " + relative;
                    return false;
                }
                if (file.Length != expectedSize)
                {
                    problem = "Размер файла не совпадает: " + relative;
                    return false;
                }
                // The manifest hash is lowercased to match the lowercase output of Sha256File.
                if (!SlowEquals(match.Groups["hash"].Value.ToLowerInvariant(), Sha256File(full)))
                {
                    problem = "Поврежден файл: " + relative;
                    return false;
                }
            }
            problem = "";
            return true;
        }

        /// <summary>
        /// Fetches the manifest with a timestamp query and a no-cache policy so neither the HTTP
        /// cache nor an intermediate cache returns an old copy. Each field is taken only when it
        /// passes its format check; otherwise the previous value stays.
        /// </summary>
        private void RefreshGameManifest()
        {
            try
            {
                // A non-HTTPS server other than loopback throws here, which falls through to the
                // embedded values.
                EnsureSecureServer();
                string baseUrl = ServerUrl.TrimEnd('/');
                string url = baseUrl + "/downloads/ContraCity_Game.manifest.json?t="
                    + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.Timeout = 10000;
                request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                using (WebResponse response = request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    string json = reader.ReadToEnd();
                    // Stored before parsing so VerifyInstalledFiles can read the per-file entries
                    // from the same text.
                    targetManifestJson = json;
                    string version = JsonValue(json, "version");
                    string archive = JsonValue(json, "archive");
                    string sha256 = JsonValue(json, "sha256");
                    // Any non-empty version string is accepted and later compared exactly with
                    // game.version.
                    if (version.Length > 0) { targetGameVersion = version; }
                    if (Regex.IsMatch(sha256, "^[0-9a-fA-F]{64}$")) { targetGameSha256 = sha256.ToLowerInvariant(); }
                    if (Regex.IsMatch(archive, "^[A-Za-z0-9._-]+\\.zip$", RegexOptions.CultureInvariant)) { targetGameArchive = archive; }
                }
            }
            catch
            {
                // Keep the embedded release metadata as a fail-safe fallback.
                targetManifestJson = "";
                targetGameVersion = CurrentGameVersion;
                targetGameSha256 = ExpectedGameSha256;
                targetGameArchive = "ContraCity_Game-" + CurrentGameVersion + ".zip";
            }
        }

        /// <summary>
        /// Deletes three log files in the game data folder after each install; files that do not
        /// exist are skipped.
        /// </summary>
        private static void RemoveObsoleteDiagnosticFiles()
        {
            string dataDir = Path.Combine(GameDir(), "ContraCity_Data");
            string[] obsoleteFiles =
            {
                Path.Combine(dataDir, "ccdiag.log"),
                Path.Combine(dataDir, "ccanimdiag.log"),
                Path.Combine(dataDir, "ccanimdiag.log.previous")
            };
            foreach (string file in obsoleteFiles)
            {
                if (File.Exists(file)) { File.Delete(file); }
            }
        }

        /// <summary>
        /// Base64url without padding: + and / become - and _, so the token can sit in a query
        /// string unchanged.
        /// </summary>
        private static string RandomUrlToken(int byteCount)
        {
            byte[] bytes = new byte[byteCount];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Returns the decoded value of the first pair whose decoded name equals key, or an empty
        /// string when the key is missing or has no value. Plus signs become spaces before
        /// percent-decoding, so ?state=x%2By gives x+y while ?state=x+y gives x y.
        /// </summary>
        private static string QueryValue(string query, string key)
        {
            string source = (query ?? "").TrimStart('?');
            foreach (string pair in source.Split('&'))
            {
                if (pair.Length == 0) { continue; }
                string[] parts = pair.Split(new[] { '=' }, 2);
                string name = Uri.UnescapeDataString(parts[0].Replace("+", " "));
                if (string.Equals(name, key, StringComparison.Ordinal))
                {
                    return parts.Length > 1 ? Uri.UnescapeDataString(parts[1].Replace("+", " ")) : "";
                }
            }
            return "";
        }

        /// <summary>
        /// Compares the UTF-8 bytes of both strings across the longer length with no early exit,
        /// folding the length difference into the result; null counts as empty. For abc against abd
        /// the lengths XOR to 0 and the last bytes give c XOR d = 7, so the result is false.
        /// </summary>
        private static bool SlowEquals(string expected, string actual)
        {
            byte[] left = Encoding.UTF8.GetBytes(expected ?? "");
            byte[] right = Encoding.UTF8.GetBytes(actual ?? "");
            int difference = left.Length ^ right.Length;
            int length = Math.Max(left.Length, right.Length);
            for (int i = 0; i < length; i++)
            {
                byte a = i < left.Length ? left[i] : (byte)0;
                byte b = i < right.Length ? right[i] : (byte)0;
                difference |= a ^ b;
            }
            return difference == 0;
        }

        /// <summary>
        /// Writes a complete HTTP reply so the browser tab shows a result page. Content-Length is
        /// the UTF-8 byte count, not the character count, because the Cyrillic text takes two bytes
        /// per letter.
        /// </summary>
        private static void SendCallbackPage(NetworkStream stream, bool success)
        {
            string title = success ? "Вход выполнен" : "Ошибка входа";
            string text = success
                ? "Можно закрыть эту вкладку и вернуться в лаунчер."
                : "Вернитесь в лаунчер и повторите вход.";
            string html = "<!doctype html><html lang=\"ru\"><meta charset=\"utf-8\"><title>" + title + "</title>"
                + "<body style=\"margin:0;display:grid;place-items:center;min-height:100vh;background:#10110e;color:#f3f1df;font:16px Tahoma,Arial,sans-serif\">"
                + "<main style=\"text-align:center\"><h1 style=\"color:#c9f10c\">" + title + "</h1><p>" + text + "</p></main></body></html>";
            byte[] body = Encoding.UTF8.GetBytes(html);
            string header = "HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + body.Length
                + "\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n";
            byte[] headerBytes = Encoding.ASCII.GetBytes(header);
            stream.Write(headerBytes, 0, headerBytes.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        /// <summary>
        /// Closing the send side tells the browser the reply is complete; the short pause gives it
        /// time to read the data before the socket is disposed.
        /// </summary>
        private static void FinishCallbackResponse(TcpClient client)
        {
            try
            {
                client.Client.Shutdown(SocketShutdown.Send);
                Thread.Sleep(300);
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// WebClient whose requests wait up to 30 minutes (1,800,000 ms) both for the response and
        /// for each read, so large archives on slow links are not cut off by the default timeouts.
        /// </summary>
        private sealed class LongDownloadWebClient : WebClient
        {
            private const int DownloadTimeoutMilliseconds = 30 * 60 * 1000;
            protected override WebRequest GetWebRequest(Uri address)
            {
                WebRequest request = base.GetWebRequest(address);
                request.Timeout = DownloadTimeoutMilliseconds;
                HttpWebRequest httpRequest = request as HttpWebRequest;
                if (httpRequest != null)
                {
                    httpRequest.ReadWriteTimeout = DownloadTimeoutMilliseconds;
                    httpRequest.KeepAlive = true;
                }
                return request;
            }
        }

        private static string ServerUrl
        {
            get
            {
                string serverFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher_server.cfg");
                if (File.Exists(serverFile))
                {
                    foreach (string line in File.ReadAllLines(serverFile))
                    {
                        string value = line.Trim();
                        if (value.Length > 0 && !value.StartsWith("#"))
                        {
                            return value.TrimEnd('/');
                        }
                    }
                }
                return DefaultServerUrl;
            }
        }

        private static void OpenPortal(string page)
        {
            string baseUrl = ServerUrl.TrimEnd('/');
            Process.Start(new ProcessStartInfo { FileName = baseUrl + "/" + page.TrimStart('/'), UseShellExecute = true });
        }

        /// <summary>
        /// Sends the values form-encoded in UTF-8 and returns the response body. An HTTP error that
        /// carries a body becomes an exception with the JSON error text; failures without a
        /// response, such as a timeout, are rethrown as they are.
        /// </summary>
        private static string PostForm(string endpoint, Dictionary<string, string> values)
        {
            EnsureSecureServer();
            StringBuilder form = new StringBuilder();
            foreach (KeyValuePair<string, string> pair in values)
            {
                if (form.Length > 0) { form.Append('&'); }
                form.Append(Uri.EscapeDataString(pair.Key));
                form.Append('=');
                form.Append(Uri.EscapeDataString(pair.Value ?? ""));
            }
            byte[] body = Encoding.UTF8.GetBytes(form.ToString());
            // endpoint must begin with a slash because ServerUrl has its trailing slash removed.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ServerUrl + endpoint);
            request.Method = "POST";
            request.Timeout = 15000;
            request.ContentType = "application/x-www-form-urlencoded; charset=utf-8";
            request.ContentLength = body.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            try
            {
                using (WebResponse response = request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (WebException exception)
            {
                HttpWebResponse response = exception.Response as HttpWebResponse;
                if (response == null) { throw; }
                using (response)
                using (Stream stream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    string failure = reader.ReadToEnd();
                    string error = JsonValue(failure, "error");
                    throw new InvalidOperationException(error.Length > 0 ? error : "Ошибка авторизации.");
                }
            }
        }

        private static void EnsureSecureServer()
        {
            Uri server = new Uri(ServerUrl);
            if (!server.IsLoopback && !string.Equals(server.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Вход по логину и паролю требует HTTPS на сервере.");
            }
        }

        /// <summary>
        /// Success means the body contains "result" set to true, matched case-insensitively
        /// anywhere in the text; otherwise the server's error text or a generic message is thrown.
        /// </summary>
        private static void RequireSuccess(string json)
        {
            if (Regex.IsMatch(json, "\"result\"\\s*:\\s*true", RegexOptions.IgnoreCase))
            {
                return;
            }
            string error = JsonValue(json, "error");
            throw new InvalidOperationException(error.Length > 0 ? error : "Сервер отклонил запрос.");
        }

        /// <summary>
        /// Finds the first occurrence of the key anywhere in the text, nested objects included. A
        /// string value ends at the first double quote and only the \/, \" and \\ escapes are
        /// undone; failing that, a run of digits is returned. {"version":"1.0.26"} gives 1.0.26,
        /// {"size": 42} gives 42, and a missing key gives an empty string.
        /// </summary>
        private static string JsonValue(string json, string key)
        {
            Match stringValue = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"([^\"]*)\"");
            if (stringValue.Success)
            {
                return stringValue.Groups[1].Value.Replace("\\/", "/").Replace("\\\"", "\"").Replace("\\\\", "\\");
            }
            Match numericValue = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*(\\d+)");
            return numericValue.Success ? numericValue.Groups[1].Value : "";
        }

        /// <summary>
        /// Stores token and login joined by a newline, encrypted with the Windows data protection
        /// API for the current user, so only the same Windows account can decrypt the file.
        /// </summary>
        private static void SaveProtectedSession(string token, string login)
        {
            byte[] payload = Encoding.UTF8.GetBytes(token + "\n" + login);
            byte[] protectedPayload = ProtectedData.Protect(payload, null, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(SessionPath()));
            File.WriteAllBytes(SessionPath(), protectedPayload);
        }

        /// <summary>
        /// Returns token and login split at the first newline, or null when the file is missing,
        /// the split fails or the token is empty. Decryption by another account throws, and
        /// LoadExistingSession treats that as no session.
        /// </summary>
        private static string[] LoadProtectedSession()
        {
            if (!File.Exists(SessionPath())) { return null; }
            byte[] protectedPayload = File.ReadAllBytes(SessionPath());
            byte[] payload = ProtectedData.Unprotect(protectedPayload, null, DataProtectionScope.CurrentUser);
            string[] parts = Encoding.UTF8.GetString(payload).Split(new[] { '\n' }, 2);
            return parts.Length == 2 && parts[0].Length > 0 ? parts : null;
        }

        private static void DeleteSession()
        {
            if (File.Exists(SessionPath())) { File.Delete(SessionPath()); }
        }

        /// <summary>
        /// Exchanges the launch token for the game entry URL. Redirects are not followed so the
        /// Location header can be read; only a 301 or 302 is accepted, and its target is resolved
        /// against ServerUrl, must pass IsAllowedGameEntry and must carry a ccid of at least 20
        /// characters.
        /// </summary>
        private static string ExchangeLaunchToken(string launchToken)
        {
            EnsureSecureServer();
            string url = ServerUrl.TrimEnd('/') + "/session/launch?token=" + Uri.EscapeDataString(launchToken);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.Timeout = 15000;
            request.AllowAutoRedirect = false;
            request.UserAgent = "ContraCityLauncher/" + CurrentGameVersion;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                if (response.StatusCode != HttpStatusCode.Found
                    && response.StatusCode != HttpStatusCode.MovedPermanently)
                {
                    throw new InvalidOperationException("Invalid game session response.");
                }
                string location = response.Headers[HttpResponseHeader.Location] ?? "";
                Uri entry;
                if (!Uri.TryCreate(new Uri(ServerUrl), location, out entry)
                    || !IsAllowedGameEntry(entry)
                    || QueryValue(entry.Query, "ccid").Length < 20)
                {
                    throw new InvalidOperationException("Invalid game session response.");
                }
                return entry.AbsoluteUri;
            }
        }

        private static bool IsAllowedGameEntry(Uri entry)
        {
            if (entry == null || !string.Equals(entry.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(entry.AbsolutePath, "/ajax.php", StringComparison.Ordinal))
            {
                return false;
            }
            Uri server = new Uri(ServerUrl);
            bool configuredHost = string.Equals(entry.Host, server.Host, StringComparison.OrdinalIgnoreCase)
                && (entry.IsDefaultPort || entry.Port == server.Port);
            bool directHost = string.Equals(entry.Host, DirectGameHost, StringComparison.OrdinalIgnoreCase)
                && (entry.IsDefaultPort || entry.Port == 443);
            return configuredHost || directHost;
        }

        /// <summary>
        /// Two key=value lines written in ASCII to the game folder; Play deletes the file again
        /// after 15 seconds.
        /// </summary>
        private static void WriteLaunchConfig(string entryUrl)
        {
            Directory.CreateDirectory(GameDir());
            File.WriteAllLines(ConfigPath(), new[]
            {
                "base_url=" + ServerUrl.TrimEnd('/'),
                "entry_url=" + entryUrl
            }, Encoding.ASCII);
        }

        private static void DeleteLaunchConfig()
        {
            if (File.Exists(ConfigPath())) { File.Delete(ConfigPath()); }
        }

        /// <summary>
        /// All game paths sit under a Game folder beside the launcher executable.
        /// </summary>
        private static string GameDir()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Game");
        }

        private static string GameExePath()
        {
            return Path.Combine(GameDir(), "ContraCity.exe");
        }

        private static string ConfigPath()
        {
            return Path.Combine(GameDir(), "ccserver.cfg");
        }

        /// <summary>
        /// The session lives in the user's local application data, so it stays with the Windows
        /// account and the machine.
        /// </summary>
        private static string SessionPath()
        {
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(profile, "ContraCity", "launcher.auth");
        }

        /// <summary>
        /// Every error reaches the user as a modal message box.
        /// </summary>
        private static void Error(string message)
        {
            MessageBox.Show(message, "Контра Сити", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
