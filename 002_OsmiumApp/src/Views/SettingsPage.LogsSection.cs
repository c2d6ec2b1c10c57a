/*
 * Runs the log and file-transfer cleanup behind the Logs section and opens the log folder. Each
 * clear runs on the thread pool, and its result is shown in LangRestartBar. Its button stays
 * disabled until the work ends, and the finally block turns it back on even if the work throws.
 * The native virtual display driver uninstall is also wrapped here.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Streams;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Osmium.Core.Interop;
using Osmium.Core.Services;
using Osmium.App.Services;
using Windows.System;

namespace Osmium.App.Views;

public sealed partial class SettingsPage
{
    /// <summary>
    /// Passes the native uninstall call's int result back unchanged.
    /// </summary>
    private static int UninstallVirtualDisplayDriverNative()
    {
        return Osmium.Core.Interop.NativeMethods.Osmium_UninstallVirtualDisplayDriver();
    }

    private async void ClearLogsBtn_Click(object sender, RoutedEventArgs e)
    {
        // Disabling first stops a second click from starting a clear that overlaps this one.
        ClearLogsBtn.IsEnabled = false;
        try
        {
            (int clearedFiles, long clearedBytes) = await Task.Run<(int, long)>(App.Engine.Logging.ClearLogs);
            // The size label is refreshed before the message so both show the state after the
            // clear.
            await RefreshLocalLogSizeAsync();
            LangRestartBar.Severity = InfoBarSeverity.Success;
            // Either count being nonzero picks the formatted message; (0, 0) means nothing was
            // there and shows the empty message.
            LangRestartBar.Message = clearedFiles > 0 || clearedBytes > 0L
                ? LocalizationService.Format("Set_LocalLogsClearedFmt", clearedFiles.ToString(), FormatByteSize(clearedBytes))
                : LocalizationService.GetString("Set_LocalLogsEmpty");
            LangRestartBar.IsOpen = true;
        }
        finally
        {
            ClearLogsBtn.IsEnabled = true;
        }
    }

    /// <summary>Bytes as B, KB, MB or GB (binary units), for example 1536 gives "1.5 KB".</summary>
    private static string FormatByteSize(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:F1} KB",
        < 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024):F1} MB",
        _ => $"{bytes / (1024.0 * 1024 * 1024):F2} GB",
    };

    /// <summary>Opens the log folder (LoggingService, &lt;data&gt;\logs) in the shell.</summary>
    private void OpenLogDirBtn_Click(object sender, RoutedEventArgs e)
    {
        var dir = App.Engine.Logging.LogDirectory;
        // Creating the folder first means the shell can open it even before any log has been
        // written; this does nothing when the folder already exists.
        Directory.CreateDirectory(dir);
        OpenExternalUrl(dir);
    }

    /// <summary>Clears the file-transfer staging folder (%TEMP%\OsmiumFileTransfer).</summary>
    private async void ClearTransferCacheBtn_Click(object sender, RoutedEventArgs e)
    {
        ClearTransferCacheBtn.IsEnabled = false;
        try
        {
            // The returned byte count feeds FormatByteSize, for example 3145728 bytes gives "3.0
            // MB".
            var clearedBytes = await Task.Run(WindowsClipboardHelper.ClearAllStagingCache);
            LangRestartBar.Severity = InfoBarSeverity.Success;
            LangRestartBar.Message = LocalizationService.Format("Set_TransferCacheClearedFmt", FormatByteSize(clearedBytes));
            LangRestartBar.IsOpen = true;
        }
        finally
        {
            ClearTransferCacheBtn.IsEnabled = true;
        }
    }
}
