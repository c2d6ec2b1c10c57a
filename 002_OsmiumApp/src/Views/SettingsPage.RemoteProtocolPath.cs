using System.Net.Http;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Automation;
using Osmium.Core.Services;
using Osmium.App.Services;

namespace Osmium.App.Views;

public sealed partial class SettingsPage
{
}
