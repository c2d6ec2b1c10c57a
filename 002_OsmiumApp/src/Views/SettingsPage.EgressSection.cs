using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Osmium.Core.Services;
using Osmium.App.Helpers;
using Osmium.App.Services;

namespace Osmium.App.Views;

public sealed partial class SettingsPage
{
}
