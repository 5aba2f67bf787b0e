/*
 * Drives DualUbxSessionService, UbxConversionService and BaselineAutoRunnerService end to end with
 * RINEX files that GnssTestData generates for given point coordinates. GenerateBaselines turns
 * sessions into baselines and Validate lists input errors. RunAnalysisAsync runs rnx2rtkp per
 * baseline and fills in vectors, fix rate and residual records. BuildNetworkGraph places points
 * from known coordinates plus vectors. The auto runner works on folders laid out as
 * project/<point>/rover.obs and rover.nav and returns a map from "from→to" keys to .pos paths.
 */
using System.Collections.ObjectModel;
using BaselineSolver.Analysis;
using BaselineSolver.Models;
using BaselineSolver.Services;
using Xunit;

namespace BaselineSolver.Tests;

/// <summary>
/// The static-session job: sessions of points → baselines → RTKLIB (convbin / rnx2rtkp) → parsed
/// vectors and statistics → network graph. Runs the real rnx2rtkp on generated RINEX data.
/// </summary>
public class StaticSessionTests
{
    /// <summary>
    /// The field is static, so every test in the class writes below the same folder; most tests use
    /// their own subfolder name.
    /// </summary>
    private static readonly string Dir = Path.Combine(Path.GetTempPath(), "bs_static_" + Guid.NewGuid().ToString("N")[..8]);

    private static SessionPoint RinexPoint(string name, string obs, string nav, bool known = false,
        (double Lat, double Lon, double H)? llh = null)
    {
        var p = new SessionPoint { PointName = name, DataSourceType = PointDataSourceType.Rinex, RinexObsPath = obs, RinexNavPath = nav, IsKnown = known };
        // Coordinates are set only when llh is given, which lets Validate flag a known point that
        // has none.
        if (llh is { } c) { p.Latitude = c.Lat; p.Longitude = c.Lon; p.EllipsoidalHeight = c.H; }
        return p;
    }

    private static ObservationSession Session(string name, params SessionPoint[] points)
    {
        var s = new ObservationSession(name);
        foreach (var p in points) s.Points.Add(p);
        return s;
    }

    [Fact]
    public void GenerateBaselinesPairsEveryPointWithTheKnownPointFirst()
    {
        var service = new DualUbxSessionService();
        var session = Session("S1", new SessionPoint { PointName = "P1" }, new SessionPoint { PointName = "P2" },
            new SessionPoint { PointName = "K", IsKnown = true, Latitude = 35, Longitude = 139, EllipsoidalHeight = 50 });

        // Three points give 3 × 2 / 2 = 3 pairs, matching the session's own BaselineCount.
        var baselines = service.GenerateBaselines(new[] { session });

        Assert.Equal(session.BaselineCount, baselines.Count);
        Assert.Equal(3, baselines.Count);
        Assert.Contains(baselines, b => b.FromPoint == "P1" && b.ToPoint == "P2");
        // Whatever order the points were added in, a baseline that touches the known point starts
        // from it and carries its coordinates.
        Assert.All(baselines.Where(b => b.ToPoint == "K" || b.FromPoint == "K"), b =>
        {
            Assert.Equal("K", b.FromPoint);
            Assert.True(b.FromIsKnown);
            Assert.Equal(35, b.FromLatitude);
        });
    }

