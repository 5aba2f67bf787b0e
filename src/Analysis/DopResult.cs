/*
 * Carries one epoch's dilution-of-precision values and the satellite count behind them, as an
 * immutable record set only through init accessors.
 */
using System;
using BaselineSolver.Models;

namespace BaselineSolver.Analysis;

/// <summary>GDOP/PDOP/HDOP/VDOP/TDOPの計算結果</summary>
public sealed class DopResult
{
    public DateTime Epoch { get; init; }
    /// <summary>幾何学的精度低下率</summary>
    public double Gdop { get; init; }
    /// <summary>位置の精度低下率</summary>
    public double Pdop { get; init; }
    /// <summary>水平位置の精度低下率</summary>
    public double Hdop { get; init; }
    /// <summary>高さの精度低下率</summary>
    public double Vdop { get; init; }
    /// <summary>時刻の精度低下率</summary>
    public double Tdop { get; init; }
    public int SatelliteCount { get; init; }
    /// <summary>4 衛星未満または特異（det≈0）で計算不能な場合 true。</summary>
    public bool IsInvalid { get; init; }

    /// <summary>
    /// Builds the failure result: only the epoch and count are set, so every DOP value stays at 0.0
    /// and IsInvalid is true.
    /// </summary>
    public static DopResult Invalid(DateTime epoch, int satCount) => new()
    {
        Epoch          = epoch,
        SatelliteCount = satCount,
        IsInvalid      = true,
    };
}
