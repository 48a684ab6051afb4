using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace PelviLio.Core;

public static class MenuPopupHelper
{
    /// <summary>
    /// Labels are Lang.T keys, resolved once here. Open menus do not follow a later language
    /// switch.
    /// </summary>
    public static Popup Create(FrameworkElement anchor,
        params (string Label, Action Action)[] items)
    {
        var panel = new StackPanel();
        var border = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xE0, 0xE0, 0xE0)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(4),
            Child = panel,
        };

        foreach (var (label, action) in items)
        {
            var btn = new Button
            {
                Content = Lang.T(label),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(14, 10, 14, 10),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                FontSize = 13,
                Cursor = Cursors.Hand,
            };
            btn.Click += (_, _) => action?.Invoke();
            panel.Children.Add(btn);
        }

        // Returned closed. The caller sets IsOpen.
        return new Popup
        {
            Child = border,
            PlacementTarget = anchor,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
        };
    }
}
