/*
 * Holds the selected baseline and the user's chart options, and rebuilds OxyPlot models from that
 * baseline's position and satellite statistics whenever one of them changes. Changing the baseline
 * rebuilds every chart and refreshes the four summary texts. Changing the residual type or the
 * ratio threshold rebuilds only the charts that depend on it. A chart model is null when the
 * baseline or its record list is null.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using BaselineSolver.Models;
using BaselineSolver.Analysis;
using OxyPlot;

namespace BaselineSolver.ViewModels;

/// <summary>
/// 品質チェック画面の ViewModel。基線を選択すると、
/// .pos/.stat の記録から作成した品質チャート群を指標欄つきで提供する。
/// </summary>
public class QualityCheckViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises PropertyChanged under the caller's member name, and only when Equals reports a
    /// change.
    /// </summary>
    private void SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (Equals(field, value)) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    private void OnPropertyChanged(string? name)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private BaselineEntry? _selectedBaseline;
    public BaselineEntry? SelectedBaseline
    {
        get => _selectedBaseline;
        set
        {
            // RebuildCharts runs even when the same baseline is assigned again, because SetField's
            // early return skips only the notification.
            SetField(ref _selectedBaseline, value);
            RebuildCharts();
        }
    }

    private bool _useCarrierResidual = true;
    public bool UseCarrierResidual
    {
        get => _useCarrierResidual;
        set { SetField(ref _useCarrierResidual, value); RebuildResidualChart(); }
    }

    private double _arThreshold = 3.0;
    public double ArThreshold
    {
        get => _arThreshold;
        set { SetField(ref _arThreshold, value); RebuildRatioChart(); }
    }

    private PlotModel? _ratioModel;
    public PlotModel? RatioModel
    {
        get => _ratioModel;
        private set => SetField(ref _ratioModel, value);
    }

    private PlotModel? _residualModel;
    public PlotModel? ResidualModel
    {
        get => _residualModel;
        private set => SetField(ref _residualModel, value);
    }

    private PlotModel? _elevationResidualModel;
    public PlotModel? ElevationResidualModel
    {
        get => _elevationResidualModel;
        private set => SetField(ref _elevationResidualModel, value);
    }

    private PlotModel? _fixTimelineModel;
    public PlotModel? FixTimelineModel
    {
        get => _fixTimelineModel;
        private set => SetField(ref _fixTimelineModel, value);
    }

    // ── 指標（選択中の基線から算出済み） ──
    public string FixRateText => SelectedBaseline?.FixRate is double f
        ? $"{f:P1}" : "―";

    public string MeanRatioText => SelectedBaseline?.MeanRatio is double r
        ? $"{r:F2}" : "―";

    public string MinRatioAtFixText => SelectedBaseline?.MinRatioAtFix is double m
        ? $"{m:F2}" : "―";

    /// <summary>
    /// Matches only when a baseline is selected and its TotalEpochs holds an int; otherwise the
    /// placeholder is shown.
    /// </summary>
    public string EpochSummaryText => SelectedBaseline is { TotalEpochs: int t } se
        ? $"Fix: {se.FixEpochs} / Float: {se.FloatEpochs} / 全: {t}"
        : "―";

    private void RebuildCharts()
    {
        RebuildRatioChart();
        RebuildResidualChart();
        RebuildFixTimeline();
        // The summary texts have no setters, so these explicit notifications are what refresh them
        // after a baseline change. A FixRate of 0.953 shows as 95.3%, and a missing value shows as
        // ―.
        OnPropertyChanged(nameof(FixRateText));
        OnPropertyChanged(nameof(MeanRatioText));
        OnPropertyChanged(nameof(MinRatioAtFixText));
        OnPropertyChanged(nameof(EpochSummaryText));
    }

    private void RebuildRatioChart()
    {
        var pos = SelectedBaseline?.PosStatRecords;
        // The ratio chart depends only on the position records and ArThreshold, so toggling the
        // residual type does not rebuild it.
        RatioModel = pos is null ? null
            : QualityChartBuilder.BuildAmbiguityRatioModel(pos, ArThreshold);
    }

    private void RebuildResidualChart()
    {
        var sat = SelectedBaseline?.SatStatRecords;
        // Both residual charts draw on the same satellite records and the same residual choice, so
        // they are rebuilt together.
        ResidualModel = sat is null ? null
            : QualityChartBuilder.BuildResidualModel(sat, UseCarrierResidual);
        ElevationResidualModel = sat is null ? null
            : QualityChartBuilder.BuildElevationResidualScatterModel(sat, UseCarrierResidual);
    }

    private void RebuildFixTimeline()
    {
        var sat = SelectedBaseline?.SatStatRecords;
        FixTimelineModel = sat is null ? null
            : QualityChartBuilder.BuildSatelliteFixTimelineModel(sat);
    }
}
