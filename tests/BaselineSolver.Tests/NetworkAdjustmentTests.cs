/*
 * Runs the adjustment pipeline on a synthetic four-point network whose baselines are exact
 * differences of known ECEF coordinates, so adjusted coordinates must reproduce them within
 * millimetres. Graph builds the NetworkGraph fixtures that feed quality analysis, baseline
 * selection, preparation and NetworkAdjustmentService. Further tests load a network file, count
 * loops, and reach private NetworkGraphBuilder methods through reflection to check how pos files
 * become baselines and covariances.
 */
using System.Reflection;
using BaselineSolver.Models;
using BaselineSolver.Services;
using Xunit;

namespace BaselineSolver.Tests;

/// <summary>
/// Network graph → quality analysis → baseline selection → preparation → least-squares adjustment.
/// </summary>
public class NetworkAdjustmentTests
{
    /// <summary>
    /// Four points about 1 km apart at heights of 45–60 m; their ECEF coordinates are the truth
    /// every baseline is built from.
    /// </summary>
    private static readonly (double X, double Y, double Z) A = GnssTestData.Ecef(35.0, 139.0, 50.0);
    private static readonly (double X, double Y, double Z) B = GnssTestData.Ecef(35.01, 139.0, 60.0);
    private static readonly (double X, double Y, double Z) C = GnssTestData.Ecef(35.005, 139.01, 55.0);
    private static readonly (double X, double Y, double Z) D = GnssTestData.Ecef(34.995, 139.006, 45.0);

    /// <summary>A graph shaped like the one NetworkGraphBuilder makes: points with ECEF, vectors with covariances.</summary>
    private static NetworkGraph Graph(bool aFixed, bool bFixed, double fixRate = 98.0, params (int From, int To)[] pairs)
    {
        var xyz = new[] { A, B, C, D };
        var g = new NetworkGraph();
        string[] names = { "A", "B", "C", "D" };
        for (int i = 0; i < 4; i++)
        {
            // Only A and B can be held. Free points get zero coordinates, so the adjustment must
            // derive them from the baselines.
            bool isFixed = (i == 0 && aFixed) || (i == 1 && bFixed);
            g.Points.Add(new SurveyPoint
            {
                Id = i + 1, Name = names[i], IsFixed = isFixed,
                X = isFixed ? xyz[i].X : 0, Y = isFixed ? xyz[i].Y : 0, Z = isFixed ? xyz[i].Z : 0
            });
        }
        foreach (var (from, to) in pairs)
        {
            var (f, t) = (xyz[from - 1], xyz[to - 1]);
            // Each baseline is To minus From of the true coordinates, all share one covariance,
            // and Ids follow insertion order from 1.
            g.Baselines.Add(new Baseline
            {
                Id = g.Baselines.Count + 1, FromPointId = from, ToPointId = to,
                DX = t.X - f.X, DY = t.Y - f.Y, DZ = t.Z - f.Z,
                Length = Math.Sqrt(Math.Pow(t.X - f.X, 2) + Math.Pow(t.Y - f.Y, 2) + Math.Pow(t.Z - f.Z, 2)),
                FixRate = fixRate, Sxx = 1e-5, Syy = 1e-5, Szz = 2e-5, Sxy = 2e-6, IsSelected = true
            });
        }
        g.TotalPoints = 4;
        g.TotalBaselines = g.Baselines.Count;
        return g;
    }

    /// <summary>
    /// All six pairs of the four points, which forms the complete graph.
    /// </summary>
    private static readonly (int, int)[] Full = { (1, 3), (2, 3), (1, 4), (3, 4), (2, 4), (1, 2) };

    [Fact]
    public void AdjustmentRecoversFreePointsOfAConsistentNetwork()
    {
        var graph = Graph(true, true, 98.0, Full);
        // Holding A and B leaves six unknowns for 18 observations.
        var report = AdjustmentPreparationService.PrepareForAdjustment(graph, new List<int> { 1, 2 });
        Assert.True(report.IsReadyForAdjustment, string.Join(";", report.Warnings));

        var result = NetworkAdjustmentService.Execute(report);

        Assert.True(result.IsSuccess, result.ErrorMessage);
        var c = result.Points.Single(p => p.Name == "C");
        var d = result.Points.Single(p => p.Name == "D");
        Assert.Equal(C.X, c.X_Adj, 3);
        Assert.Equal(C.Z, c.Z_Adj, 3);
        Assert.Equal(D.Y, d.Y_Adj, 3);
        Assert.Equal(35.005, c.Lat_Adj, 7);
        Assert.All(result.Residuals, r => Assert.True(r.ResidualNorm < 1e-3));
        // Redundancy is observations minus unknowns: 6 × 3 − 2 × 3 = 12.
        Assert.Equal(report.ExpectedRedundancy, result.DegreesOfFreedom);
    }

