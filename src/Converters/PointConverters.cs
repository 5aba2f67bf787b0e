/*
 * Splits a bound Point into its X or Y coordinate so each can be bound separately, returning 0.0
 * for any non-Point value, and shows an element only when a bound double is strictly positive.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace BaselineSolver.Converters;

public class PointToXConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is Point p ? p.X : 0.0;
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotImplementedException();
}

public class PointToYConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is Point p ? p.Y : 0.0;
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotImplementedException();
}

public class ResidualVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is double d && d > 0 ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotImplementedException();
}
