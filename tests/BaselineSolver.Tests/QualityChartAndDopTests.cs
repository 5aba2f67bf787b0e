/*
 * Checks the DOP service on a satellite geometry that can be solved by hand and on a per-epoch
 * series. It also checks the OxyPlot models that QualityChartBuilder makes from position and
 * per-satellite records. Last, it reads a JSON sidecar beside a raw log into convbin header
 * arguments. Sat builds every satellite record from one base epoch, so the residual values follow
 * from the seconds offset.
 */
using BaselineSolver.Analysis;
using BaselineSolver.Models;
using BaselineSolver.Services;
using OxyPlot.Annotations;
using OxyPlot.Series;
using Xunit;

namespace BaselineSolver.Tests;

/// <summary>The quality charts and sky-plot DOP of a baseline's .pos/.stat records, and raw-log sidecar metadata.</summary>
public class QualityChartAndDopTests
{
    private static readonly DateTime T0 = new(2024, 1, 7, 16, 40, 0);

    /// <summary>
    /// The two residual fields are 0.5 + sec and 0.002 × sec; at sec = 1 they are 1.5 and 0.002,
    /// the values the residual chart checks for code and carrier residuals.
    /// </summary>
    private static SatStatRecord Sat(int sec, string id, double az, double el, int freq = 1, bool valid = true, int fix = 2) =>
        new(T0.AddSeconds(sec), id, freq, az, el, 0.5 + sec, 0.002 * sec, valid, fix, false, 45, 10, 0);

    [Fact]
    public void DopOfAKnownConstellation()
    {
        // Zenith plus three satellites on the horizon 120° apart:
        // qE = qN = 2/3, qU = 4/3, qT = 1/3.
        var sats = new List<SatStatRecord> { Sat(0, "G01", 0, 90), Sat(0, "G02", 0, 0), Sat(0, "G03", 120, 0), Sat(0, "G04", 240, 0) };

        var dop = new DopCalculationService().Calculate(T0, sats);

        Assert.False(dop.IsInvalid);
        Assert.Equal(T0, dop.Epoch);
        // HDOP is √(qE + qN) = √(4/3); PDOP adds qU to reach √(8/3), and GDOP adds qT to reach √3.
        Assert.Equal(Math.Sqrt(4.0 / 3), dop.Hdop, 9);
        Assert.Equal(Math.Sqrt(4.0 / 3), dop.Vdop, 9);
        Assert.Equal(Math.Sqrt(8.0 / 3), dop.Pdop, 9);
        Assert.Equal(Math.Sqrt(1.0 / 3), dop.Tdop, 9);
        Assert.Equal(Math.Sqrt(3.0), dop.Gdop, 9);
        // With three satellites there are fewer observations than the four unknowns, so the epoch
        // is marked invalid.
        Assert.True(new DopCalculationService().Calculate(T0, sats.Take(3).ToList()).IsInvalid);
    }

    [Fact]
    public void DopSeriesTakesOneRecordPerSatelliteAboveTheMask()
    {
        var records = new List<SatStatRecord>
        {
            Sat(0, "G01", 0, 90), Sat(0, "G01", 0, 90, freq: 2), Sat(0, "G02", 0, 20), Sat(0, "G03", 120, 20),
            Sat(0, "G04", 240, 20), Sat(0, "G05", 60, 10),
            Sat(1, "G01", 0, 90), Sat(1, "G02", 0, 20), Sat(1, "G03", 120, 20), Sat(1, "G04", 240, 20, valid: false)
        };

        // The records span two seconds, and the series returns one result for each.
        var series = new DopCalculationService().CalculateSeries(records, 15.0, true).ToList();

        Assert.Equal(2, series.Count);
        Assert.Equal(4, series[0].SatelliteCount);   // G05 below the mask, G01 counted once
        Assert.True(series[1].IsInvalid);             // only 3 valid satellites
        Assert.Equal(T0.AddSeconds(1), series[1].Epoch);
    }

