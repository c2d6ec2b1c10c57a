using Windows.System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Osmium.Core.Models;
using Osmium.Core.Services;
using Osmium.App.Services;

using DrawingColor = System.Drawing.Color;

namespace Osmium.App.Views;

public sealed partial class SettingsPage
{
}