    [Fact]
    public void ProvisionalAdjustmentWithOneFixedPointAndAllBaselines()
    {
        // The network editor's provisional run: one point held, every enabled baseline kept.
        var graph = Graph(true, false, 0.0, Full);
        // AllBaselines keeps all six baselines even at FixRate 0, and B is solved from A alone.
        var report = AdjustmentPreparationService.PrepareForAdjustment(graph, new List<int> { 1 }, SelectionStrategy.AllBaselines);
        var result = NetworkAdjustmentService.Execute(report);

        Assert.True(result.IsSuccess, result.ErrorMessage);
        Assert.Equal(6, report.FinalBaselineCount);
        Assert.Equal(B.Z, result.Points.Single(p => p.Name == "B").Z_Adj, 3);
    }

    [Fact]
    public void PreparationFailsWithoutAFixedPointOrEnoughBaselines()
    {
        // With no fixed point, preparation reports not ready and gives warnings, and Execute
        // refuses the report.
        var noFixed = AdjustmentPreparationService.PrepareForAdjustment(Graph(false, false, 98.0, Full), new List<int>());
        Assert.False(noFixed.IsReadyForAdjustment);
        Assert.NotEmpty(noFixed.Warnings);
        Assert.False(NetworkAdjustmentService.Execute(noFixed).IsSuccess);

        // One fixed point, three free points, one baseline: 3 observations for 9 unknowns.
        var thin = AdjustmentPreparationService.PrepareForAdjustment(Graph(true, false, 98.0, (1, 3)), new List<int> { 1 },
            SelectionStrategy.AllBaselines);
        Assert.False(thin.IsReadyForAdjustment);
        // A custom count of 1 on the full graph keeps a single baseline, which gives the same −6
        // as the thin graph.
        var thinCustom = AdjustmentPreparationService.PrepareWithCustomSelection(Graph(true, false, 98.0, Full), new List<int> { 1 }, 1);
        Assert.False(thinCustom.IsReadyForAdjustment);
        Assert.Equal(-6, thinCustom.ExpectedRedundancy);
    }

    [Fact]
    public void QualityAnalysisFollowsCustomThresholds()
    {
        var graph = Graph(true, true, 70.0, Full);
        // Every baseline has FixRate 70. Below the 80 cut-off each one is abnormal, above the 60
        // cut-off none is, and each then grades Fair.
        var strict = BaselineQualityAnalyzer.AnalyzeAllBaselines(graph, new QualityThresholds { FixRateThreshold = 80.0 });
        var loose = BaselineQualityAnalyzer.AnalyzeAllBaselines(graph, new QualityThresholds { FixRateThreshold = 60.0 });

        Assert.All(strict, r => Assert.True(r.IsAbnormal));
        Assert.DoesNotContain(loose, r => r.IsAbnormal);
        Assert.Equal(6, BaselineQualityAnalyzer.GetQualitySummary(strict).AbnormalCount);
        Assert.All(loose, r => Assert.Equal(QualityLevel.Fair, r.QualityLevel));
    }

    [Theory]
    [InlineData(SelectionStrategy.MinimumSpanningTree, 3)]
    [InlineData(SelectionStrategy.QualityBased, 6)]
    [InlineData(SelectionStrategy.AllBaselines, 6)]
    public void SelectionStrategiesChooseTheirBaselines(SelectionStrategy strategy, int expected)
    {
        // A spanning tree of four points has three edges. With every FixRate at 98, QualityBased
        // rejects none.
        var graph = Graph(true, true, 98.0, Full);
        var quality = BaselineQualityAnalyzer.AnalyzeAllBaselines(graph);
        var result = BaselineSelectionOptimizer.SelectBaselines(graph, quality, strategy);
        Assert.Equal(expected, result.SelectedCount);
        Assert.Equal(6 - expected, result.RejectedCount);
    }

    [Fact]
    public void RedundancyAndHybridStrategiesAddLoopsToTheSpanningTree()
    {
        var graph = Graph(true, true, 98.0, Full);
        var quality = BaselineQualityAnalyzer.AnalyzeAllBaselines(graph);
        var redundancy = BaselineSelectionOptimizer.SelectBaselines(graph, quality, SelectionStrategy.RedundancyBased);
        var hybrid = BaselineSelectionOptimizer.SelectBaselines(graph, quality, SelectionStrategy.Hybrid);
        // A range is asserted rather than a count: the tree's three edges plus at least one
        // closing baseline, up to all six.
        Assert.InRange(redundancy.SelectedCount, 4, 6);
        Assert.InRange(hybrid.SelectedCount, 4, 6);

        // Point ids of 1000 and more.
        graph.Points.ForEach(p => p.Id += 1000);
        graph.Baselines.ForEach(b => { b.FromPointId += 1000; b.ToPointId += 1000; });
        Assert.InRange(BaselineSelectionOptimizer.SelectBaselines(graph, quality, SelectionStrategy.RedundancyBased).SelectedCount, 4, 6);
    }

