using System.Text.Json;
using System.Numerics;
using Osmium.App.Controls;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Osmium.App.Services;
using Osmium.Core.Models;
using Osmium.Core.Services;

namespace Osmium.App.Views;

public sealed partial class AccountPage : Page
{
}
