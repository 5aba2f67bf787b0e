using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace BaselineSolver.Converters;

/// <summary>
/// null かどうかで Visibility を切り替えるコンバータ。
/// <para>
/// parameter に "Invert" を指定すると反転動作になる。
/// （大文字小文字は区別しない）
/// </para>
/// <list type="bullet">
///   <item>ConverterParameter なし : value == null → Collapsed / それ以外 → Visible</item>
///   <item>ConverterParameter="Invert" : value == null → Visible / それ以外 → Collapsed</item>
/// </list>
/// </summary>
public class NullToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // 「Invert」（大文字小文字を問わない）が指定された場合のみ反転動作
        bool invert = string.Equals(
            parameter as string, "Invert", StringComparison.OrdinalIgnoreCase);

        // Any non-null value counts, including an empty string.
        bool isNull = value == null;

        if (invert)
            return isNull ? Visibility.Visible : Visibility.Collapsed;
        else
            return isNull ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
