/*
 * Entry point for the Osmium process, which runs either as a headless helper or as the WinUI
 * desktop app. Main first checks the arguments for service and maintenance switches; the first
 * match runs, sets the exit code and ends the process without any UI. Otherwise it waits for a
 * predecessor named by --wait-pid, claims the single-instance key, and coordinates with a
 * background service host through shared named events and a desktop UI mutex before starting XAML.
 * After Start returns, a requested restart releases the key and the engine and launches a
 * successor. Fatal errors flow through ReportFatalError, which logs once per process and may show
 * a native message box.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Dispatching;
using Microsoft.Windows.AppLifecycle;
using Windows.ApplicationModel.Activation;
using WinRT;
using Osmium.App;
using Osmium.Core.Services;
using Osmium.Core.Interop;
using Osmium.App.Services;

namespace Osmium.App
{
   public static class Program
   {
      /// <summary>
      /// Used both as the AppInstance single-instance key and as the folder name under
      /// LocalApplicationData for crash logs.
      /// </summary>
      internal const string SingleInstanceKey = "Osmium";

      /// <summary>
      /// Win32 MessageBox style flags, OR-ed together in ReportFatalError to give an OK button with
      /// an error icon.
      /// </summary>
      private const uint MbOk = 0x00000000;
      private const uint MbIconError = 0x00000010;

      /// <summary>
      /// True when any argument equals --startup, ignoring case. It is set before XAML starts, so
      /// App can read it, and it changes how the service host is asked to yield.
      /// </summary>
      internal static bool LaunchedAtStartup { get; private set; }

      [STAThread]
      static void Main(string[] args)
      {
         // Read by the unhandled-exception handler: while the headless argument handling
         // runs, interactive is still false and no error dialog is shown.
         bool interactive = false;
         // Shows a dialog only once the interactive phase has begun. startup is true while no main
         // window exists, which selects the startup log file and startup titles.
         AppDomain.CurrentDomain.UnhandledException += (_, e) =>
         {
            if (e.ExceptionObject is Exception ex)
            {
               ReportFatalError("AppDomain.UnhandledException", ex, interactive,
                  interactive && App.MainWindowInstance == null);
            }
         };
         // Marks the exception observed and only appends it to crash.log. Because it bypasses
         // ReportFatalError, it neither shows a dialog nor uses up the one-time report slot.
         TaskScheduler.UnobservedTaskException += (_, e) =>
         {
            e.SetObserved();
            WriteCrashLog("TaskScheduler.UnobservedTaskException", e.Exception, startup: false);
         };

         try
         {
            // When a headless switch matched, its result becomes the process exit code and none of
            // the single-instance or UI logic runs.
            if (HandleHeadlessServiceArgs(args, out int exitCode))
            {
               Environment.ExitCode = exitCode;
               return;
            }
         }
         catch (Exception ex)
         {
            ReportFatalError("HeadlessService", ex, showDialog: false, startup: false);
            // A non-zero HResult is used as the exit code, otherwise 1, so a failure never exits
            // with 0.
            Environment.ExitCode = ex.HResult != 0 ? ex.HResult : 1;
            return;
         }

         interactive = true;
         // Runs before the instance key is claimed, so a relaunch can wait up to 4 s for its
         // predecessor to release it.
         WaitForPreviousProcessExit(args);
         LaunchedAtStartup = args != null && args.Any(a =>
            string.Equals(a, "--startup", StringComparison.OrdinalIgnoreCase));

         try
         {
            // These variables are set in this process's environment before any COM wrapper or
            // WinUI initialization takes place.
            Environment.SetEnvironmentVariable(
               "MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY",
               AppContext.BaseDirectory);
            Environment.SetEnvironmentVariable(
               "MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY_PID",
               Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // CsWinRT wrapper support must be initialized before the first WinRT call, such as
            // AppInstance below.
            ComWrappersSupport.InitializeComWrappers();

            // Single-instance gate: a second launch activates the existing instance.
            // A deliberate restart instead keeps trying to take the key itself so the
            // relaunch replaces the previous instance.
            bool isRestart = args != null && args.Any(a =>
               string.Equals(a, "restart", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(a, "--wait-pid", StringComparison.OrdinalIgnoreCase));

            bool registered = false;
            if (isRestart)
            {
               // At most 50 attempts 100 ms apart, about 5 s. After each failed attempt
               // UnregisterKey is called on the returned instance. If every attempt fails, control
               // falls through to the normal gate below.
               for (int attempt = 0; attempt < 50; attempt++)
               {
                  var regAttempt = AppInstance.FindOrRegisterForKey(SingleInstanceKey);
                  if (regAttempt.IsCurrent)
                  {
                     registered = true;
                     break;
                  }
                  regAttempt.UnregisterKey();
                  Thread.Sleep(100);
               }
            }

            // Normal path: if another process owns the key, this launch's activation arguments are
            // forwarded to it. Wait blocks until the forwarding completes, and then this process
            // returns without showing UI.
            if (!registered)
            {
               var main = AppInstance.FindOrRegisterForKey(SingleInstanceKey);
               if (!main.IsCurrent)
               {
                  var activationArgs = AppInstance.GetCurrent().GetActivatedEventArgs();
                  main.RedirectActivationToAsync(activationArgs).AsTask().Wait();
                  return;
               }
            }

            // Only once THIS process is the primary instance: ask a streaming service host
            // to yield and wait for it. No-op when streaming is inactive.
            if (LaunchedAtStartup && ServiceAutoStartHelper.IsServiceHostStreaming())
            {
               ServiceAutoStartHelper.SignalServiceHostYield(false);
               // Polls every 500 ms with no timeout until the host stops streaming.
               while (ServiceAutoStartHelper.IsServiceHostStreaming())
                  Thread.Sleep(500);
            }

            // Held by the using declaration for the rest of Main, including the whole XAML message
            // loop, and released only when Main exits.
            using var desktopUiMutex = ServiceAutoStartHelper.AcquireDesktopUiActiveMutex();
            if (desktopUiMutex == null)
               return; // Another UI instance started while we waited for the SCM host to exit.

            // UI present again: ask the SCM host to yield if auto-start is enabled.
            // A launch at startup passes false, any other launch true.
            if (ServiceAutoStartHelper.IsServiceAutoStartEnabled())
            {
               ServiceAutoStartHelper.SignalServiceHostYield(!LaunchedAtStartup);
               // A fixed 600 ms pause gives the host time to react before the UI starts.
               Thread.Sleep(600);
            }

            // Start blocks until the application exits. The callback runs on the UI thread and
            // installs a DispatcherQueue synchronization context before App is constructed, so
            // awaits in App resume on that thread.
            Microsoft.UI.Xaml.Application.Start((p) =>
            {
               var context = new DispatcherQueueSynchronizationContext(
                  DispatcherQueue.GetForCurrentThread());
               SynchronizationContext.SetSynchronizationContext(context);
               new App();
            });

            // Restart requested: once Start has returned, release the key and the engine,
            // launch the successor and exit.
            if (App.RestartRequested)
            {
               // Each step swallows its own failure, so a failed unregister or dispose cannot stop
               // the successor from being launched.
               try { AppInstance.GetCurrent().UnregisterKey(); } catch { }
               // Dispose the engine before the successor starts.
               try { App.Engine?.Dispose(); } catch { }
               App.LaunchRestartProcessOnce();
               // Ends the process at once with code 0, even if foreground threads are still
               // running.
               Environment.Exit(0);
            }
         }
         catch (Exception ex)
         {
            // startup is true while no main window exists, which selects startup_crash.log and the
            // startup wording in the dialog.
            ReportFatalError("Program.Main", ex, showDialog: true,
               startup: App.MainWindowInstance == null);
            Environment.ExitCode = ex.HResult != 0 ? ex.HResult : 1;
         }
      }

      /// <summary>
      /// Needs at least a flag and a value. Only the first --wait-pid whose value parses to a
      /// positive id other than this process's own is honored, and the wait is capped at 4000 ms.
      /// Lookup errors, such as the process having already exited, are ignored. Example:
      /// ["restart", "--wait-pid", "1234"] waits on process 1234.
      /// </summary>
      private static void WaitForPreviousProcessExit(string[] args)
      {
         if (args == null || args.Length < 2)
            return;
         for (int i = 0; i < args.Length - 1; i++)
         {
            if (!string.Equals(args[i], "--wait-pid", StringComparison.OrdinalIgnoreCase) ||
                !int.TryParse(args[i + 1], out int pid) || pid <= 0 ||
                pid == Environment.ProcessId)
               continue;
            try
            {
               using var previous = System.Diagnostics.Process.GetProcessById(pid);
               previous.WaitForExit(4000);
            }
            catch { }
            break;
         }
      }

      /// <summary>
      /// Arguments are scanned in order and the first recognized switch wins; all later switches
      /// are ignored. A false return means normal UI startup continues, with exitCode left at 0.
      /// </summary>
      private static bool HandleHeadlessServiceArgs(string[] args, out int exitCode)
      {
         exitCode = 0;
         if (args == null || args.Length == 0)
            return false;
         for (int i = 0; i < args.Length; i++)
         {
            if (string.Equals(args[i], "--service", StringComparison.OrdinalIgnoreCase))
            {
               // The supervisor is started before the native service runs and is disposed when
               // that call returns.
               using var boot = new ServiceBootHostSupervisor();
               boot.Start();
               exitCode = NativeMethods.Osmium_RunSystemService();
               return true;
            }
            if (string.Equals(args[i], "--service-host", StringComparison.OrdinalIgnoreCase))
            {
               // --data-dir overrides the service profile directory when present; GetArgValue
               // returns null when it is absent.
               string dataDir = GetArgValue(args, "--data-dir")
                  ?? ServiceAutoStartHelper.GetServiceProfileDirectory();
               exitCode = RunHeadlessServiceHost(dataDir);
               return true;
            }
            if (string.Equals(args[i], "--enable-boot-service", StringComparison.OrdinalIgnoreCase))
            {
               // Either value may be null if its flag is missing, and it is passed on unchanged.
               string dataDir = GetArgValue(args, "--data-dir");
               string ownerSid = GetArgValue(args, "--owner-sid");
               exitCode = ServiceAutoStartHelper.EnableServiceAutoStartElevated(dataDir, ownerSid)
                  ? 0 : 1;
               return true;
            }
            if (string.Equals(args[i], "--disable-boot-service", StringComparison.OrdinalIgnoreCase))
            {
               exitCode = ServiceAutoStartHelper.DisableServiceAutoStartElevated() ? 0 : 1;
               return true;
            }
            if (string.Equals(args[i], "--sas-once", StringComparison.OrdinalIgnoreCase))
            {
               exitCode = NativeMethods.Osmium_RunOneShotSasService();
               return true;
            }
            if (string.Equals(args[i], "--input-agent", StringComparison.OrdinalIgnoreCase))
            {
               exitCode = NativeMethods.Osmium_RunInputAgent();
               return true;
            }
            if (string.Equals(args[i], "--install-service", StringComparison.OrdinalIgnoreCase))
            {
               // The native result is read as a success flag: zero becomes exit code 1 and any
               // other value becomes 0. The same mapping applies to the driver and VDD switches
               // below.
               exitCode = NativeMethods.Osmium_InstallSystemService() == 0 ? 1 : 0;
               return true;
            }
            if (string.Equals(args[i], "--uninstall-service", StringComparison.OrdinalIgnoreCase))
            {
               exitCode = NativeMethods.Osmium_UninstallSystemService() == 0 ? 1 : 0;
               return true;
            }
            if (string.Equals(args[i], "--install-drivers", StringComparison.OrdinalIgnoreCase))
            {
               exitCode = NativeMethods.Osmium_InstallVirtualDrivers() == 0 ? 1 : 0;
               return true;
            }
            if (string.Equals(args[i], "--uninstall-drivers", StringComparison.OrdinalIgnoreCase))
            {
               exitCode = NativeMethods.Osmium_UninstallVirtualDrivers() == 0 ? 1 : 0;
               return true;
            }
            if (string.Equals(args[i], "--install-vdd", StringComparison.OrdinalIgnoreCase))
            {
               exitCode = NativeMethods.Osmium_InstallVirtualDisplayDriver() == 0 ? 1 : 0;
               return true;
            }
            if (string.Equals(args[i], "--uninstall-vdd", StringComparison.OrdinalIgnoreCase))
            {
               exitCode = NativeMethods.Osmium_UninstallVirtualDisplayDriver() == 0 ? 1 : 0;
               return true;
            }
            if (string.Equals(args[i], "--configure-wol", StringComparison.OrdinalIgnoreCase))
            {
               var result = WakeOnLanService.ConfigureLocalWindowsWol();
               exitCode = result.Success ? 0 : 1;
               return true;
            }
            if (string.Equals(args[i], "--restore-wol", StringComparison.OrdinalIgnoreCase))
            {
               var result = WakeOnLanService.RestoreLocalWindowsWol(
                  restoreDefaultsWhenUnknown: args.Any(a =>
                     string.Equals(a, "--force-default", StringComparison.OrdinalIgnoreCase)));
               exitCode = result.Success ? 0 : 1;
               return true;
            }
         }
         return false;
      }

      /// <summary>
      /// Returns the element after the first case-insensitive match of flagName, without validating
      /// it, so the value may itself be another flag. A flag in the last position is never matched,
      /// so ["--data-dir"] yields null.
      /// </summary>
      private static string GetArgValue(string[] args, string flagName)
      {
         for (int i = 0; i < args.Length - 1; i++)
         {
            if (string.Equals(args[i], flagName, StringComparison.OrdinalIgnoreCase))
               return args[i + 1];
         }
         return null;
      }

      /// <summary>
      /// Opens four named Global events shared with the UI process, mirrors session start and end
      /// into the streaming event, then polls the stop and yield conditions every 250 ms. Returns 1
      /// if engine initialization fails and 0 after a normal exit from the loop.
      /// </summary>
      private static int RunHeadlessServiceHost(string dataDir)
      {
         IntPtr stopEvt = ServiceAutoStartHelper.CreateSharedEvent(
            "Global\\OsmiumServiceHostStop", true, false);
         IntPtr yieldEvt = ServiceAutoStartHelper.CreateSharedEvent(
            "Global\\OsmiumServiceHostYield", true, false);
         IntPtr forceYieldEvt = ServiceAutoStartHelper.CreateSharedEvent(
            "Global\\OsmiumServiceHostForceYield", true, false);
         IntPtr streamingEvt = ServiceAutoStartHelper.CreateSharedEvent(
            "Global\\OsmiumServiceHostStreaming", true, false);
         try
         {
            // Cleared before the engine exists, so a stale signal left by an earlier host cannot
            // make the UI wait.
            ServiceAutoStartHelper.SetNativeEventState(streamingEvt, false);
            using var engine = new EngineService(dataDir, isServiceHostMode: true);
            // Publish whether a host session is streaming through the shared event.
            engine.Coordinator.HostSessionStarted += info =>
               ServiceAutoStartHelper.SetNativeEventState(streamingEvt, true);
            engine.Coordinator.HostSessionEnded += _ =>
               ServiceAutoStartHelper.SetNativeEventState(streamingEvt, false);
            if (!engine.Initialize())
               return 1;
            // Started without awaiting, so the polling loop begins at once.
            engine.AccountService.InitializeOnStartupAsync();
            while (true)
            {
               // Stop and forced yield end the host at once; a yield request or disabled
               // auto-start end it only while no session is streaming.
               if (ServiceAutoStartHelper.IsNativeEventSignaled(stopEvt) ||
                   ServiceAutoStartHelper.IsNativeEventSignaled(forceYieldEvt) ||
                   (ServiceAutoStartHelper.IsNativeEventSignaled(yieldEvt) &&
                    !engine.Coordinator.IsHostStreaming) ||
                   (!ServiceAutoStartHelper.IsServiceAutoStartEnabled() &&
                    !engine.Coordinator.IsHostStreaming))
                  break;
               Thread.Sleep(250);
            }
            // The finally block clears the event again, which also covers the early return on
            // failed initialization and any thrown exception. The engine is disposed before the
            // finally block runs.
            ServiceAutoStartHelper.SetNativeEventState(streamingEvt, false);
            return 0;
         }
         finally
         {
            ServiceAutoStartHelper.SetNativeEventState(streamingEvt, false);
            ServiceAutoStartHelper.CloseNativeHandle(stopEvt);
            ServiceAutoStartHelper.CloseNativeHandle(yieldEvt);
            ServiceAutoStartHelper.CloseNativeHandle(forceYieldEvt);
            ServiceAutoStartHelper.CloseNativeHandle(streamingEvt);
         }
      }

      /// <summary>
      /// Zero until the first fatal report; Interlocked.Exchange sets it to 1.
      /// </summary>
      private static int _reportedFatalError;

      [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode)]
      private static extern int MessageBox(IntPtr hWnd, string text, string caption, uint type);

      /// <summary>
      /// Surfaces a fatal/startup error (user dialog + crash log) without masking the
      /// real exception, so startup failures are diagnosable instead of "freezing".
      /// </summary>
      internal static void ReportFatalError(string stage, Exception ex, bool showDialog, bool startup)
      {
         // Only the first caller on any thread proceeds. Every later fatal error, from any stage,
         // is neither logged nor shown.
         if (Interlocked.Exchange(ref _reportedFatalError, 1) != 0)
            return;

         // The log is written before the dialog, so it exists even if the message box fails.
         string logPath = WriteCrashLog(stage, ex, startup);

         if (!showDialog)
            return;

         try
         {
            var sb = new StringBuilder();
            sb.AppendLine(startup
               ? SafeTrFormat("Startup_ErrorTitleFmt", "Osmium failed to start - {0}", stage)
               : SafeTrFormat("Crash_ErrorTitleFmt", "Osmium encountered an error ({0})", stage));
            sb.AppendLine();
            // The dialog shows only the type and message of the outer exception and its first
            // inner exception; full stack traces go only to the log.
            sb.AppendLine($"{ex.GetType().Name}: {ex.Message}");
            if (ex.InnerException != null)
               sb.AppendLine($"Inner: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}");
            if (!string.IsNullOrEmpty(logPath))
            {
               sb.AppendLine();
               sb.AppendLine(SafeTr("Startup_CrashLogSavedFmt", "Crash log saved to:"));
               sb.AppendLine(logPath);
            }

            var caption = startup
               ? SafeTr("Startup_ErrorCaption", "Osmium Startup Error")
               : SafeTr("Crash_ErrorCaption", "Osmium Error");
            // A zero window handle means the box has no owner, so it can be shown before any main
            // window exists.
            MessageBox(IntPtr.Zero, sb.ToString(), caption, MbOk | MbIconError);
         }
         catch { }
      }

      /// <summary>
      /// Resolve a localized string safely from the Program entry point, which can
      /// run before the localization service is initialized.
      /// </summary>
      private static string SafeTr(string key, string fallback)
      {
         try
         {
            // The fallback is used when the lookup throws, returns null or empty, or returns the
            // key itself, which is treated as a missing translation.
            var value = LocalizationService.GetString(key);
            return string.IsNullOrEmpty(value) || value == key ? fallback : value;
         }
         catch
         {
            return fallback;
         }
      }

      private static string SafeTrFormat(string key, string fallbackFmt, params object[] args)
      {
         // If the translated format is malformed, for example "{1}" with only one argument,
         // string.Format throws and the English fallback is formatted with the invariant culture
         // instead.
         var fmt = SafeTr(key, fallbackFmt);
         try { return string.Format(System.Globalization.CultureInfo.CurrentUICulture, fmt, args); }
         catch { return string.Format(System.Globalization.CultureInfo.InvariantCulture, fallbackFmt, args); }
      }

      /// <summary>
      /// Always writes the fatal error to disk so support can diagnose what actually
      /// happened even when the error dialog itself fails (e.g. early startup before the
      /// WinUI host is fully initialized).
      /// </summary>
      private static string WriteCrashLog(string stage, Exception ex, bool startup)
      {
         try
         {
            // The engine's log directory is preferred. Without an engine, a portable.dat file
            // beside the executable selects BaseDirectory\OsmiumData\logs; otherwise
            // LocalApplicationData\Osmium\logs is used.
            var logDir = App.Engine?.Logging.LogDirectory;
            if (logDir == null)
            {
               string portableMarker = Path.Combine(AppContext.BaseDirectory, "portable.dat");
               bool portable = File.Exists(portableMarker);
               logDir = Path.Combine(
                  portable
                     ? Path.Combine(AppContext.BaseDirectory, "OsmiumData")
                     : Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        SingleInstanceKey),
                  "logs");
            }

            Directory.CreateDirectory(logDir);
            var path = Path.Combine(logDir, startup ? "startup_crash.log" : "crash.log");

            var sb = new StringBuilder();
            // Each entry holds a timestamp, the stage, OS, architecture and runtime details, the
            // full exception text and an 80-dash separator. Entries are appended, so repeated
            // crashes accumulate in one file, written as UTF-8 without a BOM.
            sb.Append($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] Stage={stage}\n");
            sb.Append($"OS={Environment.OSVersion} | 64BitOS={Environment.Is64BitOperatingSystem} | " +
                      $"ProcessArch={System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}\n");
            sb.Append($"Framework={System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription}\n");
            sb.Append($"BaseDir={AppContext.BaseDirectory}\n");
            sb.Append($"Exception={ex}\n");
            sb.Append(new string('-', 80)).Append('\n');

            File.AppendAllText(path, sb.ToString(), new System.Text.UTF8Encoding(false));
            return path;
         }
         catch
         {
            try
            {
               // If the log directory cannot be written, it falls back to the temp folder. A null
               // return means no log exists, and the dialog then omits the path.
               var fallback = Path.Combine(
                  Path.GetTempPath(),
                  startup ? "Osmium_startup_crash.log" : "Osmium_crash.log");
               // Writes a single line with a round-trip timestamp using AppendAllText's default
               // encoding.
               File.AppendAllText(fallback, $"[{DateTime.Now:O}] {stage}: {ex}\n");
               return fallback;
            }
            catch
            {
               return null;
            }
         }
      }
   }
}
