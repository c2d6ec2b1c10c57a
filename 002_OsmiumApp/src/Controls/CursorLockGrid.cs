using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;

namespace Osmium.App.Controls;

/// <summary>A Grid whose pointer cursor can be set from outside (UIElement.ProtectedCursor).</summary>
public partial class CursorLockGrid : Grid
{
    public InputCursor? CustomCursor
    {
        get => ProtectedCursor;
        set => ProtectedCursor = value;
    }
}
