/*
 * Reads a sectioned text file into a NetworkGraph. Lines are trimmed, blank lines and lines
 * starting with # are skipped, and a line starting with [ switches the current section. META lines
 * set Title and Source, POINTS lines become survey points with geodetic and ECEF coordinates, and
 * BASELINES lines become baseline vectors with six variance terms. Lines in any other section, or
 * before the first header, are ignored. After every line has been read, the point, fixed-point and
 * baseline counts are stored on the graph.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Linq;
using BaselineSolver.Models;

namespace BaselineSolver.Services;

/// <summary>
/// ネットワークデータCSVフォーマットローダー
/// 
/// フォーマット:
///   - [META] セクション: TITLE, SOURCE
///   - [POINTS] セクション: id, name, lat, lon, height, is_fixed
///   - [BASELINES] セクション: from_id, to_id, dx, dy, dz, Sxx, Sxy, Sxz, Syy, Syz, Szz
/// </summary>
public class NetworkDataFileLoader
{
    /// <summary>
    /// Set only by META lines during Load, and not reset, so a file without TITLE keeps the value
    /// from an earlier Load on the same instance.
    /// </summary>
    public string Title { get; private set; } = "";
    public string Source { get; private set; } = "";

    /// <summary>
    /// CSVファイルから NetworkGraph を読み込む
    /// </summary>
    public NetworkGraph Load(string filePath)
    {
        if (!File.Exists(filePath))
            throw new FileNotFoundException($"ファイルが見つかりません: {filePath}");

        // Reads the whole file at once as UTF-8.
        var lines = File.ReadAllLines(filePath, Encoding.UTF8);
        var graph = new NetworkGraph();
        string currentSection = "";

        foreach (var rawLine in lines)
        {
            string line = rawLine.Trim();
            if (string.IsNullOrEmpty(line) || line.StartsWith("#"))
                continue;

            if (line.StartsWith("["))
            {
                // Header names are upper-cased after the brackets are trimmed, so [points] and
                // [Points] both select POINTS.
                currentSection = line.Trim('[', ']').ToUpper();
                continue;
            }

            // Unknown section names match no case and their lines are dropped.
            switch (currentSection)
            {
                case "META":
                    ParseMeta(line);
                    break;
                case "POINTS":
                    ParsePoint(line, graph);
                    break;
                case "BASELINES":
                    ParseBaseline(line, graph);
                    break;
            }
        }

        // The counts are taken after parsing, so they include every accepted line.
        graph.TotalPoints = graph.Points.Count;
        graph.FixedPoints = graph.Points.Count(p => p.IsFixed);
        graph.TotalBaselines = graph.Baselines.Count;

        return graph;
    }

    private void ParseMeta(string line)
    {
        // Only the first = splits key and value, so a value may contain =.
        var parts = line.Split('=', 2);
        // A line without = is skipped.
        if (parts.Length < 2) return;

        // Keys match case-insensitively; other keys are ignored, and a repeated key overwrites the
        // earlier value.
        var key = parts[0].Trim().ToUpper();
        var value = parts[1].Trim();

        if (key == "TITLE") Title = value;
        if (key == "SOURCE") Source = value;
    }

    private static void ParsePoint(string line, NetworkGraph graph)
    {
        var parts = line.Split(',');
        // Lines with fewer than six fields are skipped silently, and extra fields are ignored. A
        // line with enough fields that fails to parse stops the load with a FormatException naming
        // that line.
        if (parts.Length < 6) return;

        try
        {
            // Numbers take a decimal point whatever the machine's culture (the fields are comma-separated).
            int id = int.Parse(parts[0].Trim());
            string name = parts[1].Trim();
            // Latitude and longitude arrive in packed degrees-minutes-seconds form and are
            // converted by DmsToDecimal below.
            double latDms = double.Parse(parts[2].Trim(), CultureInfo.InvariantCulture);
            double lonDms = double.Parse(parts[3].Trim(), CultureInfo.InvariantCulture);
            double height = double.Parse(parts[4].Trim(), CultureInfo.InvariantCulture);
            // Only an exact 1 marks a fixed point; any other value means free.
            bool isFixed = parts[5].Trim() == "1";

            double lat = DmsToDecimal(latDms);
            double lon = DmsToDecimal(lonDms);

            // ECEF座標計算
            var (x, y, z) = Services.NetworkAdjustmentService.GeodeticToECEF(lat, lon, height);

            // Id is taken from the file, and it is the value that baseline lines refer to.
            graph.Points.Add(new SurveyPoint
            {
                Id = id,
                Name = name,
                Lat = lat,
                Lon = lon,
                Height = height,
                X = x,
                Y = y,
                Z = z,
                IsFixed = isFixed
            });
        }
        catch (Exception ex)
        {
            throw new FormatException($"[POINTS] パースエラー: '{line}'\n{ex.Message}");
        }
    }

    private static void ParseBaseline(string line, NetworkGraph graph)
    {
        var parts = line.Split(',');
        // Same rule as for points: a line with fewer than eleven fields is skipped.
        if (parts.Length < 11) return;

        try
        {
            // The from and to point ids are stored as given, with no lookup against the points
            // read so far.
            int from = int.Parse(parts[0].Trim());
            int to = int.Parse(parts[1].Trim());
            double dx = double.Parse(parts[2].Trim(), CultureInfo.InvariantCulture);
            double dy = double.Parse(parts[3].Trim(), CultureInfo.InvariantCulture);
            double dz = double.Parse(parts[4].Trim(), CultureInfo.InvariantCulture);
            double sxx = double.Parse(parts[5].Trim(), CultureInfo.InvariantCulture);
            double sxy = double.Parse(parts[6].Trim(), CultureInfo.InvariantCulture);
            double sxz = double.Parse(parts[7].Trim(), CultureInfo.InvariantCulture);
            double syy = double.Parse(parts[8].Trim(), CultureInfo.InvariantCulture);
            double syz = double.Parse(parts[9].Trim(), CultureInfo.InvariantCulture);
            double szz = double.Parse(parts[10].Trim(), CultureInfo.InvariantCulture);

            graph.Baselines.Add(new Baseline
            {
                Id = graph.Baselines.Count + 1,
                FromPointId = from,
                ToPointId = to,
                DX = dx,
                DY = dy,
                DZ = dz,
                Sxx = sxx,
                Sxy = sxy,
                Sxz = sxz,
                Syy = syy,
                Syz = syz,
                Szz = szz
            });
        }
        catch (Exception ex)
        {
            throw new FormatException($"[BASELINES] パースエラー: '{line}'\n{ex.Message}");
        }
    }

    private static double DmsToDecimal(double dms)
    {
        // Splits the packed value by truncation; e.g. 353012.5 gives 35 degrees, 30 minutes and
        // 12.5 seconds, so 35 + 0.5 + 0.003472 = 35.503472. Truncation goes toward zero, so for
        // negative input all three parts are negative and the sign carries through.
        int deg = (int)(dms / 10000);
        int min = (int)((dms - deg * 10000) / 100);
        double sec = dms - deg * 10000 - min * 100;
        return deg + (min / 60.0) + (sec / 3600.0);
    }
}
