using BaselineSolver.Models;

namespace BaselineSolver.Services;

/// <summary>
/// 多時系列解析サービス
/// 複数回解析した結果を統合し、統計処理を行う
/// </summary>
public class MultiSessionAnalyzer
{
    /// <summary>
    /// 複数セッションの結果を統合して統計処理を実行
    /// </summary>
    public static MultiSessionResult CombineSessions(List<SessionResult> sessions)
    {
        var result = new MultiSessionResult
        {
            Sessions = sessions,
            TotalSessions = sessions.Count,
            ValidSessions = sessions.Count(s => s.IsValid)
        };

        // 各観測点の統計を計算
        var pointNames = sessions.SelectMany(s => s.Results).Select(r => r.FileName).Distinct().ToList();

        foreach (var pointName in pointNames)
        {
            var pointStats = CalculatePointStatistics(pointName, sessions);
            result.PointStats[pointName] = pointStats;
        }

        return result;
    }

    /// <summary>
    /// 特定の観測点について統計を計算
    /// </summary>
    private static PointStatistics CalculatePointStatistics(string pointName, List<SessionResult> sessions)
    {
        var stats = new PointStatistics { PointName = pointName };

        // 各セッションから該当観測点のデータを抽出
        foreach (var session in sessions.Where(s => s.IsValid))
        {
            var result = session.Results.FirstOrDefault(r => r.FileName == pointName);

            // A "-" in any coordinate means there is no position, so the point is not used for
            // this session.
            if (result != null && result.Lat != "-" && result.Lon != "-" && result.Hgt != "-")
            {
                try
                {
                    // If any Parse fails, including on FixRate, the whole observation is dropped,
                    // and the parse uses the current culture's number format.
                    var obs = new CoordinateObservation
                    {
                        SessionNo = session.SessionNo,
                        Lat = double.Parse(result.Lat),
                        Lon = double.Parse(result.Lon),
                        Height = double.Parse(result.Hgt),
                        FixRate = double.Parse(result.FixRate),
                        IsValid = true,
                        // 精度情報を追加
                        SdN = result.SdN,
                        SdE = result.SdE,
                        SdU = result.SdU
                    };

                    stats.Observations.Add(obs);
                }
                catch (Exception)
                {
                    // 数値変換エラーはスキップ
                }
            }
        }

        // 統計値を計算
        stats.TotalObservationCount = stats.Observations.Count;
        // This always equals TotalObservationCount, because only observations marked valid are
        // ever added.
        stats.ValidObservationCount = stats.Observations.Count(o => o.IsValid);

        if (stats.Observations.Any())
        {
            CalculateStatistics(stats);
        }

        return stats;
    }

    /// <summary>
    /// 統計量を計算（平均、標準偏差、RMS等）
    /// </summary>
    private static void CalculateStatistics(PointStatistics stats)
    {
        // Every observation built here has IsValid set to true, so only IsOutlier can leave
        // something out, and nothing shown here ever sets it.
        var validObs = stats.Observations.Where(o => o.IsValid && !o.IsOutlier).ToList();

        if (!validObs.Any())
        {
            return;
        }

        // 平均
        stats.MeanLat = validObs.Average(o => o.Lat);
        stats.MeanLon = validObs.Average(o => o.Lon);
        stats.MeanHeight = validObs.Average(o => o.Height);

        // 標準偏差
        if (validObs.Count > 1)
        {
            stats.StdDevLat = CalculateStdDev(validObs.Select(o => o.Lat), stats.MeanLat);
            stats.StdDevLon = CalculateStdDev(validObs.Select(o => o.Lon), stats.MeanLon);
            stats.StdDevHeight = CalculateStdDev(validObs.Select(o => o.Height), stats.MeanHeight);

            // RMS（真値からのズレ = 平均からのズレで近似）
            stats.RmsLat = CalculateRms(validObs.Select(o => o.Lat), stats.MeanLat);
            stats.RmsLon = CalculateRms(validObs.Select(o => o.Lon), stats.MeanLon);
            stats.RmsHeight = CalculateRms(validObs.Select(o => o.Height), stats.MeanHeight);
        }
    }

