/*
 * Scores each baseline of a network graph against QualityThresholds and summarizes the scores. For
 * each baseline it looks up both endpoint names, flags a low fix rate, estimates a residual norm
 * from the variances and averages the closure ratios of loops containing it. It then assigns a
 * fix-rate band and marks the baseline abnormal, which overrides the band. After all baselines are
 * scored, residuals become z-scores across the whole set, and GetQualitySummary counts levels and
 * abnormal results.
 */
using BaselineSolver.Models;

namespace BaselineSolver.Services;

/// <summary>
/// 基線品質を統計的に分析するサービス
/// </summary>
public class BaselineQualityAnalyzer
{
    /// <summary>
    /// 各基線の品質を計算
    /// </summary>
    public static List<BaselineQualityResult> AnalyzeAllBaselines(NetworkGraph graph)
    {
        return AnalyzeAllBaselines(graph, new QualityThresholds());
    }

    /// <summary>
    /// カスタム閾値で各基線の品質を計算
    /// </summary>
    public static List<BaselineQualityResult> AnalyzeAllBaselines(NetworkGraph graph, QualityThresholds thresholds)
    {
        var results = new List<BaselineQualityResult>();

        foreach (var baseline in graph.Baselines)
        {
            var result = AnalyzeBaseline(graph, baseline, thresholds);
            results.Add(result);
        }

        // 標準化残差の計算
        CalculateStandardizedResiduals(results);

        // Results follow the order of graph.Baselines.
        return results;
    }

    /// <summary>
    /// 個別基線の分析
    /// </summary>
    private static BaselineQualityResult AnalyzeBaseline(NetworkGraph graph, Baseline baseline, QualityThresholds th)
    {
        // First throws when an endpoint ID is not in Points, which aborts the whole analysis.
        var fromPoint = graph.Points.First(p => p.Id == baseline.FromPointId);
        var toPoint = graph.Points.First(p => p.Id == baseline.ToPointId);

        var result = new BaselineQualityResult
        {
            BaselineId = baseline.Id,
            FromPointName = fromPoint.Name,
            ToPointName = toPoint.Name,
            Length = baseline.Length,
            FixRate = baseline.FixRate,
            OriginalBaseline = baseline
        };

        // Fix率評価
        EvaluateFixRate(result, th);

        // 残差の推定（基線自体には残差情報がないため、分散から逆算）
        result.ResidualNorm = CalculateResidualNorm(baseline);

        // ループ誤差への寄与を推定
        result.LoopErrorContribution = CalculateLoopErrorContribution(graph, baseline);

        // 品質レベルの判定
        DetermineQualityLevel(result, th);

        // 異常判定
        DetectAbnormality(result, th);

        return result;
    }

    /// <summary>
    /// Fix率評価
    /// </summary>
    private static void EvaluateFixRate(BaselineQualityResult result, QualityThresholds th)
    {
        // Only the reason is added here; IsAbnormal for the same condition is set later in
        // DetectAbnormality.
        if (result.FixRate < th.FixRateThreshold)
        {
            result.AbnormalReasons.Add($"Fix率が低い ({result.FixRate:F1}% < {th.FixRateThreshold}%)");
        }
    }

    /// <summary>
    /// 基線の分散から残差ノルムを推定
    /// </summary>
    private static double CalculateResidualNorm(Baseline baseline)
    {
        // 分散の平均の平方根の3倍を残差の代表値とする
        return Math.Sqrt((baseline.Sxx + baseline.Syy + baseline.Szz) / 3.0) * 3;
    }

    /// <summary>
    /// ループ誤差への寄与を計算
    /// </summary>
    private static double CalculateLoopErrorContribution(NetworkGraph graph, Baseline baseline)
    {
        // Without loops the contribution is 0, so the loop check cannot flag the baseline.
        if (graph.Loops == null || graph.Loops.Count == 0)
            return 0;

        // この基線を含むループを探す
        var containingLoops = graph.Loops.Where(l => l.BaselineIds != null && l.BaselineIds.Contains(baseline.Id)).ToList();

        // Loops with closure 0.02 over 1000 m and 0.03 over 500 m give (0.00002 + 0.00006) / 2 =
        // 0.00004; a zero-length loop adds 0 to the average.
        if (containingLoops.Count == 0)
            return 0;

        // 各ループの閉合差 / ループ全長を平均
        return containingLoops.Average(l => l.TotalLength > 0 ? l.ClosureErrorTotal / l.TotalLength : 0);
    }

