/*
 * Holds chosen baselines as from/to string pairs, and a flag for automatic mode (on by default).
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace BaselineSolver.Views;

public class BaselineRouteResult
{
    public List<(string From, string To)> Baselines { get; set; } = new();
    public bool IsAutoMode { get; set; } = true;
}
