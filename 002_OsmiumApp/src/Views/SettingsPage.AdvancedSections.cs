using Windows.Graphics;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Controls.AnimatedVisuals;
using Windows.ApplicationModel.DataTransfer;
using Osmium.Core.Interop;
using Osmium.Core.Models;
using Osmium.Core.Services;
using Osmium.App.Helpers;
using Osmium.App.Services;

namespace Osmium.App.Views;

public sealed partial class SettingsPage
{
}
