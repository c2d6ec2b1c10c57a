/*
 * Sets an 8-pixel corner radius on popups opened by combo boxes and menu flyouts. Combo boxes are
 * found by walking a window's visual tree, and later ones by climbing from the source of any
 * pointer or key press routed through the root. Each gets one DropDownOpened handler. Flyouts are
 * registered explicitly with an anchor. On open, every open popup of that XamlRoot has its child
 * tree searched and rounded: once immediately and twice more through the dispatcher queue.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using System.Runtime.CompilerServices;

namespace Osmium.App.Helpers;

/// <summary>
/// Rounds the corners of open popups: a <see cref="ComboBox"/> drop-down and a
/// <see cref="MenuFlyout"/>. The popups are separate roots, so each popup's tree is walked
/// from its child down.
/// </summary>
public static class PopupCornerHelper
{
    private const double PopupCornerRadiusValue = 8;

    private static readonly object Marker = new();
    /// <summary>
    /// These three tables act as weak sets: only membership matters, the Marker value never does,
    /// and entries vanish once the key is collected, so registration keeps no control or root
    /// alive.
    /// </summary>
    private static readonly ConditionalWeakTable<ComboBox, object> AttachedCombos = new();
    private static readonly ConditionalWeakTable<MenuFlyout, object> AttachedFlyouts = new();
    private static readonly ConditionalWeakTable<UIElement, object> InstalledRoots = new();

    /// <summary>Installs interaction-driven rounding on a whole window tree.</summary>
    public static void Install(Window window, UIElement root)
    {
        if (window is null || root is null)
        {
            return;
        }

        // Handlers go on a root only once, so a repeat Install for the same root adds no duplicate
        // handlers but still rescans the tree.
        if (InstalledRoots.TryGetValue(root, out _) is false)
        {
            InstalledRoots.Add(root, Marker);
            // handledEventsToo makes presses and keys already marked handled by a control still
            // reach HandleInteraction.
            root.AddHandler(
                UIElement.PointerPressedEvent,
                new Microsoft.UI.Xaml.Input.PointerEventHandler(
                    (_, e) => HandleInteraction(e.OriginalSource)),
                handledEventsToo: true);
            root.AddHandler(
                UIElement.KeyDownEvent,
                new Microsoft.UI.Xaml.Input.KeyEventHandler(
                    (_, e) => HandleInteraction(e.OriginalSource)),
                handledEventsToo: true);
        }

        AttachToTree(root);
    }

    /// <summary>
    /// Eagerly wires every <see cref="ComboBox"/> under <paramref name="root"/>.
    /// </summary>
    public static void AttachToTree(DependencyObject? root)
    {
        if (root is null)
        {
            return;
        }

        // Depth-first walk with an explicit stack instead of recursion; every node is checked,
        // whatever the visiting order.
        var stack = new Stack<DependencyObject>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var current = stack.Pop();
            if (current is ComboBox combo)
            {
                AttachComboBox(combo);
            }

            var count = VisualTreeHelper.GetChildrenCount(current);
            for (var i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(current, i);
                if (child is not null)
                {
                    stack.Push(child);
                }
            }
        }
    }

    /// <summary>
    /// Rounds a context menu's flyout each time it opens.
    /// </summary>
    public static void AttachMenuFlyout(MenuFlyout flyout, FrameworkElement anchor)
    {
        if (flyout is null || AttachedFlyouts.TryGetValue(flyout, out _))
        {
            return;
        }

        AttachedFlyouts.Add(flyout, Marker);
        // The anchor's XamlRoot and DispatcherQueue are read at open time; with a null anchor both
        // are null and the pass does nothing.
        flyout.Opened += (_, _) =>
            ScheduleRoundOpenPopups(anchor?.XamlRoot, anchor?.DispatcherQueue);
    }

    private static void HandleInteraction(object? originalSource)
    {
        if (originalSource is not DependencyObject source)
        {
            return;
        }

        // Climbs from the element that received the input, itself included, so input anywhere
        // inside a ComboBox's template registers that ComboBox.
        var combo = FindAncestor<ComboBox>(source);
        if (combo is not null)
        {
            AttachComboBox(combo);
        }
    }

    private static void AttachComboBox(ComboBox combo)
    {
        if (AttachedCombos.TryGetValue(combo, out _))
        {
            return;
        }

        AttachedCombos.Add(combo, Marker);
        combo.DropDownOpened += (_, _) =>
            ScheduleRoundOpenPopups(combo.XamlRoot, combo.DispatcherQueue);
    }

    private static void ScheduleRoundOpenPopups(XamlRoot? xamlRoot, DispatcherQueue? queue)
    {
        // The queued passes run after the current handler returns, at high then normal priority,
        // so popup content realized later still gets rounded; without a queue only the synchronous
        // pass happens.
        RoundOpenPopups(xamlRoot);
        queue?.TryEnqueue(DispatcherQueuePriority.High, () => RoundOpenPopups(xamlRoot));
        queue?.TryEnqueue(DispatcherQueuePriority.Normal, () => RoundOpenPopups(xamlRoot));
    }

    public static void RoundOpenPopups(XamlRoot? xamlRoot)
    {
        if (xamlRoot is null)
        {
            return;
        }

        // Any exception while enumerating or changing popups is swallowed, leaving corners
        // unchanged.
        try
        {
            foreach (var popup in VisualTreeHelper.GetOpenPopupsForXamlRoot(xamlRoot))
            {
                ApplyRoundedBorderToPopupChild(popup.Child);
            }
        }
        catch
        {
        }
    }

    private static void ApplyRoundedBorderToPopupChild(UIElement? child)
    {
        if (child is null)
        {
            return;
        }

        var corner = new CornerRadius(PopupCornerRadiusValue);
        // The direct child is rounded only when it is a Border or one of the two presenter types;
        // other types rely on the search below.
        if (child is Border popupBorder)
        {
            popupBorder.CornerRadius = corner;
        }
        else if (child is MenuFlyoutPresenter menuPresenter)
        {
            menuPresenter.CornerRadius = corner;
        }
        else if (child is FlyoutPresenter flyoutPresenter)
        {
            flyoutPresenter.CornerRadius = corner;
        }

        var stack = new Stack<DependencyObject>();
        stack.Push(child);
        while (stack.Count > 0)
        {
            var current = stack.Pop();
            // Any Border named PopupBorder under the child is rounded too, matched
            // case-sensitively.
            if (current is Border border &&
                string.Equals(border.Name, "PopupBorder", StringComparison.Ordinal))
            {
                border.CornerRadius = corner;
            }

            var count = VisualTreeHelper.GetChildrenCount(current);
            for (var i = 0; i < count; i++)
            {
                var descendant = VisualTreeHelper.GetChild(current, i);
                if (descendant is not null)
                {
                    stack.Push(descendant);
                }
            }
        }
    }

    private static T? FindAncestor<T>(DependencyObject? current)
        where T : DependencyObject
    {
        while (current is not null)
        {
            if (current is T match)
            {
                return match;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }
}
