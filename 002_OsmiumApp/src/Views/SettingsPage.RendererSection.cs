using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Osmium.Core.Services;

namespace Osmium.App.Views;

public sealed partial class SettingsPage
{
}