    /// <summary>
    /// 標準偏差を計算
    /// </summary>
    private static double CalculateStdDev(IEnumerable<double> values, double mean)
    {
        // Divides by N, not N−1, so this is the population standard deviation; two observations of
        // 10.0 and 10.2 around a mean of 10.1 give 0.1.
        var avgSquaredDiff = values.Average(v => Math.Pow(v - mean, 2));
        return Math.Sqrt(avgSquaredDiff);
    }

    /// <summary>
    /// RMSを計算（平均からのズレで近似）
    /// </summary>
    private static double CalculateRms(IEnumerable<double> values, double mean)
    {
        // RMSとして、平均からのズレの二乗平均平方根を使用
        var avgSquaredError = values.Average(v => Math.Pow(v - mean, 2));
        // This uses the same formula as CalculateStdDev, so each Rms value always equals the
        // matching StdDev value.
        return Math.Sqrt(avgSquaredError);
    }

    /// <summary>
    /// セッションの妥当性をチェック
    /// </summary>
    public static void ValidateSession(SessionResult session)
    {
        // RAWフォルダの存在確認
        if (!Directory.Exists(session.RawDir))
        {
            session.IsValid = false;
            session.ErrorMessage = "RAWフォルダが存在しません";
            return;
        }

        // 解析結果の存在確認
        if (session.Results.Count == 0)
        {
            session.IsValid = false;
            session.ErrorMessage = "解析結果が空です";
            return;
        }

        // 有効な解析結果の割合を計算
        var validResults = session.Results.Where(r => r.FixRate != "0.0" && r.Status != "失敗").ToList();
        
        if (validResults.Count == 0)
        {
            session.IsValid = false;
            session.ErrorMessage = "有効な解析結果がありません";
            return;
        }

        // 統計情報を計算
        session.TotalPoints = session.Results.Count;
        session.ValidPoints = validResults.Count;
        // A FixRate that cannot be parsed counts as 0, which pulls the average down instead of
        // being left out.
        session.AverageFixRate = validResults.Average(r => double.TryParse(r.FixRate, out var v) ? v : 0);

        session.IsValid = true;
    }

    /// <summary>
    /// セッション間の一貫性をチェック
    /// </summary>
    public static List<string> CheckConsistency(List<SessionResult> sessions)
    {
        var warnings = new List<string>();

        if (sessions.Count < 2)
        {
            return warnings;
        }

        // 観測点数の一貫性チェック
        var pointCounts = sessions.Select(s => s.Results.Count).Distinct().ToList();
        if (pointCounts.Count > 1)
        {
            warnings.Add($"セッション間で観測点数が異なります（{string.Join(", ", pointCounts)}点）");
        }

        // 観測点名の一貫性チェック
        var firstSessionPoints = sessions[0].Results.Select(r => r.FileName).OrderBy(n => n).ToList();
        for (int i = 1; i < sessions.Count; i++)
        {
            var currentPoints = sessions[i].Results.Select(r => r.FileName).OrderBy(n => n).ToList();
            if (!firstSessionPoints.SequenceEqual(currentPoints))
            {
                // i + 1 gives the 1-based session position in the list, not SessionNo.
                warnings.Add($"セッション{i + 1}の観測点名が一致しません");
            }
        }

        // Fix率の大きな乖離チェック
        var fixRates = sessions.Select(s => s.AverageFixRate).ToList();
        // This includes invalid sessions, whose AverageFixRate may never have been set by
        // ValidateSession.
        var maxFixRate = fixRates.Max();
        var minFixRate = fixRates.Min();
        
        // The threshold is 30 percentage points, so rates of 60.0 and 95.0 trigger a warning.
        if (maxFixRate - minFixRate > 30)
        {
            warnings.Add($"セッション間でFix率に大きな差があります（{minFixRate:F1}% 〜 {maxFixRate:F1}%）");
        }

        return warnings;
    }
}
