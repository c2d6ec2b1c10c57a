/*
 * Draws a soft drop shadow with rounded corners behind a XAML element by attaching a composition
 * visual tree to it. The first Update for a host builds a white rounded rectangle and renders it
 * into a visual surface. That surface becomes the mask brush shared by two drop shadows, a wide
 * ambient one and a tight contact one. Later calls with the same host only resize the existing
 * visuals. Update has to be called again whenever the element's size, corner radius or theme
 * changes, because nothing here watches for those.
 */
using System.Numerics;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Hosting;

namespace Osmium.App.Helpers;

/// <summary>
/// Manages per-element DropShadow visuals for hero cards.
/// Creates a rounded-rect mask and attaches layered shadows as child visuals.
/// </summary>
public sealed class HeroCardShadowController
{
    /// <summary>
    /// _host is assigned only after the new tree is attached, so a build that throws partway
    /// through is retried on the next call.
    /// </summary>
    private UIElement? _host;
    private ContainerVisual? _rootVisual;
    private CompositionRoundedRectangleGeometry? _maskGeometry;
    private ShapeVisual? _maskVisual;
    private CompositionVisualSurface? _maskSurface;
    private SpriteVisual? _ambientVisual;
    private DropShadow? _ambientShadow;
    private SpriteVisual? _contactVisual;
    private DropShadow? _contactShadow;

    public void Update(UIElement host, double width, double height, float cornerRadius, bool isDark)
    {
        // A null host, or a zero or negative size, returns without touching any visuals built
        // earlier.
        if (host is null || width <= 0 || height <= 0)
            return;

        try
        {
            var size = new Vector2((float)width, (float)height);
            var cr = new Vector2(cornerRadius, cornerRadius);

            if (_host != host || _rootVisual is null)
            {
                // First time or host changed — build the visual tree.
                var compositor = ElementCompositionPreview.GetElementVisual(host).Compositor;

                _maskGeometry = compositor.CreateRoundedRectangleGeometry();
                _maskGeometry.Size = size;
                _maskGeometry.CornerRadius = cr;

                var maskSprite = compositor.CreateSpriteShape(_maskGeometry);
                maskSprite.FillBrush = compositor.CreateColorBrush(Colors.White);

                // The shape visual is never added to the tree; it only serves as the source that
                // the visual surface renders into the mask.
                _maskVisual = compositor.CreateShapeVisual();
                _maskVisual.Size = size;
                _maskVisual.Shapes.Add(maskSprite);

                _maskSurface = compositor.CreateVisualSurface();
                _maskSurface.SourceVisual = _maskVisual;
                _maskSurface.SourceSize = size;

                var maskBrush = compositor.CreateSurfaceBrush(_maskSurface);
                // Fill stretches the mask surface to each sprite's size, so the shadow follows the
                // rounded-rectangle outline.
                maskBrush.Stretch = CompositionStretch.Fill;

                _ambientShadow = compositor.CreateDropShadow();
                _ambientShadow.Color = Colors.Black;
                _ambientShadow.BlurRadius = 18;
                _ambientShadow.Offset = new Vector3(0f, 4f, 0f);
                _ambientShadow.Mask = maskBrush;

                _ambientVisual = compositor.CreateSpriteVisual();
                _ambientVisual.Size = size;
                _ambientVisual.Shadow = _ambientShadow;

                _contactShadow = compositor.CreateDropShadow();
                _contactShadow.Color = Colors.Black;
                _contactShadow.BlurRadius = 4;
                _contactShadow.Offset = new Vector3(0f, 1f, 0f);
                _contactShadow.Mask = maskBrush;

                _contactVisual = compositor.CreateSpriteVisual();
                _contactVisual.Size = size;
                _contactVisual.Shadow = _contactShadow;

                _rootVisual = compositor.CreateContainerVisual();
                _rootVisual.Size = size;
                // The ambient shadow goes to the bottom and the contact shadow to the top, so the
                // tighter contact shadow draws over the ambient one.
                _rootVisual.Children.InsertAtBottom(_ambientVisual);
                _rootVisual.Children.InsertAtTop(_contactVisual);

                ElementCompositionPreview.SetElementChildVisual(host, _rootVisual);
                _host = host;
            }
            else
            {
                // Subsequent update — just re-size existing visuals.
                _maskGeometry!.Size = size;
                _maskGeometry.CornerRadius = cr;

                _maskVisual!.Size = size;
                _maskSurface!.SourceSize = size;
                _ambientVisual!.Size = size;
                _contactVisual!.Size = size;
                _rootVisual!.Size = size;
            }

            if (_ambientShadow is not null)
                _ambientShadow.Opacity = isDark ? 0.22f : 0.085f;

            if (_contactShadow is not null && _contactVisual is not null)
            {
                // Contact shadow only on light theme — avoids double-shadow on dark.
                _contactVisual.IsVisible = !isDark;
                _contactShadow.Opacity = 0.045f;
            }
        }
        catch
        {
            // Silently ignore composition failures (device-lost, etc.)
        }
    }
}