    [Fact]
    public void ValidateReportsEachKindOfBadInput()
    {
        var service = new DualUbxSessionService();
        // An empty session list yields exactly one error, and a one-point session yields one error
        // asking for two or more points.
        Assert.Single(service.Validate(Array.Empty<ObservationSession>()));
        Assert.Contains("2点以上", service.Validate(new[] { Session("S1", new SessionPoint { PointName = "P1" }) }).Single());

        // One session holds five problems at once: a missing UBX file, missing .obs and .nav
        // files, a known point with no coordinates, and the name P1 used twice.
        var errors = service.Validate(new[]
        {
            Session("S2",
                new SessionPoint { PointName = "P1", UbxFilePath = "/no/such.ubx" },
                RinexPoint("P1", "/no/a.obs", "/no/a.nav", known: true))
        });
        Assert.Contains(errors, e => e.Contains("UBXファイル"));
        Assert.Contains(errors, e => e.Contains(".obs"));
        Assert.Contains(errors, e => e.Contains(".nav"));
        Assert.Contains(errors, e => e.Contains("既知点の座標"));
        Assert.Contains(errors, e => e.Contains("重複"));

        var (obs, nav) = GnssTestData.Write(Path.Combine(Dir, "v"), new[] { ("A", 35.0, 139.0, 50.0), ("B", 35.001, 139.001, 50.0) }, 2);
        // Generated files for two distinct points pass with no errors.
        Assert.Empty(service.Validate(new[] { Session("S3", RinexPoint("A", obs["A"], nav), RinexPoint("B", obs["B"], nav)) }));
    }

    [Fact]
    public async Task PreparePointFromRinexStagesTheFilesAndRejectsMissingOnes()
    {
        var (obs, nav) = GnssTestData.Write(Path.Combine(Dir, "p"), new[] { ("A", 35.0, 139.0, 50.0) }, 2);
        string root;
        using (var conv = new UbxConversionService())
        {
            // The root is read before disposal; after the using block the folder no longer exists.
            root = conv.SessionRootDir;
            await conv.PreparePointFromRinexAsync(obs["A"], nav, "PT1");
            // The observation file is copied unchanged to project/PT1/rover.obs under the session
            // root, and the navigation file to rover.nav beside it.
            Assert.Equal(File.ReadAllText(obs["A"]), File.ReadAllText(Path.Combine(root, "project", "PT1", "rover.obs")));
            Assert.True(File.Exists(Path.Combine(root, "project", "PT1", "rover.nav")));
            // A missing navigation file throws FileNotFoundException.
            await Assert.ThrowsAsync<FileNotFoundException>(() => conv.PreparePointFromRinexAsync(obs["A"], "/no/x.nav", "PT2"));
            // RINEX needs no conversion, so the raw-log path refuses it.
            await Assert.ThrowsAsync<InvalidOperationException>(() => conv.PreparePointAsync(obs["A"], "PT3", PointDataSourceType.Rinex));
        }
        Assert.False(Directory.Exists(root));
    }

