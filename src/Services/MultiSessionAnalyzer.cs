/*
 * Turns per-point coordinate strings from several analysis sessions into per-point statistics,
 * averaged positions and precision grades. ValidateSession sets each session's IsValid flag,
 * counts and average fix rate. CombineSessions then gathers every point name, and parses that
 * point's numbers from valid sessions only into CoordinateObservation lists. CalculateAverage
 * filters those lists by outlier flag and a minimum fix rate to get means, standard errors,
 * t-based intervals and quality grades. CheckConsistency compares the sessions' point sets and fix
 * rates and returns warning strings, reading the IsValid and AverageFixRate values that
 * ValidateSession writes.
 */
using System.IO;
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
        // TotalSessions includes invalid sessions. ValidSessions reflects the IsValid flags at the
        // moment of this call.
        var result = new MultiSessionResult
        {
            Sessions = sessions,
            TotalSessions = sessions.Count,
            ValidSessions = sessions.Count(s => s.IsValid)
        };

        // 各観測点の統計を計算
        var pointNames = sessions.SelectMany(s => s.Results).Select(r => r.FileName).Distinct().ToList();

        // Names come from all sessions, including invalid ones, so a point seen only in invalid
        // sessions still gets an entry, with an empty observation list.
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
            // If a session holds the same FileName twice, only the first match is used.
            var result = session.Results.FirstOrDefault(r => r.FileName == pointName);

            // "-" marks a missing coordinate. FixRate is not checked here, so an unparsable
            // FixRate fails inside the try and drops the whole observation.
            if (result != null && result.Lat != "-" && result.Lon != "-" && result.Hgt != "-")
            {
                // double.Parse uses the current culture. Any parse failure skips this session's
                // observation for the point instead of aborting the combine.
                try
                {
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
        // Every observation added above has IsValid = true, so both counts are equal here.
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
        // IsOutlier is not set in this class, so outliers are excluded only if some other code
        // marks them.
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
            // This divides by n (population), unlike SampleStdDev in CalculateAverage. For values
            // 1 and 3 (mean 2) it gives 1, while the sample form gives √2 ≈ 1.414. With one
            // observation, the deviation and RMS fields keep their prior values.
            stats.StdDevLat = CalculateStdDev(validObs.Select(o => o.Lat), stats.MeanLat);
            stats.StdDevLon = CalculateStdDev(validObs.Select(o => o.Lon), stats.MeanLon);
            stats.StdDevHeight = CalculateStdDev(validObs.Select(o => o.Height), stats.MeanHeight);

            // RMS（真値からのズレ = 平均からのズレで近似）
            stats.RmsLat = CalculateRms(validObs.Select(o => o.Lat), stats.MeanLat);
            // RMS about the mean uses the same formula as CalculateStdDev, so each Rms field
            // equals its StdDev field.
            stats.RmsLon = CalculateRms(validObs.Select(o => o.Lon), stats.MeanLon);
            stats.RmsHeight = CalculateRms(validObs.Select(o => o.Height), stats.MeanHeight);
        }
    }

    /// <summary>95%両側 t 値（自由度 1〜30、以降は正規分布の 1.96）</summary>
    private static readonly double[] T95 =
    {
        12.706, 4.303, 3.182, 2.776, 2.571, 2.447, 2.365, 2.306, 2.262, 2.228,
        2.201, 2.179, 2.160, 2.145, 2.131, 2.120, 2.110, 2.101, 2.093, 2.086,
        2.080, 2.074, 2.069, 2.064, 2.060, 2.056, 2.052, 2.048, 2.045, 2.042
    };

    /// <summary>
    /// 統計平均計算。点ごとに、外れ値でなく FIX 率が閾値（%）以上の観測で平均を取り、
    /// 標準偏差（標本）、標準誤差 σ/√n、95%信頼区間 t×SE、水平・垂直精度（RMS×1.96、mm）と品質評価を求める。
    /// 有効な観測が1つだけの点は、その観測の標準偏差（SdN/SdE/SdU）を精度に使う。
    /// </summary>
    public static MultiPointAverageResult CalculateAverage(MultiSessionResult combined, double minFixRate)
    {
        // This is the length of one degree on the equator. Latitude spreads convert with it
        // directly, and longitude spreads are further scaled by cos(latitude).
        const double MetersPerDegree = 111319.49;
        var result = new MultiPointAverageResult { ProcessDate = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") };

        foreach (var stats in combined.PointStats.Values)
        {
            // minFixRate is compared with FixRate as parsed, so both must use the same percent
            // scale.
            var used = stats.Observations.Where(o => o.IsValid && !o.IsOutlier && o.FixRate >= minFixRate).ToList();
            // A point with no usable observation is left out of Points entirely and is not counted
            // in TotalPoints.
            if (used.Count == 0) continue;

            int n = used.Count;
            // ExcludedSessionIds lists the session numbers of observations that failed the outlier
            // or fix-rate filter.
            var avg = new AverageResult
            {
                PointName = stats.PointName,
                MeanLat = used.Average(o => o.Lat),
                MeanLon = used.Average(o => o.Lon),
                MeanHeight = used.Average(o => o.Height),
                ValidSessionCount = n,
                TotalSessionCount = stats.Observations.Count,
                ExcludedSessionIds = stats.Observations.Except(used).Select(o => o.SessionNo).ToList()
            };
            avg.StdDevLat = SampleStdDev(used.Select(o => o.Lat), avg.MeanLat);
            avg.StdDevLon = SampleStdDev(used.Select(o => o.Lon), avg.MeanLon);
            avg.StdDevHeight = SampleStdDev(used.Select(o => o.Height), avg.MeanHeight);

            double sqrtN = Math.Sqrt(n);
            avg.StdErrorLat = avg.StdDevLat / sqrtN;
            avg.StdErrorLon = avg.StdDevLon / sqrtN;
            avg.StdErrorHeight = avg.StdDevHeight / sqrtN;
            // n observations give n−1 degrees of freedom, and T95[0] is for df 1, hence index n−2.
            // For n = 5, df 4 gives T95[3] = 2.776. For n = 32, df 31 exceeds the table, so 1.96
            // is used. For n = 1, t and the interval are 0.
            double t = n < 2 ? 0 : n - 1 <= T95.Length ? T95[n - 2] : 1.96;
            avg.ConfidenceIntervalLat = t * avg.StdErrorLat;
            avg.ConfidenceIntervalLon = t * avg.StdErrorLon;
            avg.ConfidenceIntervalHeight = t * avg.StdErrorHeight;

            // 北・東・上のばらつき（m）
            double sN = n > 1 ? avg.StdDevLat * MetersPerDegree : used[0].SdN;
            // A degree of longitude shrinks with cos(latitude). At 35°, 1e-7° of longitude is
            // about 0.0111 m × 0.819 ≈ 0.0091 m. With one observation the sample deviation is 0,
            // so that session's own SdN/SdE/SdU are used instead.
            double sE = n > 1 ? avg.StdDevLon * MetersPerDegree * Math.Cos(avg.MeanLat * Math.PI / 180.0) : used[0].SdE;
            double sU = n > 1 ? avg.StdDevHeight : used[0].SdU;
            // The factor 1.96 gives a 95% level and 1000 converts to mm. For example, sN = 3 mm
            // and sE = 4 mm give 5 mm × 1.96 = 9.8 mm.
            avg.HorizontalPrecision = Math.Sqrt(sN * sN + sE * sE) * 1.96 * 1000.0;
            // Each grade below needs both limits. H 9.8 mm with V 25 mm fails Excellent (V > 20)
            // and becomes Good.
            avg.VerticalPrecision = sU * 1.96 * 1000.0;

            (avg.QualityGrade, avg.QualityComment) =
                avg.HorizontalPrecision <= 10 && avg.VerticalPrecision <= 20 ? (QualityGrade.Excellent, "優") :
                avg.HorizontalPrecision <= 20 && avg.VerticalPrecision <= 40 ? (QualityGrade.Good, "良") :
                avg.HorizontalPrecision <= 50 && avg.VerticalPrecision <= 100 ? (QualityGrade.Fair, "可") :
                (QualityGrade.Poor, "不可");
            result.Points.Add(avg);
        }

        // Counts and averages cover only points that had usable observations. With no points, the
        // average precisions keep their defaults.
        result.TotalPoints = result.Points.Count;
        result.ExcellentCount = result.Points.Count(p => p.QualityGrade == QualityGrade.Excellent);
        result.GoodCount = result.Points.Count(p => p.QualityGrade == QualityGrade.Good);
        result.FairCount = result.Points.Count(p => p.QualityGrade == QualityGrade.Fair);
        result.PoorCount = result.Points.Count(p => p.QualityGrade == QualityGrade.Poor);
        if (result.Points.Count > 0)
        {
            result.AverageHorizontalPrecision = result.Points.Average(p => p.HorizontalPrecision);
            result.AverageVerticalPrecision = result.Points.Average(p => p.VerticalPrecision);
        }
        return result;
    }

    /// <summary>標本標準偏差（n−1 で割る）。1件なら 0。</summary>
    private static double SampleStdDev(IEnumerable<double> values, double mean)
    {
        var list = values.ToList();
        // For 1 and 3 with mean 2, the squared deviations sum to 2, divided by n−1 = 1, giving √2.
        // Fewer than two values return 0 instead of dividing by zero.
        return list.Count < 2 ? 0 : Math.Sqrt(list.Sum(v => (v - mean) * (v - mean)) / (list.Count - 1));
    }

    /// <summary>
    /// 標準偏差を計算
    /// </summary>
    private static double CalculateStdDev(IEnumerable<double> values, double mean)
    {
        // Average throws on an empty sequence. The only caller passes more than one value.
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
            // The checks run in order, and the first failure returns early. TotalPoints,
            // ValidPoints and AverageFixRate are then left as they were.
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
        
        // The match is on the exact string "0.0", so "0" or "0.00" still counts as a valid result.
        if (validResults.Count == 0)
        {
            session.IsValid = false;
            session.ErrorMessage = "有効な解析結果がありません";
            return;
        }

        // 統計情報を計算
        session.TotalPoints = session.Results.Count;
        session.ValidPoints = validResults.Count;
        // An unparsable FixRate counts as 0 in this average but still counts among ValidPoints.
        session.AverageFixRate = validResults.Average(r => double.TryParse(r.FixRate, out var v) ? v : 0);

        session.IsValid = true;
    }

    /// <summary>
    /// セッション間の一貫性をチェック
    /// </summary>
    public static List<string> CheckConsistency(List<SessionResult> sessions)
    {
        var warnings = new List<string>();

        // With fewer than two sessions there is nothing to compare, so the list is empty.
        if (sessions.Count < 2)
        {
            return warnings;
        }

        // 観測点数の一貫性チェック
        var pointCounts = sessions.Select(s => s.Results.Count).Distinct().ToList();
        // Results.Count includes duplicate names, so duplicates alone can change a session's
        // count.
        if (pointCounts.Count > 1)
        {
            warnings.Add($"セッション間で観測点数が異なります（{string.Join(", ", pointCounts)}点）");
        }

        // 観測点名の一貫性チェック
        var firstSessionPoints = sessions[0].Results.Select(r => r.FileName).OrderBy(n => n).ToList();
        for (int i = 1; i < sessions.Count; i++)
        {
            var currentPoints = sessions[i].Results.Select(r => r.FileName).OrderBy(n => n).ToList();
            // Sorting makes order irrelevant, but duplicates still cause a mismatch. The message
            // numbers sessions from 1.
            if (!firstSessionPoints.SequenceEqual(currentPoints))
            {
                warnings.Add($"セッション{i + 1}の観測点名が一致しません");
            }
        }

        // Fix率の大きな乖離チェック
        // Only valid sessions: an invalid one's AverageFixRate may never have been set by
        // ValidateSession.
        var fixRates = sessions.Where(s => s.IsValid).Select(s => s.AverageFixRate).DefaultIfEmpty().ToList();
        // DefaultIfEmpty yields a single 0 when no session is valid, so Max and Min do not throw
        // and the spread is 0.
        var maxFixRate = fixRates.Max();
        var minFixRate = fixRates.Min();
        
        // The limit is 30 percentage points. For example, 95% and 60% differ by 35 and trigger the
        // warning.
        if (maxFixRate - minFixRate > 30)
        {
            warnings.Add($"セッション間でFix率に大きな差があります（{minFixRate:F1}% 〜 {maxFixRate:F1}%）");
        }

        return warnings;
    }
}
