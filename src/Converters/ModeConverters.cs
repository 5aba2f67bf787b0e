/*
 * Marks the UI element whose mode name matches the current EditorMode. The ConverterParameter
 * holds an EditorMode name that is parsed on every call. A match gives bold text or a blue border,
 * and every other case, including an unparsable name or a non-EditorMode value, gives normal
 * weight or a grey border.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using BaselineSolver.ViewModels;

namespace BaselineSolver.Converters;

public class ModeToBoldConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // This Enum.TryParse overload is case-sensitive, so the parameter must match the member
        // name's casing exactly.
        if (value is EditorMode current && parameter is string modeName &&
            Enum.TryParse<EditorMode>(modeName, out var target))
            return current == target ? FontWeights.Bold : FontWeights.Normal;
        return FontWeights.Normal;
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotImplementedException();
}

public class ModeToBorderConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is EditorMode current && parameter is string modeName &&
            Enum.TryParse<EditorMode>(modeName, out var target))
            return current == target ? new SolidColorBrush(Color.FromRgb(0, 120, 215)) : new SolidColorBrush(Color.FromRgb(180, 180, 180));
        return new SolidColorBrush(Color.FromRgb(180, 180, 180));
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotImplementedException();
}
