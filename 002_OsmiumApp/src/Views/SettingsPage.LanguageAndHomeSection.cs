using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Osmium.Core.Interop;
using Osmium.Core.Services;
using Osmium.App.Services;

namespace Osmium.App.Views;

public sealed partial class SettingsPage
{
}
