/*
 * Sets up the app's engine, language, theme and single-instance activation forwarding at
 * construction, then creates the main window on launch. On launch it also hands the engine
 * coordinator UI-thread callbacks for remote session windows and captcha challenges, and starts
 * the update check, server announcements and remote chat. Each auxiliary window is tracked in one
 * field, which its Closed handler clears only if the field still holds that same instance. Update
 * prompts and announcements are held back while remote control is active or a restart is underway,
 * and remote session state changes re-trigger them. A language change restarts the app at once, or
 * is deferred until remote control ends. The restart runs through the UI thread, with a fallback
 * that relaunches the executable and exits the process, while closing the main window unsubscribes
 * everything, cancels both lifetimes and disposes the engine.
 */
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using Osmium.App.Services;
using Osmium.Core.Models;
using Osmium.Core.Network;
using Osmium.Core.Services;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.UI.Xaml.Controls;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;

namespace Osmium.App
{
    public partial class App : Application
    {
        public static App CurrentApp { get; private set; } = null!;
        public static EngineService Engine { get; private set; } = null!;
        /// <summary>
        /// Assigned only in OnLaunched, so it is null before then despite the null-forgiving
        /// initializer; the code reads it with null-conditionals throughout.
        /// </summary>
        public static MainWindow MainWindowInstance { get; private set; } = null!;
        /// <summary>
        /// Cancelled and disposed by StopServerAnnouncements; every announcement path checks
        /// IsCancellationRequested first so nothing is shown or queued after shutdown.
        /// </summary>
        private readonly CancellationTokenSource _announcementLifetime = new();
        private Views.ServerAnnouncementWindow? _activeAnnouncementWindow;
        private ServerAnnouncement? _activeAnnouncement;
        /// <summary>
        /// Announcements waiting to be shown, paired with the id set below so an id is queued at
        /// most once; an id leaves the set when its item is dequeued.
        /// </summary>
        private readonly Queue<ServerAnnouncement> _pendingAnnouncements = new();
        private readonly HashSet<string> _queuedAnnouncementIds = new(StringComparer.Ordinal);
        /// <summary>
        /// Stops a second startup fetch from starting while one is still awaiting.
        /// </summary>
        private bool _fetchingAnnouncements;
        private Views.RemoteChatWindow? _remoteChatWindow;
        private readonly CancellationTokenSource _updateLifetime = new();
        private bool _checkingForUpdate;
        private UpdateRelease? _pendingUpdate;
        private Views.UpdateAnnouncementWindow? _updateWindow;
        /// <summary>
        /// The restart flags are ints so Interlocked and Volatile can be used across the UI thread
        /// and thread-pool callbacks, with 0 meaning clear and 1 meaning set; the shown code never
        /// resets _restartRequested once it is set.
        /// </summary>
        public static bool RestartRequested => Volatile.Read(ref _restartRequested) != 0;
        private static int _restartRequested;
        private static int _restartProcessLaunched;
        private static int _pendingLanguageRestart;
        private Views.RemoteSessionWindow? _activeRemoteWindow;
        /// <summary>
        /// Set by ScheduleRestartNow so only one restart is scheduled; only
        /// ExecuteRestartOnUiThread resets it, when it has to re-defer because remote control
        /// started.
        /// </summary>
        private int _executingRestart;
        public static bool IsPendingLanguageRestart => Volatile.Read(ref _pendingLanguageRestart) != 0;
        /// <summary>
        /// Stays true while a remote session window is open, even after the coordinator reports no
        /// active session, because the window field is cleared only in its Closed handler.
        /// </summary>
        public bool IsRemoteControlInProgress => (Engine?.Coordinator.IsAnyRemoteSessionActive ?? false) || _activeRemoteWindow != null;
        public App()
        {
            CurrentApp = this;
            this.InitializeComponent();
            UnhandledException += OnAppUnhandledException;
            Engine = new EngineService(null, false);
            // Initialization failures are logged and swallowed, and startup carries on to read
            // settings from the engine regardless.
            try { Engine.Initialize(); } catch (Exception ex) { Engine.Logging.Error($"Engine initialization exception: {ex}"); }
            // Localization must be ready before the core services' Localizer delegates below are
            // used; the static lambdas capture nothing and forward to LocalizationService.Format.
            LocalizationService.Initialize(Engine.SettingsService.Settings.Language);
            Engine.Coordinator.Localizer = static (key, args) => LocalizationService.Format(key, args);
            Engine.AccountService.Localizer = static (key, args) => LocalizationService.Format(key, args);
            // Only Light and Dark set RequestedTheme; any other preference leaves the system
            // default. WinUI accepts RequestedTheme only while the Application constructor runs.
            if (Engine.SettingsService.Settings.UiTheme == AppThemePreference.Light) RequestedTheme = ApplicationTheme.Light;
            else if (Engine.SettingsService.Settings.UiTheme == AppThemePreference.Dark) RequestedTheme = ApplicationTheme.Dark;
            // Forward secondary activations to the existing window.
            try { AppInstance.GetCurrent().Activated += App_Activated; } catch { }
        }
        /// <summary>
        /// Activation can arrive off the UI thread, so the restore is marshalled to the main
        /// window's dispatcher; before the window exists the null-conditionals make this a no-op.
        /// </summary>
        private void App_Activated(object? sender, AppActivationArguments e)
        {
            MainWindowInstance?.DispatcherQueue?.TryEnqueue(() => MainWindowInstance?.RestoreFromTray());
        }
        protected override void OnLaunched(LaunchActivatedEventArgs args)
        {
            Helpers.StartupHelper.SyncExecutablePathIfEnabled();
            MainWindowInstance = new MainWindow();
            // The coordinator calls these delegates to get UI work done; both marshal to the
            // dispatcher and return tasks that complete when the window or captcha finishes.
            Engine.Coordinator.LaunchRemoteSessionAsync = LaunchRemoteSessionWindowAsync;
            Engine.Coordinator.SolveRemoteCaptchaAsync = SolveRemoteCaptchaOnUiAsync;
            Engine.Coordinator.RemoteSessionStateChanged += OnRemoteSessionStateChanged;
            // Not awaited, so launch continues while account startup runs.
            Engine.AccountService.InitializeOnStartupAsync();
            // Each activation of the main window retries the update prompt and the announcement
            // queue, so items held back while hidden or busy show up later.
            MainWindowInstance.Activated += (_, _) =>
            {
                TryShowUpdateAnnouncement();
                TryShowNextServerAnnouncement();
            };
            // Teardown unsubscribes remote session events first so no state-change callback runs
            // mid-shutdown, and disposes the engine last because the earlier steps still use it.
            MainWindowInstance.Closed += (_, _) =>
            {
                Engine.Coordinator.RemoteSessionStateChanged -= OnRemoteSessionStateChanged;
                ShutdownRemoteChat();
                StopUpdateAnnouncements();
                StopServerAnnouncements();
                try { _activeRemoteWindow?.Close(); } catch { }
                Engine.Dispose();
            };
            var s = Engine.SettingsService.Settings;
            // A launch at sign-in with a tray option starts hidden; TryShowUpdateAnnouncement
            // requires a visible window, so the update prompt then waits for a later activation.
            if (Program.LaunchedAtStartup && (s.CloseToTray || s.HideToTrayOnMinimize))
                MainWindowInstance.HideToTray();
            else
                MainWindowInstance.Activate();

            // Started after the window exists because results are shown through
            // MainWindowInstance.
            _ = CheckForUpdateAsync();
            InitializeServerAnnouncements();
            InitializeRemoteChat();
        }

