using System;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.System;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Automation.Peers;
using Osmium.Core.Models;
using Osmium.Core.Services;
using Osmium.Core.Interop;
using Osmium.App.Services;
using Osmium.App.Helpers;


namespace Osmium.App.Views;

public sealed partial class SettingsPage
{
#if OSMIUM_SETTINGS_REPEAT
    // Kept out of the build: repeats StreamGpuMatch (SettingsPage.StreamSection), which the GPU
    // combos use.
    /// <summary>
    /// Captures the chosen GPU id for a predicate; the match ignores case, so ids differing only in
    /// letter case count as the same GPU.
    /// </summary>
    private sealed class SignInGpuMatch
    {
        public string selectedId;

        internal bool Matches(OsmiumGpuInfo g)
        {
            return string.Equals(g.Id, this.selectedId, StringComparison.OrdinalIgnoreCase);
        }
    }
#endif
}
