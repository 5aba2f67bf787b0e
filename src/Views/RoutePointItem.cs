/*
 * Display row for a point list: fixed points show a star and a label, and others show a full-width
 * blank.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace BaselineSolver.Views;

public class RoutePointItem
{
    public string Name { get; set; }
    public bool IsFixed { get; set; }
    public string StarMark => IsFixed ? "★" : "　";
    public string FixedLabel => IsFixed ? "（固定）" : "";
    public string Index { get; set; }  // 表示用: "1", "2", ...
}
