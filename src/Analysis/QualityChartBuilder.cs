using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace BaselineSolver.Analysis;

/// <summary>
/// 品質チェック画面の4つのチャート（.pos の Ratio、.stat の残差・仰角別残差・衛星ごとの FIX 状態）。
/// </summary>
public static class QualityChartBuilder
{
    /// <summary>エポックごとの AR Ratio と閾値線</summary>
    public static PlotModel BuildAmbiguityRatioModel(IReadOnlyList<PosStatRecord> records, double arThreshold)
    {
        var model = TimeModel("AR Ratio", "Ratio");
        var series = new LineSeries { Title = "Ratio" };
        foreach (var r in records)
            series.Points.Add(new DataPoint(DateTimeAxis.ToDouble(r.Epoch), r.Ratio));
        model.Series.Add(series);
        // The horizontal line sits at arThreshold, and its label shows one decimal, e.g. 3 prints
        // as "閾値 3.0".
        model.Annotations.Add(new LineAnnotation
        {
            Type = LineAnnotationType.Horizontal,
            Y = arThreshold,
            Color = OxyColors.Red,
            Text = $"閾値 {arThreshold:F1}"
        });
        return model;
    }

    /// <summary>衛星ごとの残差の時系列（搬送波位相または擬似距離、m）</summary>
    public static PlotModel BuildResidualModel(IReadOnlyList<SatStatRecord> records, bool useCarrierResidual)
    {
        var model = TimeModel(useCarrierResidual ? "搬送波位相残差" : "擬似距離残差", "残差 (m)");
        // There is one series per SatId, ordered by key so the legend order is stable. Each series
        // is sorted by epoch so its line runs forward in time.
        foreach (var sat in records.GroupBy(r => r.SatId).OrderBy(g => g.Key))
        {
            var series = new LineSeries { Title = sat.Key };
            foreach (var r in sat.OrderBy(r => r.Epoch))
                series.Points.Add(new DataPoint(DateTimeAxis.ToDouble(r.Epoch), Residual(r, useCarrierResidual)));
            model.Series.Add(series);
        }
        return model;
    }

    /// <summary>仰角（°）に対する残差（m）の散布図</summary>
    public static PlotModel BuildElevationResidualScatterModel(IReadOnlyList<SatStatRecord> records, bool useCarrierResidual)
    {
        var model = NewModel("仰角 − 残差");
        // The X range is fixed at 0–90°, so elevations outside it are plotted but fall outside the
        // view.
        model.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, Title = "仰角 (°)", Minimum = 0, Maximum = 90 });
        model.Axes.Add(new LinearAxis { Position = AxisPosition.Left, Title = "残差 (m)" });
        var series = new ScatterSeries { MarkerType = MarkerType.Circle, MarkerSize = 2 };
        foreach (var r in records)
            series.Points.Add(new ScatterPoint(r.Elevation, Residual(r, useCarrierResidual)));
        model.Series.Add(series);
        return model;
    }

    /// <summary>衛星ごとの行に、エポックの FIX 状態（FixState 別の色）を並べたタイムライン</summary>
    public static PlotModel BuildSatelliteFixTimelineModel(IReadOnlyList<SatStatRecord> records)
    {
        var sats = records.Select(r => r.SatId).Distinct().OrderBy(s => s).ToList();
        // The row of a satellite is its index in the sorted distinct list, e.g. G01, G05, R02 go
        // to rows 0, 1 and 2.
        var row = sats.Select((s, i) => (s, i)).ToDictionary(x => x.s, x => x.i);
        var model = NewModel("衛星別 FIX 状態");
        model.Axes.Add(new DateTimeAxis { Position = AxisPosition.Bottom, StringFormat = "HH:mm" });
        // The range runs from −1 to Count so the first and last rows are not drawn on the edges.
        // Only whole values that fall on a row get a label; the padding ticks stay blank.
        model.Axes.Add(new LinearAxis
        {
            Position = AxisPosition.Left,
            MajorStep = 1,
            MinorStep = 1,
            Minimum = -1,
            Maximum = sats.Count,
            LabelFormatter = v => v >= 0 && v < sats.Count && v == Math.Floor(v) ? sats[(int)v] : ""
        });
        // There is one series per FixState, so each state gets its own color and legend entry. The
        // rows still come from the shared satellite index.
        foreach (var state in records.GroupBy(r => r.FixState).OrderBy(g => g.Key))
        {
            var series = new ScatterSeries { Title = $"状態 {state.Key}", MarkerType = MarkerType.Square, MarkerSize = 2 };
            foreach (var r in state)
                series.Points.Add(new ScatterPoint(DateTimeAxis.ToDouble(r.Epoch), row[r.SatId]));
            model.Series.Add(series);
        }
        return model;
    }

    private static double Residual(SatStatRecord r, bool carrier) => carrier ? r.ResCarrier : r.ResPseudorange;

    /// <summary>
    /// OxyPlot.SkiaSharp は DefaultFont に無い字形を別のフォントで補わないため、日本語の字形を持つ
    /// Windows 標準のフォントを全チャートに使う。
    /// </summary>
    private static PlotModel NewModel(string title) => new() { Title = title, DefaultFont = "Yu Gothic UI" };

    private static PlotModel TimeModel(string title, string yTitle)
    {
        var model = NewModel(title);
        model.Axes.Add(new DateTimeAxis { Position = AxisPosition.Bottom, StringFormat = "HH:mm" });
        model.Axes.Add(new LinearAxis { Position = AxisPosition.Left, Title = yTitle });
        return model;
    }
}
