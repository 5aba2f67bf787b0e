/*
 * Wraps a delegate as a WPF value converter, so a binding can format its source value through a
 * lambda instead of a dedicated converter class.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace BaselineSolver.Views;

public class LambdaConverter : System.Windows.Data.IValueConverter
{
    private readonly System.Func<object, string> _fmt;
    public LambdaConverter(System.Func<object, string> fmt) => _fmt = fmt;
    public object Convert(object v, System.Type t, object p, System.Globalization.CultureInfo c)
        => _fmt(v);
    /// <summary>
    /// Only one-way bindings work, because writing a value back throws.
    /// </summary>
    public object ConvertBack(object v, System.Type t, object p, System.Globalization.CultureInfo c)
        => throw new System.NotSupportedException();
}