    [Fact]
    public async Task RawLogThatConvbinCannotReadFails()
    {
        GnssTestData.Tool("convbin");
        var raw = Path.Combine(Dir, "empty.ubx");
        Directory.CreateDirectory(Dir);
        // The raw log is 64 zero bytes; preparing it fails with an InvalidOperationException whose
        // message names the file.
        File.WriteAllBytes(raw, new byte[64]);
        using var conv = new UbxConversionService();
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => conv.PreparePointAsync(raw, "U1"));
        Assert.Contains("empty.ubx", ex.Message);
    }

    [Fact]
    public async Task RunAnalysisSolvesTheBaselineFromAKnownPoint()
    {
        var exe = GnssTestData.Tool("rnx2rtkp");
        var rover = (Lat: 35.0036, Lon: 139.0033, H: 52.0);
        var (obs, nav) = GnssTestData.Write(Path.Combine(Dir, "run"), new[] { ("BASE", 35.0, 139.0, 50.0), ("ROVR", rover.Lat, rover.Lon, rover.H) });
        var service = new DualUbxSessionService();
        var baselines = service.GenerateBaselines(new[]
        {
            Session("S1", RinexPoint("ROVR", obs["ROVR"], nav), RinexPoint("BASE", obs["BASE"], nav, true, (35.0, 139.0, 50.0)))
        });
        var progress = new List<(int, int)>();

        // Only GPS is enabled; progress arrives as (Done, Total) pairs, which are collected.
        await service.RunAnalysisAsync(baselines, new Rnx2RtkpSettings { NavSys = Enums.NavSysFlags.GPS }, exe,
            new Progress<(int Done, int Total)>(p => progress.Add(p)));

        var b = Assert.Single(baselines);
        Assert.Equal("完了", b.Status);
        Assert.Equal("BASE", b.FromPoint);
        var from = GnssTestData.Ecef(35.0, 139.0, 50.0);
        var to = GnssTestData.Ecef(rover.Lat, rover.Lon, rover.H);
        // The solved vector must match the ECEF difference of the generated positions to two
        // decimal places.
        Assert.Equal(to.X - from.X, b.DX!.Value, 2);
        Assert.Equal(to.Y - from.Y, b.DY!.Value, 2);
        Assert.Equal(to.Z - from.Z, b.DZ!.Value, 2);
        // Every epoch is fixed, so the fix rate is 1.0 over 120 epochs, and the smallest ratio
        // among the fixed epochs is at least 3.
        Assert.Equal(1.0, b.FixRate);
        Assert.Equal(120, b.TotalEpochs);
        Assert.True(b.MinRatioAtFix >= 3.0);
        // .stat residual records: one per satellite, frequency and epoch
        Assert.NotNull(b.SatStatRecords);
        Assert.Contains(b.SatStatRecords!, r => r.Freq == 2 && r.Elevation > 15 && r.Valid);
        // The residual records cover every solved epoch: their distinct epochs equal TotalEpochs.
        Assert.Equal(b.TotalEpochs, b.SatStatRecords!.Select(r => r.Epoch).Distinct().Count());

        // The solved vector becomes a network baseline from the known point.
        var graph = service.BuildNetworkGraph(baselines);
        Assert.Equal(2, graph.Points.Count);
        // The graph stores the fix rate as a percentage, so 1.0 becomes 100.0, and ROVR's X is the
        // known BASE X plus DX.
        Assert.Equal(100.0, graph.Baselines.Single().FixRate);
        Assert.Equal(to.X, graph.Points.Single(p => p.Name == "ROVR").X, 2);
    }

    [Fact]
    public async Task RunAnalysisWithoutAKnownPointUsesTheBasePositionRnx2rtkpReports()
    {
        var exe = GnssTestData.Tool("rnx2rtkp");
        var (obs, nav) = GnssTestData.Write(Path.Combine(Dir, "free"), new[] { ("P1", 35.0, 139.0, 50.0), ("P2", 35.002, 138.998, 48.0) }, 60);
        var service = new DualUbxSessionService();
        var baselines = service.GenerateBaselines(new[] { Session("S1", RinexPoint("P1", obs["P1"], nav), RinexPoint("P2", obs["P2"], nav)) });

        // Neither point is known, so the base position comes from what rnx2rtkp reports, yet the
        // vector still matches the generated geometry.
        await service.RunAnalysisAsync(baselines, new Rnx2RtkpSettings(), exe);

        var from = GnssTestData.Ecef(35.0, 139.0, 50.0);
        var to = GnssTestData.Ecef(35.002, 138.998, 48.0);
        Assert.Equal(to.Y - from.Y, baselines[0].DY!.Value, 2);
    }

    [Fact]
    public async Task Rnx2rtkpFailureReachesTheBaselineStatus()
    {
        var (obs, nav) = GnssTestData.Write(Path.Combine(Dir, "bad"), new[] { ("A", 35.0, 139.0, 50.0), ("B", 35.001, 139.0, 50.0) }, 2);
        var service = new DualUbxSessionService();
        var baselines = service.GenerateBaselines(new[] { Session("S1", RinexPoint("A", obs["A"], nav), RinexPoint("B", "/no/b.obs", nav)) });
        // The only baseline of the second list is appended, so one run meets a missing .obs file
        // and then a failing program.
        baselines.Add(service.GenerateBaselines(new[] { Session("S2", RinexPoint("A", obs["A"], nav), RinexPoint("B", obs["B"], nav)) })[0]);

        // The second baseline reaches a program that exits with an error.
        await service.RunAnalysisAsync(baselines, new Rnx2RtkpSettings(), "/bin/false");

        // The first failure does not stop the run: each baseline gets its own error status, and
        // the failed one has no result.
        Assert.StartsWith("エラー", baselines[0].Status);
        Assert.Contains("b.obs", baselines[0].Status);
        Assert.StartsWith("エラー: rnx2rtkp失敗", baselines[1].Status);
        Assert.False(baselines[1].HasResult);
    }

    [Fact]
    public async Task AutoRunnerSolvesAdjacentPointsAndKeysTheirPosFiles()
    {
        var exe = GnssTestData.Tool("rnx2rtkp");
        var raw = Path.Combine(Dir, "auto", "raw1");
        var (obs, nav) = GnssTestData.Write(Path.Combine(Dir, "auto", "gen"), new[] { ("P1", 35.0, 139.0, 50.0), ("P2", 35.001, 139.002, 51.0) }, 30);
        // Copies the generated files into the project/<point>/rover.obs and rover.nav layout that
        // PreparePointFromRinexAsync produces.
        foreach (var p in new[] { "P1", "P2" })
        {
            Directory.CreateDirectory(Path.Combine(raw, "project", p));
            File.Copy(obs[p], Path.Combine(raw, "project", p, "rover.obs"));
            File.Copy(nav, Path.Combine(raw, "project", p, "rover.nav"));
        }
        var conf = Path.Combine(Dir, "auto", "auto.conf");
        // The conf is built from default settings and written to a file, the form the auto runner
        // takes.
        File.WriteAllText(conf, Rnx2RtkpConfBuilder.Build(new Rnx2RtkpSettings()));

        var keys = await BaselineAutoRunnerService.RunInterFreepointBaselinesAsync(
            new[] { "P1", "P2" }, new[] { raw }, conf, exe, new Dictionary<string, string> { ["OLD"] = "x.pos" });

        // Entries already in the passed map are kept alongside the new "P1→P2" key.
        Assert.Equal("x.pos", keys["OLD"]);
        var pos = keys["P1→P2"];
        // Zero-based field 5 of an RTKLIB .pos line is the quality flag, and 1 means a fixed
        // solution.
        Assert.Contains(File.ReadLines(pos), l => !l.StartsWith("%") && l.Split(' ', StringSplitOptions.RemoveEmptyEntries)[5] == "1");
    }

    [Fact]
    public async Task FixedToFreeRunTakesBothPointsFromOneSession()
    {
        var (obs, nav) = GnssTestData.Write(Path.Combine(Dir, "f2f", "gen"), new[] { ("K1", 35.0, 139.0, 50.0), ("F1", 35.001, 139.002, 51.0), ("X1", 35.002, 139.0, 50.0) }, 30);
        // Makes one session folder that holds the given points in the same project layout.
        string Raw(string name, params string[] points)
        {
            var raw = Path.Combine(Dir, "f2f", name);
            foreach (var p in points)
            {
                Directory.CreateDirectory(Path.Combine(raw, "project", p));
                File.Copy(obs[p], Path.Combine(raw, "project", p, "rover.obs"));
                File.Copy(nav, Path.Combine(raw, "project", p, "rover.nav"));
            }
            return raw;
        }
        var conf = Path.Combine(Dir, "f2f", "f2f.conf");
        File.WriteAllText(conf, Rnx2RtkpConfBuilder.Build(new Rnx2RtkpSettings()));

        // F1 is in both sessions, the fixed point K1 only in the second.
        var keys = await BaselineAutoRunnerService.RunFixedToFreeBaselinesAsync(
            new[] { "K1" }, new[] { "F1" }, new[] { Raw("raw1", "F1", "X1"), Raw("raw2", "K1", "F1") }, conf, GnssTestData.Tool("rnx2rtkp"), new Dictionary<string, string>());

        var pos = keys["K1→F1"];
        // Only raw2 holds both K1 and F1, so the solved .pos file lies under that session's
        // project folder.
        Assert.Contains(Path.Combine("raw2", "project"), pos);
        Assert.Contains(File.ReadLines(pos), l => !l.StartsWith("%") && l.Split(' ', StringSplitOptions.RemoveEmptyEntries)[5] == "1");
    }
}