    [Fact]
    public void ChartsHoldTheRecordsSeries()
    {
        // Fix state is 2 for the first three epochs and 1 after that. The last argument, i × 2, is
        // the ratio, so epoch 4 plots at 8.0.
        var pos = Enumerable.Range(0, 5).Select(i => new PosStatRecord(T0.AddSeconds(i), 0, 0, 0, i < 3 ? 2 : 1, 8, 0, 0, 0, 0, i * 2.0)).ToList();
        var sat = new List<SatStatRecord> { Sat(0, "G01", 10, 30), Sat(1, "G01", 10, 31, fix: 1), Sat(0, "G07", 200, 60, fix: 1) };

        var ratio = QualityChartBuilder.BuildAmbiguityRatioModel(pos, 3.0);
        var line = Assert.IsType<LineSeries>(Assert.Single(ratio.Series));
        Assert.Equal(8.0, line.Points[4].Y);
        Assert.Equal(3.0, Assert.IsType<LineAnnotation>(Assert.Single(ratio.Annotations)).Y);

        var residual = QualityChartBuilder.BuildResidualModel(sat, useCarrierResidual: true);
        Assert.Equal(new[] { "G01", "G07" }, residual.Series.Select(s => s.Title));
        Assert.Equal(0.002, ((LineSeries)residual.Series[0]).Points[1].Y, 9);
        Assert.Equal(1.5, ((LineSeries)QualityChartBuilder.BuildResidualModel(sat, false).Series[0]).Points[1].Y, 9);

        var scatter = (ScatterSeries)Assert.Single(QualityChartBuilder.BuildElevationResidualScatterModel(sat, true).Series);
        // X is the elevation: the third record, G07, is at 60°.
        Assert.Equal(60.0, scatter.Points[2].X);

        var timeline = QualityChartBuilder.BuildSatelliteFixTimelineModel(sat);
        Assert.Equal(2, timeline.Series.Count);        // fix states 1 and 2
        // The first series holds the two fix-state-1 records, one for each satellite, on Y rows 0
        // and 1.
        Assert.Equal(new[] { 0.0, 1.0 }, ((ScatterSeries)timeline.Series[0]).Points.Select(p => p.Y).OrderBy(y => y));
    }

    [Fact]
    public void SidecarMetadataBesideTheRawLogIsReadIntoConvbinHeaderOptions()
    {
        var dir = Path.Combine(Path.GetTempPath(), "bs_meta_" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        var raw = Path.Combine(dir, "UBLOX001.ubx");
        // Before any sidecar exists, loading returns null instead of throwing.
        Assert.Null(ObservationMetadata.TryLoadSidecar(raw));

        File.WriteAllText(Path.Combine(dir, "UBLOX001.json"),
            "{\"markerName\":\"P001\",\"receiverName\":\"ZED-F9P\",\"receiverSerial\":\"123\",\"antennaName\":\"TRM55971.00\",\"antennaHeight\":1.523,\"dataInterval\":1}");
        var meta = ObservationMetadata.TryLoadSidecar(raw)!;
        Assert.Equal("P001", meta.MarkerName);
        Assert.Equal(1.523, meta.AntennaHeight);
        // Each JSON field maps to one flag: the marker to -hm, the receiver serial and name to
        // -hr, the antenna to -ha after a slash, the height to the first -hd value, and the
        // interval to -ti.
        Assert.Equal(" -hm \"P001\" -hr \"123/ZED-F9P/1.0\" -ha \"/TRM55971.00\" -hd \"1.523/0/0\" -ti 1",
            ConvbinHeaderArgBuilder.BuildHeaderArgs(meta));

        File.WriteAllText(Path.Combine(dir, "UBLOX001.json"), "not json");
        // JSON that cannot be parsed also gives null.
        Assert.Null(ObservationMetadata.TryLoadSidecar(raw));
    }
}
