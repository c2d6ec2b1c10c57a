/*
 * Attached property for TextBlock that sets the tooltip to the full text only while IsTextTrimmed
 * reports the text as cut off. Enabling it subscribes to Loaded, SizeChanged and a Text change
 * callback, and each of them calls UpdateToolTip; disabling it undoes these and clears the
 * tooltip. The callback token for each TextBlock sits in a ConditionalWeakTable, so this state
 * does not keep the TextBlock alive.
 */
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Osmium.App.Helpers;

/// <summary>
/// Attached property: shows the full text as a tooltip only when the content is elided/truncated.
/// </summary>
public static class TrimmedToolTip
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(TrimmedToolTip),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject element) =>
        (bool)element.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject element, bool value) =>
        element.SetValue(IsEnabledProperty, value);

    /// <summary>
    /// Weak table from each TextBlock to its callback token; an entry goes away with its TextBlock.
    /// </summary>
    private static readonly ConditionalWeakTable<TextBlock, TrackState> States = new();

    private sealed class TrackState
    {
        public long TextCallbackToken;
    }

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Elements other than TextBlock are ignored.
        if (d is not TextBlock tb)
            return;

        if (e.NewValue is bool b && b)
        {
            var st = States.GetOrCreateValue(tb);
            // A token of 0 means no Text callback is registered yet, so enabling twice registers
            // only once.
            if (st.TextCallbackToken == 0)
            {
                st.TextCallbackToken = tb.RegisterPropertyChangedCallback(TextBlock.TextProperty, OnTextChanged);
            }

            tb.Loaded += OnLoadedOrSized;
            tb.SizeChanged += OnLoadedOrSized;
            UpdateToolTip(tb);
        }
        else
        {
            tb.Loaded -= OnLoadedOrSized;
            tb.SizeChanged -= OnLoadedOrSized;
            // The token is zeroed after unregistering, so a later enable registers again.
            if (States.TryGetValue(tb, out var st) && st.TextCallbackToken != 0)
            {
                tb.UnregisterPropertyChangedCallback(TextBlock.TextProperty, st.TextCallbackToken);
                st.TextCallbackToken = 0;
            }

            ToolTipService.SetToolTip(tb, null);
        }
    }

    private static void OnTextChanged(DependencyObject sender, DependencyProperty dp)
    {
        if (sender is TextBlock tb)
        {
            // New text may not change the size, so lay out first to refresh IsTextTrimmed.
            tb.UpdateLayout();
            UpdateToolTip(tb);
        }
    }

    private static void OnLoadedOrSized(object sender, RoutedEventArgs e)
    {
        if (sender is TextBlock tb)
            UpdateToolTip(tb);
    }

    private static void UpdateToolTip(TextBlock tb)
    {
        // An unloaded TextBlock, or one with blank text, gets no tooltip; Loaded triggers the
        // check again later.
        if (!tb.IsLoaded || string.IsNullOrWhiteSpace(tb.Text))
        {
            ToolTipService.SetToolTip(tb, null);
            return;
        }

        if (tb.IsTextTrimmed)
            ToolTipService.SetToolTip(tb, tb.Text);
        else
            ToolTipService.SetToolTip(tb, null);
    }
}
