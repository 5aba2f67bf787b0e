/*
 * An immutable plot point for one satellite at one epoch, carrying its canvas position, sky angles
 * and status flags.
 */
using BaselineSolver.Analysis;

namespace BaselineSolver.ViewModels;

/// <summary>天空図の円プロット上に描画する 1 衛星分の点。</summary>
public sealed class SatellitePlotPoint
{
    public string SatId { get; init; } = string.Empty;
    public SkyPlotSatelliteSystem System { get; init; }
    public double X { get; init; }
    public double Y { get; init; }
    public double Elevation { get; init; }
    public double Azimuth { get; init; }
    public bool IsBelowMask { get; init; }
    /// <summary>
    /// Set to false for a satellite below the mask, even when its record is valid.
    /// </summary>
    public bool IsValid { get; init; }
    public int FixState { get; init; }
    public bool IsSlip { get; init; }
}
