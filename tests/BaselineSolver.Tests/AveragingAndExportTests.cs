/*
 * Builds MultiSessionResult fixtures with Combined, runs MultiSessionAnalyzer.CalculateAverage or
 * OutlierDetector.DetectOutliers on them, and checks the statistics against hand-worked numbers.
 * The export tests share the two-point average from TwoPoints and feed it to the GeoJSON, map
 * HTML, KML and KMZ writers, checking coordinate order, escaping and archive layout.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Xml.Linq;
using BaselineSolver.Models;
using BaselineSolver.Services;
using Xunit;

namespace BaselineSolver.Tests;

/// <summary>外れ値自動判定 → 統計平均計算 → GeoJSON / GSI map HTML / KML / KMZ.</summary>
public class AveragingAndExportTests
{
    /// <summary>
    /// Each tuple array becomes one point's observations, numbered as sessions 1, 2, 3 in array
    /// order. Every session gets the same sigmas, and a repeated name replaces the earlier point.
    /// </summary>
    private static MultiSessionResult Combined(params (string Name, (double Lat, double Lon, double H, double Fix)[] Obs)[] points)
    {
        var m = new MultiSessionResult();
        foreach (var (name, obs) in points)
        {
            m.PointStats[name] = new PointStatistics
            {
                PointName = name,
                Observations = obs.Select((o, i) => new CoordinateObservation
                {
                    SessionNo = i + 1, Lat = o.Lat, Lon = o.Lon, Height = o.H, FixRate = o.Fix, SdN = 0.004, SdE = 0.003, SdU = 0.01
                }).ToList()
            };
        }
        return m;
    }

    [Fact]
    public void AverageOfThreeSessionsHasTheKnownMeanSpreadAndInterval()
    {
        var m = Combined(("P1", new[] { (35.0, 139.0, 50.00, 95.0), (35.0, 139.0, 50.02, 90.0), (35.0, 139.0, 50.04, 99.0) }));

        // With 50.0 passed, every session here (FixRate 90 to 99) is kept. The heights 50.00,
        // 50.02 and 50.04 give a mean of 50.02 with deviations of −2, 0 and +2 cm.
        var avg = MultiSessionAnalyzer.CalculateAverage(m, 50.0);

        var p = Assert.Single(avg.Points);
        Assert.Equal(50.02, p.MeanHeight, 9);
        Assert.Equal(0.02, p.StdDevHeight, 9);                        // sample SD of 0, 2, 4 cm
        Assert.Equal(0.02 / Math.Sqrt(3), p.StdErrorHeight, 9);
        Assert.Equal(4.303 * 0.02 / Math.Sqrt(3), p.ConfidenceIntervalHeight, 9);  // t(2) = 4.303
        Assert.Equal(0.02 * 1.96 * 1000, p.VerticalPrecision, 6);
        Assert.Equal(0.0, p.HorizontalPrecision, 9);
        Assert.Equal(3, p.ValidSessionCount);
        Assert.Equal(QualityGrade.Good, p.QualityGrade);               // 39.2 mm vertical ≤ 40
        Assert.Equal(1, avg.TotalPoints);
        Assert.Equal(1, avg.GoodCount);
    }

    [Fact]
    public void OutliersAndLowFixSessionsAreLeftOut()
    {
        // Six sessions differ by nanodegrees in latitude and alternate between 50.000 and 50.001 m
        // in height, so their mean is 50.0005.
        var obs = Enumerable.Range(0, 6).Select(i => (35.0 + 1e-9 * i, 139.0, 50.0 + 0.001 * (i % 2), 95.0)).ToList();
        obs.Add((35.0, 139.0, 52.0, 95.0));     // 2 m off in height
        obs.Add((35.0, 139.0, 50.0005, 20.0));   // FIX 20 %
        var m = Combined(("P1", obs.ToArray()));

        // Detection runs before averaging and marks the observation itself. The expected mean of
        // 50.0005 from six valid sessions shows that session 7 (the 2 m blunder) and session 8
        // (FixRate 20) both stay out of the average.
        var report = OutlierDetector.DetectOutliers(m.PointStats["P1"]);
        var avg = MultiSessionAnalyzer.CalculateAverage(m, 50.0);

        Assert.Equal(1, report.OutlierCount);
        Assert.Equal(7, report.DetectedOutliers.Single().SessionNo);
        Assert.True(m.PointStats["P1"].Observations[6].IsOutlier);
        var p = avg.Points.Single();
        Assert.Equal(50.0005, p.MeanHeight, 9);
        Assert.Equal(6, p.ValidSessionCount);
        Assert.Equal(new[] { 7, 8 }, p.ExcludedSessionIds);
        Assert.Equal(QualityGrade.Excellent, p.QualityGrade);
    }

    [Fact]
    public void GrubbsTestKeepsAgreeingSessionsAndFlagsABlunder()
    {
        var agree = Combined(("P1", new[] { (35.0, 139.0, 50.000, 95.0), (35.00000001, 139.0, 50.001, 95.0), (35.0, 139.0, 50.002, 95.0) }));
        // The agreeing set spreads over 2 mm. In the blunder set the fourth session lies about 5
        // cm from three sessions that are within 2 mm of one another, and only that session is
        // reported.
        var blunder = Combined(("P1", new[] { (35.0, 139.0, 50.000, 95.0), (35.0, 139.0, 50.001, 95.0), (35.0, 139.0, 50.002, 95.0), (35.0, 139.0, 50.05, 95.0) }));

        Assert.Equal(0, OutlierDetector.DetectOutliers(agree.PointStats["P1"]).OutlierCount);
        Assert.Equal(4, OutlierDetector.DetectOutliers(blunder.PointStats["P1"]).DetectedOutliers.Single().SessionNo);
    }

    [Fact]
    public void SingleSessionUsesItsOwnSigmasAndNoPointWithoutValidSessions()
    {
        // P2's only session has FixRate 10, below the 50.0 passed, so it yields no point at all;
        // P1 keeps its single session.
        var m = Combined(("P1", new[] { (35.0, 139.0, 50.0, 95.0) }), ("P2", new[] { (35.1, 139.1, 51.0, 10.0) }));
        var avg = MultiSessionAnalyzer.CalculateAverage(m, 50.0);
        var p = Assert.Single(avg.Points);
        // With one session the height interval is expected to be zero. The horizontal precision
        // then comes from the session's own SdN 0.004 and SdE 0.003 rather than from a spread: 5
        // mm × 1.96 = 9.8.
        Assert.Equal(0.0, p.ConfidenceIntervalHeight);
        Assert.Equal(0.005 * 1.96 * 1000, p.HorizontalPrecision, 6);   // √(4² + 3²) mm
        Assert.Equal(QualityGrade.Excellent, p.QualityGrade);
    }

    /// <summary>
    /// The first name holds angle brackets, so each export's escaping is exercised. Its heights
    /// 40.00 and 40.01 average to 40.005, and P2 repeats one coordinate in both sessions.
    /// </summary>
    private static MultiPointAverageResult TwoPoints() => MultiSessionAnalyzer.CalculateAverage(
        Combined(("基準<1>", new[] { (35.5, 139.25, 40.0, 95.0), (35.5, 139.25, 40.01, 95.0) }),
                 ("P2", new[] { (35.6, 139.75, 41.0, 95.0), (35.6, 139.75, 41.0, 95.0) })), 50.0);

    [Fact]
    public void GeoJsonHoldsThePointsInLonLatOrderAndTheMapEmbedsIt()
    {
        var avg = TwoPoints();
        var geoJson = GeoJsonExportService.GenerateGeoJson(avg, "現場A");

        using var doc = JsonDocument.Parse(geoJson);
        Assert.Equal("FeatureCollection", doc.RootElement.GetProperty("type").GetString());
        var f = doc.RootElement.GetProperty("features")[0];
        var c = f.GetProperty("geometry").GetProperty("coordinates");
        // GeoJSON orders coordinates as longitude, latitude, height, so index 0 is 139.25 and
        // index 1 is 35.5.
        Assert.Equal(139.25, c[0].GetDouble(), 9);
        Assert.Equal(35.5, c[1].GetDouble(), 9);
        Assert.Equal(40.005, c[2].GetDouble(), 9);
        Assert.Equal("基準<1>", f.GetProperty("properties").GetProperty("name").GetString());

        var html = GeoJsonExportService.GenerateGsiMapHtmlWithEmbeddedJson(geoJson, avg, "現場A");
        Assert.Contains("cyberjapandata.gsi.go.jp", html);
        Assert.Contains("\"FeatureCollection\"", html);
        Assert.Contains("139.75", html);
        // Splitting gives one more piece than there are matches, so this asserts exactly two
        // closing script tags in the page; an unescaped one inside the JSON would make three.
        Assert.Equal(1, html.Split("</script>").Length - 2);   // the data does not close the script early
    }

    [Fact]
    public void KmlPlacemarksAndKmzArchive()
    {
        var avg = TwoPoints();
        var kml = KmlExportService.GenerateKml(avg, "現場A", true);
        XNamespace ns = "http://www.opengis.net/kml/2.2";
        var marks = XDocument.Parse(kml).Descendants(ns + "Placemark").ToList();
        Assert.Equal(2, marks.Count);
        // Longitude comes first with nine decimals, and the 40.005 mean height is written with
        // four. Passing true also sets the absolute altitude mode.
        Assert.Equal("139.250000000,35.500000000,40.0050", marks[0].Descendants(ns + "coordinates").Single().Value);
        Assert.Equal("absolute", marks[0].Descendants(ns + "altitudeMode").Single().Value);
        // With false, the last placemark (P2) carries only longitude and latitude.
        Assert.Equal("139.750000000,35.600000000",
            XDocument.Parse(KmlExportService.GenerateKml(avg, "現場A", false)).Descendants(ns + "coordinates").Last().Value);

        var kmz = Path.Combine(Path.GetTempPath(), $"bs_{Guid.NewGuid():N}.kmz");
        KmlExportService.SaveAsKmz(kml, kmz);
        KmlExportService.SaveAsKmz(kml, kmz);   // an existing file is replaced
        using var zip = ZipFile.OpenRead(kmz);
        var entry = Assert.Single(zip.Entries);
        Assert.Equal("doc.kml", entry.FullName);
        using var reader = new StreamReader(entry.Open());
        Assert.Equal(2, XDocument.Parse(reader.ReadToEnd()).Descendants(ns + "Placemark").Count());
    }
}
