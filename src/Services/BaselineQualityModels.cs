/*
 * Holds the limits that BaselineQualityAnalyzer compares against and the per-baseline result it
 * fills, with scores, flags, reasons and a reference to the Baseline that was scored.
 */
using System.Collections.Generic;
using BaselineSolver.Models;

namespace BaselineSolver.Services
{
    /// <summary>
    /// 品質評価の閾値
    /// </summary>
    public class QualityThresholds
    {
        /// <summary>残差の閾値（m）デフォルト：50mm</summary>
        public double ResidualThreshold { get; set; } = 0.050;
        
        /// <summary>Fix率の閾値（%）デフォルト：50%</summary>
        public double FixRateThreshold { get; set; } = 50.0;
        
        /// <summary>ループ誤差寄与度の閾値デフォルト：50%</summary>
        public double LoopErrorRatioThreshold { get; set; } = 0.5;
        
        /// <summary>標準化残差の閾値デフォルト：3.0σ</summary>
        public double StandardizedResidualThreshold { get; set; } = 3.0;

        /// <summary>優秀判定のFix率（%）デフォルト：95%</summary>
        public double FixRateExcellent { get; set; } = 95.0;

        /// <summary>良好判定のFix率（%）デフォルト：80%</summary>
        public double FixRateGood { get; set; } = 80.0;

        /// <summary>可判定のFix率（%）デフォルト：60%</summary>
        public double FixRateFair { get; set; } = 60.0;
    }

    /// <summary>
    /// 基線品質評価結果
    /// </summary>
    public class BaselineQualityResult
    {
        public int BaselineId { get; set; }
        public string FromPointName { get; set; }
        public string ToPointName { get; set; }
        public double Length { get; set; }
        public double FixRate { get; set; }
        /// <summary>
        /// In metres: three times the root mean of the three variances.
        /// </summary>
        public double ResidualNorm { get; set; }
        public double LoopErrorContribution { get; set; }
        /// <summary>
        /// Z-score of ResidualNorm across all results of one analysis run.
        /// </summary>
        public double StandardizedResidual { get; set; }
        /// <summary>
        /// Set when the fix-rate, residual or loop check fails; AbnormalReasons holds one entry per
        /// failed check.
        /// </summary>
        public bool IsAbnormal { get; set; }
        public List<string> AbnormalReasons { get; set; } = new();
        /// <summary>
        /// Abnormal when IsAbnormal is set, otherwise the fix-rate band.
        /// </summary>
        public QualityLevel QualityLevel { get; set; }
        public Baseline OriginalBaseline { get; set; }
    }
}
