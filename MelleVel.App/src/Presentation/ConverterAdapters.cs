/*
 * Two one-way WPF converters turn a value into Visible or Collapsed, and Invert swaps the result
 * for either. The bool converter counts only a boxed true as visible. The null converter counts
 * null and empty strings as absent. ConvertBack returns Binding.DoNothing, so a binding never
 * writes back through them.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MelleVel.App.Presentation
{
    internal sealed class BoolToVisibilityConverter : IValueConverter
    {
        public bool Invert { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any non-bool value, null included, counts as false.
            bool visible = value is bool b && b;
            // Comparing with != acts as exclusive-or, so Invert flips which state is visible.
            return visible != Invert ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }

    internal sealed class NullToVisibilityConverter : IValueConverter
    {
        public bool Invert { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A whitespace-only string counts as present; only the empty string is absent.
            bool present = value != null && (!(value is string s) || s.Length != 0);
            return present != Invert ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
