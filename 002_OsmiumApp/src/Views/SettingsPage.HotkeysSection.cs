using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Osmium.Core.Models;
using Osmium.Core.Services;
using Osmium.App.Services;
using Windows.System;

namespace Osmium.App.Views;

public sealed partial class SettingsPage
{
}
