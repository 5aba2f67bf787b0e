/*
 * Supplies WPF converters for an elevation-mask ring, for a network drawing of nodes and
 * baselines, and for colouring pass/fail loop flags. The three mask converters share one linear
 * mapping from an angle in degrees to a canvas radius, where 90° lands at the centre and 0° at the
 * full radius. They return a radius, a diameter or a left/top offset, so one bound angle can both
 * size and centre a circle. The multi-value brush converters read their flags by position, so the
 * binding order in markup decides what each value means.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using BaselineSolver.ViewModels;
using BaselineSolver.Models;

namespace BaselineSolver.Converters;

// ===== 仰角マスクリング用変換器 =====

/// <summary>しきい値（度）→ キャンバス半径（半径180px基準）</summary>
public sealed class MaskAngleToRadiusConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not double angleDeg) return 0.0;
        var actualRadius = 180.0;
        // A parameter that parses as a number replaces the 180 px full radius; a non-string or
        // unparsable parameter keeps the default.
        if (parameter is string s && double.TryParse(s, out var ar)) actualRadius = ar;
        // Linear map from angle to radius: with the default 180 px, 90° gives 0, 0° gives 180, and
        // a 15° mask gives 180 × 75 / 90 = 150; angles above 90 give a negative radius because
        // nothing is clamped.
        return actualRadius * (90.0 - angleDeg) / 90.0;
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>しきい値（度）→ キャンバスサークル径（半径180px基準・×2）</summary>
public sealed class MaskAngleToDiameterConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not double angleDeg) return 0.0;
        var actualRadius = 180.0;
        if (parameter is string s && double.TryParse(s, out var ar)) actualRadius = ar;
        // Same mapping doubled, for sizing a circle: a 15° mask with the default radius gives a
        // diameter of 300.
        return actualRadius * (90.0 - angleDeg) / 90.0 * 2.0;
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>canvasHalf で直径ボーダーを中央に配置するオフセット</summary>
public sealed class MaskAngleToCanvasOffsetConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not double angleDeg) return 0.0;
        // parameter = "actualRadius,canvasHalf"（省略時 180, 200）
        var actualRadius = 180.0;
        var canvasHalf = 200.0;
        if (parameter is string s)
        {
            var parts = s.Split(',');
            // TryParse writes its out variable even when it fails, so an unparsable part sets that
            // value to 0 instead of leaving its default.
            if (parts.Length >= 1) double.TryParse(parts[0], out actualRadius);
            if (parts.Length >= 2) double.TryParse(parts[1], out canvasHalf);
        }
        var radius = actualRadius * (90.0 - angleDeg) / 90.0;
        // Moves the circle's top-left corner so that its centre sits at canvasHalf: with the
        // defaults and a 15° mask, 200 − 150 = 50, and the 300-wide circle spans 50 to 350.
        return canvasHalf - radius;
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

public class NodeFillConverter : IMultiValueConverter
{
    public static readonly SolidColorBrush FixedBrush    = new(Color.FromRgb(220, 50, 50));
    public static readonly SolidColorBrush FreeBrush     = new(Color.FromRgb(30, 120, 200));
    public static readonly SolidColorBrush SelectedBrush = new(Color.FromRgb(255, 180, 0));

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // values[0] is read as the fixed flag and values[1] as the selected flag; a missing or
        // non-bool entry counts as false.
        var isFixed    = values.Length > 0 && values[0] is bool b && b;
        var isSelected = values.Length > 1 && values[1] is bool s && s;
        // Selection is checked first, so it overrides the fixed or free colour; a node that is
        // both fixed and selected is drawn with the selected brush.
        if (isSelected) return SelectedBrush;
        if (!isFixed)   return FreeBrush;
        return FixedBrush;
    }
    public object[] ConvertBack(object v, Type[] t, object p, CultureInfo c) => throw new NotImplementedException();
}

public class BaselineStrokeConverter : IMultiValueConverter
{
    public static readonly SolidColorBrush EnabledBrush  = new(Color.FromRgb(60,  160, 80));
    public static readonly SolidColorBrush DisabledBrush = new(Color.FromRgb(180, 180, 180));
    public static readonly SolidColorBrush SelectedBrush = new(Color.FromRgb(255, 180, 0));
    public static readonly SolidColorBrush PoorBrush     = new(Color.FromRgb(220, 80, 50));

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        var isEnabled  = values.Length > 0 && values[0] is bool e && e;
        var isSelected = values.Length > 1 && values[1] is bool s && s;
        // A missing third value, or one that is not a BaselineQuality, falls back to Fixed, which
        // takes the ordinary enabled colour.
        var quality    = values.Length > 2 && values[2] is BaselineQuality bq ? bq : BaselineQuality.Fixed;
        // The order of checks is selected, then disabled, then Poor quality, so a disabled Poor
        // baseline is drawn grey rather than in the Poor colour.
        if (isSelected) return SelectedBrush;
        if (!isEnabled) return DisabledBrush;
        if (quality == BaselineQuality.Poor) return PoorBrush;
        return EnabledBrush;
    }
    public object[] ConvertBack(object v, Type[] t, object p, CultureInfo c) => throw new NotImplementedException();
}

public class BaselineDashConverter : IValueConverter
{
    /// <summary>
    /// An empty dash array draws a solid stroke; the dashed pattern is 6 on and 3 off, measured in
    /// multiples of the stroke thickness.
    /// </summary>
    private static readonly System.Windows.Media.DoubleCollection SolidLine  = new();
    private static readonly System.Windows.Media.DoubleCollection DashedLine = new(new double[] { 6, 3 });

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var isEnabled = value is bool b && b;
        return isEnabled ? SolidLine : DashedLine;
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotImplementedException();
}

public class BaselineThicknessConverter : IValueConverter
{
    /// <summary>
    /// Enabled baselines get a stroke width of 2.5, and anything else, including non-bool input,
    /// gets 1.2.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool b && b ? 2.5 : 1.2;
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotImplementedException();
}

public class LoopPassedColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Pass gives a light green background and fail a light red one, with a new brush created
        // on each call; a non-bool value such as null gives Transparent.
        if (value is bool b)
            return b ? new SolidColorBrush(Color.FromRgb(210, 245, 215)) : new SolidColorBrush(Color.FromRgb(255, 210, 205));
        return System.Windows.Media.Brushes.Transparent;
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotImplementedException();
}

public class LoopPassedForegroundConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Pass gives dark green text and fail dark red, with Black when the value is not a bool.
        if (value is bool b)
            return b ? new SolidColorBrush(Color.FromRgb(20, 100, 40)) : new SolidColorBrush(Color.FromRgb(180, 30, 30));
        return System.Windows.Media.Brushes.Black;
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotImplementedException();
}
