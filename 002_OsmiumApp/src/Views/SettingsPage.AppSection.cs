using System.Net.Http;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Osmium.Core.Models;
using Osmium.App.Services;

namespace Osmium.App.Views;

public sealed partial class SettingsPage
{
}
