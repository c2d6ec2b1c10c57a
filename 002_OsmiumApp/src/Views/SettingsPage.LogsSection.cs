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
    private static int UninstallVirtualDisplayDriverNative()
    {
        return Osmium.Core.Interop.NativeMethods.Osmium_UninstallVirtualDisplayDriver();
    }

    /// <summary>
    /// Disables the button for the whole run so a second click cannot start an overlapping clear;
    /// the finally block re-enables it even if clearing or refreshing throws.
    /// </summary>
    private async void ClearLogsBtn_Click(object sender, RoutedEventArgs e)
    {
        ClearLogsBtn.IsEnabled = false;
        try
        {
            (int clearedFiles, long clearedBytes) = await Task.Run<(int, long)>(App.Engine.Logging.ClearLogs);
            await RefreshLocalLogSizeAsync();
            LangRestartBar.Severity = InfoBarSeverity.Success;
            // When nothing was removed (both counts are zero), an "already empty" message is shown
            // instead of reporting zero files.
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
}
