/*
 * Filters multi-line text by dropping each line whose start, after leading whitespace is trimmed,
 * matches one of the fixed prefixes, then rejoins the remaining lines with newlines.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

#nullable enable

namespace BaselineSolver.Converters;

/// <summary>
/// AccuracyText から基準局・座標関連の行を除外するコンバータ
///
/// 基準局情報は別領域に表示するため、
/// 精度テキストからは基準局・座標系・座標・緯度・経度・楕円体高・XYZ の行を除き、
/// 精度指標の行のみを残す。
/// </summary>
public class RemoveBaseStationLinesConverter : IValueConverter
{
    /// <summary>除外する行の接頭辞リスト</summary>
    private static readonly string[] ExcludedPrefixes = new[]
    {
        "基準局",
        "座標系",
        "座標",
        "緯度",
        "経度",
        "楕円体高",
        "X ",
        "Y ",
        "Z ",
    };

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null, non-string and empty values are passed back unchanged.
        if (value is not string text || string.IsNullOrEmpty(text))
            return value;

        // Lines are split on '\n' only, so a trailing '\r' stays on each line and is written back.
        // The X/Y/Z prefixes include a trailing space, so a line such as "XY..." is kept.
        var lines = text.Split('\n');
        var filtered = lines.Where(line =>
            !ExcludedPrefixes.Any(prefix => line.TrimStart().StartsWith(prefix, StringComparison.Ordinal)));

        return string.Join("\n", filtered);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
