/*
 * Provides two negating converters: one flips a bool in both directions for two-way bindings, and
 * the other maps true to Collapsed and false to Visible.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace BaselineSolver.Converters;

/// <summary>bool 値を反転するコンバータ（双方向）</summary>
public class InverseBooleanConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool b)
            return !b;
        // A non-bool value, null included, is returned as it is in either direction.
        return value;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool b)
            return !b;
        return value;
    }
}

/// <summary>BooleanToVisibilityConverter（WPF標準）の反転版</summary>
public class InverseBoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool b)
            return b ? Visibility.Collapsed : Visibility.Visible;
        // A non-bool value is returned unchanged rather than mapped to a Visibility.
        return value;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