    /// <summary>
    /// 残差の標準化（Z-score）
    /// </summary>
    private static void CalculateStandardizedResiduals(List<BaselineQualityResult> results)
    {
        if (results.Count == 0) return;

        // Population standard deviation: residuals 0.03, 0.05 and 0.07 m give mean 0.05, deviation
        // about 0.0163 and z-scores about -1.22, 0 and 1.22.
        double mean = results.Average(r => r.ResidualNorm);
        double stdDev = Math.Sqrt(results.Average(r => Math.Pow(r.ResidualNorm - mean, 2)));

        // Equal residuals give a deviation of 0; using 1 instead makes every z-score 0 and avoids
        // dividing by zero.
        if (stdDev < 1e-10) stdDev = 1;

        foreach (var result in results)
        {
            result.StandardizedResidual = (result.ResidualNorm - mean) / stdDev;
        }
    }

    /// <summary>
    /// 品質レベルの判定
    /// </summary>
    private static void DetermineQualityLevel(BaselineQualityResult result, QualityThresholds th)
    {
        // Bands are tested from the top down; with the defaults, 85% is Good and 59% is Poor.
        if (result.FixRate >= th.FixRateExcellent)
            result.QualityLevel = QualityLevel.Excellent;
        else if (result.FixRate >= th.FixRateGood)
            result.QualityLevel = QualityLevel.Good;
        else if (result.FixRate >= th.FixRateFair)
            result.QualityLevel = QualityLevel.Fair;
        else
            result.QualityLevel = QualityLevel.Poor;
    }

    /// <summary>
    /// 異常判定
    /// </summary>
    private static void DetectAbnormality(BaselineQualityResult result, QualityThresholds th)
    {
        // EvaluateFixRate already added the reason text for this case.
        if (result.FixRate < th.FixRateThreshold)
            result.IsAbnormal = true;

        // ResidualNorm is in metres and printed ×100 as cm: Sxx, Syy and Szz all 0.0004 give
        // 3·sqrt(0.0004) = 0.06 m, above the default 0.05.
        if (result.ResidualNorm > th.ResidualThreshold)
        {
            result.IsAbnormal = true;
            result.AbnormalReasons.Add($"残差が大きい ({result.ResidualNorm * 100:F1}cm > {th.ResidualThreshold * 100:F1}cm)");
        }

        if (result.LoopErrorContribution > th.LoopErrorRatioThreshold)
        {
            result.IsAbnormal = true;
            result.AbnormalReasons.Add($"ループ誤差への寄与が大きい ({result.LoopErrorContribution:F4})");
        }

        // Runs after DetermineQualityLevel, so Abnormal replaces the fix-rate band.
        if (result.IsAbnormal)
            result.QualityLevel = QualityLevel.Abnormal;
    }

    /// <summary>
    /// 品質サマリーを取得
    /// </summary>
    public static QualitySummary GetQualitySummary(List<BaselineQualityResult> results)
    {
        // Abnormal results lose their band, so the five counts add up to TotalBaselines.
        // Enumerable.Average throws on an empty sequence, so a graph with no baselines fails here.
        return new QualitySummary
        {
            TotalBaselines = results.Count,
            ExcellentCount = results.Count(r => r.QualityLevel == QualityLevel.Excellent),
            GoodCount = results.Count(r => r.QualityLevel == QualityLevel.Good),
            FairCount = results.Count(r => r.QualityLevel == QualityLevel.Fair),
            PoorCount = results.Count(r => r.QualityLevel == QualityLevel.Poor),
            AbnormalCount = results.Count(r => r.IsAbnormal),
            AverageFixRate = results.Average(r => r.FixRate),
            AverageResidual = results.Average(r => r.ResidualNorm)
        };
    }
}

/// <summary>
/// 品質サマリー
/// </summary>
public class QualitySummary
{
    public int TotalBaselines { get; set; }
    public int ExcellentCount { get; set; }
    public int GoodCount { get; set; }
    public int FairCount { get; set; }
    public int PoorCount { get; set; }
    public int AbnormalCount { get; set; }
    public double AverageFixRate { get; set; }
    public double AverageResidual { get; set; }
    /// <summary>
    /// A percentage, 0 when there are no baselines: 3 of 12 gives 25.
    /// </summary>
    public double AbnormalRate => TotalBaselines > 0 ? (double)AbnormalCount / TotalBaselines * 100 : 0;
}