        private void InitializeServerAnnouncements()
        {
            // Subscribing before the fetch means pushes that arrive during the fetch are not
            // missed; duplicates from both sources are filtered by id when enqueued.
            Engine.Signaling.AnnouncementsPushed += OnServerAnnouncementsPushed;
            _ = FetchStartupAnnouncementsAsync();
        }

        /// <summary>
        /// Runs once per startup: cancellation ends it silently, HTTP and JSON errors are logged by
        /// type name only, and any other exception faults the discarded task.
        /// </summary>
        private async Task FetchStartupAnnouncementsAsync()
        {
            if (_fetchingAnnouncements || _announcementLifetime.IsCancellationRequested)
                return;

            _fetchingAnnouncements = true;
            try
            {
                // The leading slash makes the path replace any path in the service base URI.
                var endpoint = new Uri(Engine.AccountService.GetServiceBaseUri(), "/api/announcements/active");
                var announcements = await AnnouncementService.FetchActiveAsync(endpoint, _announcementLifetime.Token);
                if (announcements.Count > 0)
                    EnqueueServerAnnouncements(announcements);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException)
            {
                Engine.Logging.Info("Startup announcement fetch failed: " + ex.GetType().Name);
            }
            finally
            {
                _fetchingAnnouncements = false;
            }
        }

