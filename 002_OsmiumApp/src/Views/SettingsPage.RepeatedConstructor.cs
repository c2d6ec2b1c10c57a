/*
 * Makes SettingsPage a Page and builds its XAML-named controls, which every handler in the other
 * parts of the class uses.
 */
using Windows.Storage;
using Windows.Storage.Pickers;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Osmium.Core.Interop;
using Osmium.App.Helpers;
using Osmium.App.Services;
using Osmium.Core.Services;
using Osmium.Core.Models;

namespace Osmium.App.Views;

public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// InitializeComponent must run before any handler touches a named control.
    /// </summary>
    public SettingsPage() { this.InitializeComponent(); }
}