    [Fact]
    public void NetworkDataFileIsLoadedIntoAGraph()
    {
        var path = Path.Combine(Path.GetTempPath(), $"net_{Guid.NewGuid():N}.csv");
        // Coordinates are packed degrees-minutes-seconds: 350018.0 is 35°00′18″ = 35.005°, and
        // 1390036.0 is 139°00′36″ = 139.01°. The baseline line holds from, to, DX, DY, DZ and six
        // covariance terms, the last of which is read as Szz.
        File.WriteAllText(path,
            "[META]\nTITLE=Test net\nSOURCE=unit\n" +
            "[POINTS]\n# id,name,lat,lon,h,fixed\n1,A,350000.0,1390000.0,50.0,1\n2,C,350018.0,1390036.0,55.0,0\n" +
            "[BASELINES]\n1,2,-900.5,-260.25,455.75,1e-5,0,0,1e-5,0,2e-5\n");
        var loader = new NetworkDataFileLoader();

        // On a machine whose culture writes a decimal comma.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // de-DE writes 0,5 for 0.5, so the file's dots must parse whatever the culture. The
        // finally block restores the culture for the other tests.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        NetworkGraph graph;
        try { graph = loader.Load(path); }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }

        Assert.Equal("Test net", loader.Title);
        Assert.Equal(2, graph.TotalPoints);
        Assert.Equal(1, graph.FixedPoints);
        Assert.Equal(35.005, graph.Points[1].Lat, 9);
        Assert.Equal(139.01, graph.Points[1].Lon, 9);
        // The fixed point A gets ECEF coordinates matching Ecef(35, 139, 50) to the millimetre.
        Assert.Equal(A.X, graph.Points[0].X, 3);
        Assert.Equal(-260.25, graph.Baselines[0].DY);
        Assert.Equal(2e-5, graph.Baselines[0].Szz);
        Assert.Throws<FileNotFoundException>(() => loader.Load(path + ".missing"));
    }

    [Fact]
    public void EachLoopIsCountedOnce()
    {
        // The complete graph on four points holds four triangles and three four-point loops.
        Assert.Equal(7, NetworkAnalyzer.DetectAllLoops(Graph(true, false, 98.0, Full)).Count);
    }

    /// <summary>An RTKLIB llh .pos: fix rows at the point, then float rows 1 m away.</summary>
    private static string WritePos(string dir, string name, (double Lat, double Lon, double H) at, int fix, int flt)
    {
        var path = Path.Combine(dir, name + ".pos");
        // Rows are a minute apart. Fixed rows carry Q 1 and ratio 999.9, float rows carry Q 2 and
        // ratio 1.2, and all rows share sigmas of 3, 3 and 5 mm with zero cross terms.
        var rows = Enumerable.Range(0, fix + flt).Select(i => FormattableString.Invariant(
            $"2024/01/07 16:{40 + i:00}:00.000 {at.Lat:F9} {at.Lon:F9} {at.H + (i < fix ? 0 : 1):F4} {(i < fix ? 1 : 2)} 8 0.0030 0.0030 0.0050 0.0000 0.0000 0.0000 0.00 {(i < fix ? 999.9 : 1.2)}"));
        File.WriteAllLines(path, new[] { "%  GPST  latitude(deg) longitude(deg)  height(m)   Q  ns" }.Concat(rows));
        return path;
    }

    /// <summary>
    /// Reflects by name into a private static method of NetworkGraphBuilder; a renamed method makes
    /// GetMethod return null and the call throw.
    /// </summary>
    private static object? CallBuilder(string method, params object[] args) =>
        typeof(NetworkGraphBuilder).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

    [Fact]
    public void CustomRouteGivesEachObservedVectorOnceWithItsFixRate()
    {
        // Route P1→P2→P3→P1 with P1 held at a known coordinate 5 cm north of where it was observed,
        // keyed the way 網図解析 maps the main run's "<point>|S<session>" pos files onto the route.
        var dir = Directory.CreateTempSubdirectory().FullName;
        // P3 gets three fixed rows out of four, so 75 % of its rows are fixed.
        var (a, b, c) = ((35.0, 139.0, 50.0), (35.01, 139.0, 60.0), (35.005, 139.01, 55.0));
        string p1 = WritePos(dir, "P1_S1", a, 4, 0), p2 = WritePos(dir, "P2_S1", b, 4, 0), p3 = WritePos(dir, "P3_S1", c, 3, 1);
        string p1s2 = WritePos(dir, "P1_S2", a, 4, 0), p2s2 = WritePos(dir, "P2_S2", b, 4, 0);
        // Each directed key maps to the pos file of one end. The eight keys name four undirected
        // pairs: 1–2 in sessions 1 and 2, and 2–3 and 1–3 in session 1.
        var paths = new Dictionary<string, string>
        {
            ["P2→P1|S1"] = p1, ["P1→P2|S1"] = p2, ["P2→P1|S2"] = p1s2, ["P1→P2|S2"] = p2s2,
            ["P3→P2|S1"] = p2, ["P2→P3|S1"] = p3, ["P3→P1|S1"] = p1, ["P1→P3|S1"] = p3
        };
        // 0.00000045° of latitude is about 0.05 m (0.00000045 × 111 km), which is the 5 cm offset
        // of the held coordinate.
        var known = GnssTestData.Ecef(35.00000045, 139.0, 50.0);
        var points = new List<SurveyPoint>
        {
            new() { Id = 1, Name = "P1", IsFixed = true, Lat = 35.00000045, Lon = 139.0, X = known.X, Y = known.Y, Z = known.Z },
            new() { Id = 2, Name = "P2", Lat = 35.01, Lon = 139.0 },
            new() { Id = 3, Name = "P3", Lat = 35.005, Lon = 139.01 }
        };
        // Maps point id to ECEF as CreateBaseline receives it; only P1 has non-zero values.
        var cache = points.ToDictionary(p => p.Id, p => (p.X, p.Y, p.Z));

        var pairs = (List<(SurveyPoint From, SurveyPoint To, string Key)>)CallBuilder("ExtractBaselinePairs", paths, points)!;
        var baselines = pairs.Select((p, i) => (Baseline)CallBuilder("CreateBaseline", i + 1, p.From, p.To, p.Key, paths, cache)!).ToList();

        // Pairs are compared as min–max ids with their session suffix, so direction does not
        // matter but each pair and session appears once.
        Assert.Equal(new[] { "1-2|S1", "1-2|S2", "2-3|S1", "1-3|S1" },
            pairs.Select(p => $"{Math.Min(p.From.Id, p.To.Id)}-{Math.Max(p.From.Id, p.To.Id)}{p.Key[p.Key.IndexOf('|')..]}"));
        var xyz = new[] { GnssTestData.Ecef(a.Item1, a.Item2, a.Item3), GnssTestData.Ecef(b.Item1, b.Item2, b.Item3), GnssTestData.Ecef(c.Item1, c.Item2, c.Item3) };
        // The vectors equal the true differences despite P1's 5 cm offset, so the held coordinate
        // does not shift the observed vectors.
        foreach (var bl in baselines)
        {
            var (f, t) = (xyz[bl.FromPointId - 1], xyz[bl.ToPointId - 1]);
            Assert.Equal(t.X - f.X, bl.DX, 3);
            Assert.Equal(t.Z - f.Z, bl.DZ, 3);
        }
        // The third pair, 2–3 in session 1, reports 75, because three of P3's four rows are fixed.
        Assert.Equal(new[] { 100.0, 100.0, 75.0, 100.0 }, baselines.Select(b => b.FixRate));

        // The auto route on the same run: each free point from the fixed point's own pos in that session.
        var auto = new Dictionary<string, string> { ["P1|S1"] = p1, ["P2|S1"] = p2, ["P3|S1"] = p3 };
        var autoPairs = (List<(SurveyPoint From, SurveyPoint To, string Key)>)CallBuilder("ExtractBaselinePairs", auto, points)!;
        var toP3 = (Baseline)CallBuilder("CreateBaseline", 1, autoPairs[1].From, autoPairs[1].To, autoPairs[1].Key, auto, cache)!;
        // Auto keys carry one point per session. The pairs run from the held P1 to each free point
        // and are keyed by the free point's entry.
        Assert.Equal(new[] { "P2|S1", "P3|S1" }, autoPairs.Select(p => p.Key));
        // The P1→P3 vector is P3 minus P1 in true coordinates.
        Assert.Equal(xyz[2].Y - xyz[0].Y, toP3.DY, 3);
    }

    [Fact]
    public void PosCrossTermsAreSignedRootsOfTheCovariances()
    {
        // At 0°N 0°E, X is up, Y east and Z north; a pos sdne of -0.01 m is a covariance of -1e-4 m².
        var cov = ((double, double, double, double, double, double))CallBuilder("NeuToXyzCovariance", 0.02, 0.03, 0.05, -0.01, 0.0, 0.0, 0.0, 0.0)!;
        // The cross term keeps its sign: −0.01 × |−0.01| = −1e-4.
        Assert.Equal(-1e-4, cov.Item6, 9);
        // 0.0025 is 0.05², the square of the third sigma. It sits in the first element because up
        // lies along X here.
        Assert.Equal(0.0025, cov.Item1, 9);
    }
}