        /// <summary>
        /// May be raised from the signaling side off the UI thread; EnqueueServerAnnouncements does
        /// the marshalling.
        /// </summary>
        private void OnServerAnnouncementsPushed(IReadOnlyList<ServerAnnouncement> announcements)
        {
            if (_announcementLifetime.IsCancellationRequested || announcements.Count == 0)
                return;
            EnqueueServerAnnouncements(announcements);
        }

        private void EnqueueServerAnnouncements(IReadOnlyList<ServerAnnouncement> announcements)
        {
            // With no main window yet, the batch is dropped.
            var dispatcherQueue = MainWindowInstance?.DispatcherQueue;
            if (dispatcherQueue == null)
                return;

            // The queue and id set are not thread-safe, so they are changed only inside this
            // dispatched callback on the UI thread.
            dispatcherQueue.TryEnqueue(() =>
            {
                if (_announcementLifetime.IsCancellationRequested)
                    return;

                var dismissed = Engine.SettingsService.Settings.DismissedAnnouncementIds ?? new List<string>();
                foreach (var announcement in announcements)
                {
                    // Skips blank ids, ids already dismissed and the one on screen. Example: a
                    // batch [A, B, B] with A dismissed queues only B, because the second
                    // HashSet.Add for B returns false.
                    if (string.IsNullOrWhiteSpace(announcement.Id) ||
                        dismissed.Contains(announcement.Id, StringComparer.Ordinal) ||
                        string.Equals(_activeAnnouncement?.Id, announcement.Id, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    if (_queuedAnnouncementIds.Add(announcement.Id))
                        _pendingAnnouncements.Enqueue(announcement);
                }

                TryShowNextServerAnnouncement();
            });
        }

        private void TryShowNextServerAnnouncement()
        {
            // One announcement window at a time. Items held back here stay queued until the next
            // trigger: main window activation, a remote session state change, or a completed
            // announcement closing.
            if (_announcementLifetime.IsCancellationRequested || _activeAnnouncementWindow != null || _pendingAnnouncements.Count == 0
                || IsRemoteControlInProgress || RestartRequested || Volatile.Read(ref _executingRestart) != 0)
            {
                return;
            }

            var announcement = _pendingAnnouncements.Dequeue();
            // Freeing the id lets a later push queue it again, for instance after it was closed
            // without being completed.
            _queuedAnnouncementIds.Remove(announcement.Id);
            // Dismissals are checked again because settings may have changed since this item was
            // queued; the recursion moves to the next item and goes no deeper than the queue
            // length.
            if ((Engine.SettingsService.Settings.DismissedAnnouncementIds ?? new List<string>())
                .Contains(announcement.Id, StringComparer.Ordinal))
            {
                TryShowNextServerAnnouncement();
                return;
            }

            try
            {
                var requestedTheme = (MainWindowInstance?.Content as FrameworkElement)?.ActualTheme;
                var window = new Views.ServerAnnouncementWindow(announcement, requestedTheme);
                _activeAnnouncementWindow = window;
                _activeAnnouncement = announcement;
                // Only a close the window reports as completed by the user records the dismissal
                // and advances the queue; any other close leaves the announcement undismissed, so
                // a later fetch or push can show it again.
                window.Closed += (_, _) =>
                {
                    var completedByUser = window.CompletedByUser;
                    if (ReferenceEquals(_activeAnnouncementWindow, window))
                    {
                        _activeAnnouncementWindow = null;
                        _activeAnnouncement = null;
                    }
                    if (completedByUser)
                    {
                        MarkAnnouncementDismissed(announcement.Id);
                        TryShowNextServerAnnouncement();
                    }
                };
                window.Activate();
            }
            catch (Exception ex)
            {
                _activeAnnouncementWindow = null;
                _activeAnnouncement = null;
                Engine.Logging.Warn("Failed to display server announcement window: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Keeps the persisted list at no more than 100 ids, trimming the oldest from the front.
        /// Example: adding a 101st id gives Count 101, so RemoveRange(0, 1) drops the first.
        /// Settings are saved only when an id was added.
        /// </summary>
        private void MarkAnnouncementDismissed(string announcementId)
        {
            if (string.IsNullOrWhiteSpace(announcementId))
                return;
            var settings = Engine.SettingsService.Settings;
            settings.DismissedAnnouncementIds ??= new List<string>();
            if (!settings.DismissedAnnouncementIds.Contains(announcementId, StringComparer.Ordinal))
            {
                settings.DismissedAnnouncementIds.Add(announcementId);
                if (settings.DismissedAnnouncementIds.Count > 100)
                    settings.DismissedAnnouncementIds.RemoveRange(0, settings.DismissedAnnouncementIds.Count - 100);
                Engine.SettingsService.SaveSettings();
            }
        }

        private void StopServerAnnouncements()
        {
            Engine.Signaling.AnnouncementsPushed -= OnServerAnnouncementsPushed;
            // Cancelling first aborts a pending fetch and makes already dispatched callbacks
            // return early.
            _announcementLifetime.Cancel();
            var announcementWindow = _activeAnnouncementWindow;
            // The fields are cleared before ForceClose so the window's Closed handler fails its
            // ReferenceEquals check; any TryShowNextServerAnnouncement it triggers returns because
            // the lifetime is already cancelled.
            _activeAnnouncementWindow = null;
            _activeAnnouncement = null;
            _pendingAnnouncements.Clear();
            _queuedAnnouncementIds.Clear();
            announcementWindow?.ForceClose();
            _announcementLifetime.Dispose();
        }

        private void InitializeRemoteChat()
        {
            // Subscribed from OnLaunched once the main window exists; ShutdownRemoteChat removes
            // both handlers when the main window closes.
            Engine.RemoteChat.WindowPopupRequested += OnRemoteChatWindowPopupRequested;
            Engine.RemoteChat.SessionDestroyed += OnRemoteChatSessionDestroyed;
        }

        private void ShutdownRemoteChat()
        {
            Engine.RemoteChat.WindowPopupRequested -= OnRemoteChatWindowPopupRequested;
            Engine.RemoteChat.SessionDestroyed -= OnRemoteChatSessionDestroyed;
            CloseAndDestroyRemoteChatWindowOnUi();
        }

        /// <summary>
        /// The event arguments are not used; every request shows or brings forward the single chat
        /// window.
        /// </summary>
        private void OnRemoteChatWindowPopupRequested(ChatWindowPopupEventArgs args)
        {
            var dispatcherQueue = MainWindowInstance?.DispatcherQueue;
            if (dispatcherQueue == null)
                return;

            dispatcherQueue.TryEnqueue(() =>
            {
                ShowOrActivateRemoteChatWindow();
            });
        }

        private void OnRemoteChatSessionDestroyed()
        {
            var dispatcherQueue = MainWindowInstance?.DispatcherQueue;
            if (dispatcherQueue == null)
            {
                // With no dispatcher to marshal to, the window is closed on the calling thread.
                CloseAndDestroyRemoteChatWindowOnUi();
                return;
            }

            dispatcherQueue.TryEnqueue(CloseAndDestroyRemoteChatWindowOnUi);
        }

        private void ShowOrActivateRemoteChatWindow()
        {
            // No window is opened unless a chat session is active and the peer supports chat.
            if (!Engine.RemoteChat.IsSessionActive || !Engine.RemoteChat.IsChatSupportedByPeer)
                return;

            // An existing window is reused; if refreshing or foregrounding it throws, the
            // reference is dropped and a new window is built below.
            if (_remoteChatWindow != null)
            {
                try
                {
                    _remoteChatWindow.RefreshHeaderIdentity();
                    _remoteChatWindow.BringToForeground();
                    return;
                }
                catch
                {
                    _remoteChatWindow = null;
                }
            }

            try
            {
                var requestedTheme = (MainWindowInstance?.Content as FrameworkElement)?.ActualTheme;
                var win = new Views.RemoteChatWindow(Engine.RemoteChat, requestedTheme);
                _remoteChatWindow = win;
                win.Closed += (_, _) =>
                {
                    if (ReferenceEquals(_remoteChatWindow, win))
                        _remoteChatWindow = null;
                };
                win.BringToForeground();
            }
            catch (Exception ex)
            {
                Engine.Logging.Warn("Failed to open remote chat window: " + ex.GetType().Name);
                _remoteChatWindow = null;
            }
        }

        internal void CloseAndDestroyRemoteChatWindowOnUi()
        {
            // The field is cleared before closing so the window's Closed handler leaves it alone;
            // close failures are swallowed.
            var w = _remoteChatWindow;
            _remoteChatWindow = null;
            if (w == null)
                return;

            try
            {
                w.ForceDestroyAndClose();
                return;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Opens chat through the engine and, on failure, maps the reason code to a localized
        /// message, with unknown or null reasons treated as no session. The message goes to the
        /// toast callback if one is given, otherwise to a dialog on the fallback root, otherwise
        /// nowhere.
        /// </summary>
        internal async Task OpenRemoteChatFromControlMenuAsync(Action<string>? showToast = null, XamlRoot? fallbackDialogRoot = null)
        {
            var (ok, reason) = await Engine.RemoteChat.OpenChatAsync(false);
            if (ok)
                return;

            string message = reason switch
            {
                "LOCAL_DISABLED" => LocalizationService.GetString("Chat_ErrLocalDisabled"),
                "UNSUPPORTED_PLATFORM" => LocalizationService.GetString("Chat_ErrUnsupportedPlatform"),
                _ => LocalizationService.GetString("Chat_ErrNoSession"),
            };

            if (showToast != null)
            {
                showToast(message);
                return;
            }

            if (fallbackDialogRoot != null)
            {
                try
                {
                    var dlg = new ContentDialog
                    {
                        XamlRoot = fallbackDialogRoot,
                        RequestedTheme = (MainWindowInstance?.Content as FrameworkElement)?.ActualTheme ?? ElementTheme.Default,
                        Title = LocalizationService.GetString("Chat_WindowTitle"),
                        Content = message,
                        CloseButtonText = LocalizationService.GetString("Dialog_Ok"),
                    };
                    await dlg.ShowAsync();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// A null result means no update. On cancellation or an HTTP or JSON error the assignment
        /// is skipped and the previous _pendingUpdate stays in place; the show attempt runs either
        /// way.
        /// </summary>
        private async Task CheckForUpdateAsync()
        {
            if (_checkingForUpdate || _updateLifetime.IsCancellationRequested)
                return;
            _checkingForUpdate = true;
            try { _pendingUpdate = await UpdateService.CheckAsync(GetUpdateEndpoint(), AppVersionInfo.Current, _updateLifetime.Token); }
            catch (OperationCanceledException) { }
            catch (Exception ex) when (ex is HttpRequestException or JsonException) { Engine.Logging.Info("Update check failed: " + ex.GetType().Name); }
            finally { _checkingForUpdate = false; }
            TryShowUpdateAnnouncement();
        }

        /// <summary>
        /// Marshalled to the UI thread: remote control starting closes any update prompt, and any
        /// other state change re-checks the server so a prompt can appear once the session ends.
        /// </summary>
        private void OnUpdateSessionStateChanged() => MainWindowInstance?.DispatcherQueue.TryEnqueue(() =>
        {
            if (_updateLifetime.IsCancellationRequested)
                return;
            if (IsRemoteControlInProgress)
                CloseUpdateAnnouncement();
            else
                _ = CheckForUpdateAsync();
        });

        private void TryShowUpdateAnnouncement()
        {
            var window = MainWindowInstance;
            var release = _pendingUpdate;
            // A release shows automatically only once: after its version is stored in
            // LastAnnouncedUpdateVersion it is skipped here, though the manual check still shows
            // it.
            if (release == null || _updateWindow != null || _updateLifetime.IsCancellationRequested || IsRemoteControlInProgress
                    || RestartRequested || Volatile.Read(ref _executingRestart) != 0 || window?.AppWindow.IsVisible != true
                    || Engine.SettingsService.Settings.LastAnnouncedUpdateVersion == release.Version)
                return;
            ShowUpdateWindow(release);
        }

        /// <summary>
        /// Skips the in-progress guard, the visibility check and the already-announced check.
        /// Returns UpToDate for no release, Available if the window opened or was re-activated, and
        /// Failed on cancellation, network or JSON errors, or display failure.
        /// </summary>
        internal async Task<ManualUpdateResult> CheckForUpdateManuallyAsync()
        {
            if (_updateLifetime.IsCancellationRequested)
                return ManualUpdateResult.Failed;
            try
            {
                var release = await UpdateService.CheckAsync(GetUpdateEndpoint(), AppVersionInfo.Current, _updateLifetime.Token);
                _pendingUpdate = release;
                return release == null ? ManualUpdateResult.UpToDate
                    : ShowUpdateWindow(release) ? ManualUpdateResult.Available : ManualUpdateResult.Failed;
            }
            catch (OperationCanceledException) { return ManualUpdateResult.Failed; }
            catch (Exception ex) when (ex is HttpRequestException or JsonException)
            {
                Engine.Logging.Info("Manual update check failed: " + ex.GetType().Name);
                return ManualUpdateResult.Failed;
            }
        }

        private Uri GetUpdateEndpoint()
        {
            var lang = Uri.EscapeDataString(LocalizationService.ActiveLanguage);
            // Only arm64 and x64 are reported; any other process architecture is sent as x64.
            var arch = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64";
            return new Uri(Engine.AccountService.GetServiceBaseUri(), "/api/update?platform=windows&arch=" + arch + "&lang=" + lang);
        }

        private bool ShowUpdateWindow(UpdateRelease release)
        {
            // An open window is only re-activated, and the announced version is left unchanged.
            if (_updateWindow != null)
            {
                try { _updateWindow.Activate(); return true; }
                catch { return false; }
            }
            try
            {
                var theme = (MainWindowInstance?.Content as FrameworkElement)?.ActualTheme;
                var window = new Views.UpdateAnnouncementWindow(release, theme);
                _updateWindow = window;
                // Subscribed before the remote-control check so the window is tracked even if it
                // is closed straight away.
                window.Closed += (_, _) => { if (ReferenceEquals(_updateWindow, window)) _updateWindow = null; };
                if (IsRemoteControlInProgress) { CloseUpdateAnnouncement(); return false; }
                window.Activate();
                // Recorded only after a successful Activate, so a release suppressed by remote
                // control or an error can still be announced later.
                Engine.SettingsService.Settings.LastAnnouncedUpdateVersion = release.Version;
                Engine.SettingsService.SaveSettings();
                return true;
            }
            catch (Exception ex) { CloseUpdateAnnouncement(); Engine.Logging.Warn("Update announcement failed: " + ex.GetType().Name); return false; }
        }

        private void CloseUpdateAnnouncement()
        {
            var announcement = _updateWindow;
            if (announcement == null)
                return;
            // Cleared before Close so the window's Closed handler sees no match.
            _updateWindow = null;
            try { announcement.Close(); } catch (Exception ex) { Engine.Logging.Warn("Closing the update announcement failed: " + ex.GetType().Name); }
        }

        private void StopUpdateAnnouncements()
        {
            // Cancel, then close the prompt, then dispose, so an in-flight check ends and no new
            // prompt opens during teardown.
            _updateLifetime.Cancel();
            CloseUpdateAnnouncement();
            _updateLifetime.Dispose();
        }

        /// <summary>
        /// Restarts the application to apply a new language. While a remote control session
        /// is active, the restart is deferred until the session ends.
        /// </summary>
        public LanguageRestartAction RequestLanguageRestart(string targetLanguage)
        {
            // Resolving first means requesting the language already active clears any deferred
            // restart and does nothing.
            var resolved = LocalizationService.ResolveLanguage(targetLanguage);
            if (string.Equals(resolved, LocalizationService.ActiveLanguage, StringComparison.OrdinalIgnoreCase))
            {
                Interlocked.Exchange(ref _pendingLanguageRestart, 0);
                return LanguageRestartAction.None;
            }

            if (IsRemoteControlInProgress)
            {
                // TryExecutePendingRestartIfIdle runs the deferred restart on a remote session
                // state change or when the remote window closes.
                Interlocked.Exchange(ref _pendingLanguageRestart, 1);
                Engine?.Logging.Info("Deferred language restart to '" + resolved + "' until active remote control session ends");
                return LanguageRestartAction.DeferredUntilSessionEnds;
            }

            Interlocked.Exchange(ref _pendingLanguageRestart, 0);
            Engine?.Logging.Info("Scheduling clean application restart to apply language '" + resolved + "'");
            // The restart starts after a 140 ms delay.
            ScheduleRestartNow(140);
            return LanguageRestartAction.RestartingNow;
        }

        private void OnRemoteSessionStateChanged()
        {
            // Called from the coordinator's event, which may not be on the UI thread; the
            // announcement step is therefore dispatched explicitly.
            TryExecutePendingRestartIfIdle();
            OnUpdateSessionStateChanged();
            MainWindowInstance?.DispatcherQueue.TryEnqueue(TryShowNextServerAnnouncement);
        }

        private void TryExecutePendingRestartIfIdle()
        {
            if (Volatile.Read(ref _pendingLanguageRestart) == 0)
                return;
            if (IsRemoteControlInProgress)
                return;

            // The compare-exchange lets only one caller consume the flag when a state change and a
            // window close race; the other sees 0 and does nothing.
            if (Interlocked.CompareExchange(ref _pendingLanguageRestart, 0, 1) == 1)
            {
                Engine?.Logging.Info("Remote control session ended; executing pending language restart");
                ScheduleRestartNow(260);
            }
        }

        private void ScheduleRestartNow(int delayMs)
        {
            // Only the first caller schedules; later calls return while a restart is in progress,
            // and the flag also holds back update prompts and announcements.
            if (Interlocked.Exchange(ref _executingRestart, 1) != 0)
                return;

            _ = Task.Run(async () =>
            {
                try
                {
                    // The delay runs on the thread pool, then the restart is marshalled to the UI
                    // thread; no dispatcher, a failed enqueue or any exception falls back to
                    // exiting directly.
                    if (delayMs > 0) await Task.Delay(delayMs);
                    var dispatcher = MainWindowInstance?.DispatcherQueue;
                    if (dispatcher != null)
                    {
                        if (!dispatcher.TryEnqueue(ExecuteRestartOnUiThread))
                            ExecuteRestartFallback();
                    }
                    else
                    {
                        ExecuteRestartFallback();
                    }
                }
                catch
                {
                    ExecuteRestartFallback();
                }
            });
        }

        private void ExecuteRestartOnUiThread()
        {
            // Remote control may have started during the delay, so the restart is re-armed as
            // pending and the executing flag cleared, letting a later idle check schedule it
            // again.
            if (IsRemoteControlInProgress)
            {
                Interlocked.Exchange(ref _pendingLanguageRestart, 1);
                Interlocked.Exchange(ref _executingRestart, 0);
                return;
            }

            // Once set, RestartRequested holds back further prompts. The watchdog below runs the
            // fallback if the process is still alive after 1.5 s, which relaunches the executable
            // and forces exit.
            Interlocked.Exchange(ref _restartRequested, 1);
            _ = Task.Run(async () =>
            {
                await Task.Delay(1500);
                ExecuteRestartFallback();
            });

            // Each shutdown step has its own try so one failure does not skip the rest;
            // UnregisterKey releases this instance's AppInstance key before it exits.
            try { AppInstance.GetCurrent().UnregisterKey(); } catch { }
            try { CloseAndDestroyRemoteChatWindowOnUi(); _activeRemoteWindow?.Close(); } catch { }
            try { MainWindowInstance?.ForceExit(); } catch { }
            try { Engine?.Dispose(); } catch { }
            try { Exit(); } catch { }
        }

        /// <summary>
        /// Static so it can run without the UI; it sets the restart flag, releases the instance
        /// key, disposes the engine, tries one relaunch and ends the process with code 0.
        /// </summary>
        private static void ExecuteRestartFallback()
        {
            Interlocked.Exchange(ref _restartRequested, 1);
            try { Microsoft.Windows.AppLifecycle.AppInstance.GetCurrent().UnregisterKey(); } catch { }
            try { Engine?.Dispose(); } catch { }
            LaunchRestartProcessOnce();
            Environment.Exit(0);
        }

        internal static void LaunchRestartProcessOnce()
        {
            // Once-guarded for the whole process; if no executable path is found the flag stays
            // set, so no later call retries.
            if (Interlocked.Exchange(ref _restartProcessLaunched, 1) != 0)
                return;
            var exePath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(exePath))
            {
                try { exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName; } catch { }
            }
            if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
                return;
            // The new process gets the current process id after --wait-pid.
            var args = "restart --wait-pid " + Environment.ProcessId;
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = args,
                    WorkingDirectory = AppContext.BaseDirectory,
                    UseShellExecute = true,
                };
                Process.Start(psi);
            }
            catch
            {
                // If shell execution fails, the same launch is tried once more without the shell;
                // a second failure is ignored.
                try
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = exePath,
                        Arguments = args,
                        WorkingDirectory = AppContext.BaseDirectory,
                        UseShellExecute = false,
                    };
                    Process.Start(psi);
                }
                catch
                {
                }
            }
        }

        private Task<bool> SolveRemoteCaptchaOnUiAsync(AccountChallengeInfo challenge)
        {
            // Continuations run asynchronously, so code awaiting this task does not run inline
            // inside TrySetResult on the UI thread. The result is false when there is no
            // dispatcher, the challenge throws, or it returns no successful result.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var dq = MainWindowInstance?.DispatcherQueue;
            if (dq == null)
            {
                tcs.TrySetResult(false);
                return tcs.Task;
            }
            dq.TryEnqueue(async () =>
            {
                try
                {
                    var result = await Views.CloudCaptchaWindow.ShowChallengeAsync<object>(Engine.AccountService, challenge);
                    tcs.TrySetResult(result != null && result.Ok);
                }
                catch
                {
                    tcs.TrySetResult(false);
                }
            });
            return tcs.Task;
        }

        private Task LaunchRemoteSessionWindowAsync(RemoteSessionLaunchArgs launchArgs)
        {
            // The task completes when the session window closes, and faults if there is no
            // dispatcher or the window cannot be created.
            var tcs = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
            var dq = MainWindowInstance?.DispatcherQueue;
            if (dq == null)
            {
                tcs.TrySetException(new InvalidOperationException("Main UI DispatcherQueue unavailable"));
                return tcs.Task;
            }
            dq.TryEnqueue(() =>
            {
                try
                {
                    // Only one remote session window at a time: the old one is closed first, and
                    // its Closed handler then finds the field changed and only completes its own
                    // task.
                    if (_activeRemoteWindow != null)
                    {
                        try { _activeRemoteWindow.Close(); } catch { }
                        _activeRemoteWindow = null;
                    }
                    var win = new Views.RemoteSessionWindow(launchArgs);
                    _activeRemoteWindow = win;
                    win.Closed += (_, _) =>
                    {
                        if (ReferenceEquals(_activeRemoteWindow, win))
                            _activeRemoteWindow = null;
                        // Closing the window completes the launch task, then runs any deferred
                        // language restart and retries the update prompt, both of which were held
                        // back during remote control.
                        tcs.TrySetResult(null);
                        TryExecutePendingRestartIfIdle();
                        TryShowUpdateAnnouncement();
                    };
                    win.Activate();
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            });
            return tcs.Task;
        }

        // Marks the exception handled, reports it and exits the process.
        private void OnAppUnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
        {
            e.Handled = true;
            // Startup is reported as true when the failure happened before the main window was
            // created, and the process then exits with code -1.
            Program.ReportFatalError("WinUI.UnhandledException", e.Exception, showDialog: true, startup: MainWindowInstance == null);
            Environment.Exit(-1);
        }
    }
}
