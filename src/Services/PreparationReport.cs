/*
 * Carries the outputs of adjustment preparation from step to step and back to the caller.
 * NetworkAnalysisWindow checks IsReadyForAdjustment and shows Warnings when it is false; otherwise
 * it hands the whole report to NetworkAdjustmentService.Execute.
 */
using BaselineSolver.Models;

namespace BaselineSolver.Services
{
    /// <summary>
    /// 調整準備（品質評価 → 基線選択 → 調整用網図 → 拘束条件 → 冗長度）の結果
    /// </summary>
    public class PreparationReport
    {
        public NetworkGraph OriginalGraph { get; set; } = new NetworkGraph();

        /// <summary>選択基線だけの網図（Step 3 までは null）</summary>
        public NetworkGraph AdjustedGraph { get; set; } = null!;

        public int TotalBaselines { get; set; }
        public int TotalPoints { get; set; }
        public List<string> PreparationSteps { get; set; } = new List<string>();
        public List<string> Warnings { get; set; } = new List<string>();
        public List<BaselineQualityResult> QualityResults { get; set; } = new List<BaselineQualityResult>();
        /// <summary>
        /// Declared non-null but starts as null; read it only after the preparation step that fills
        /// it.
        /// </summary>
        public QualitySummary QualitySummary { get; set; } = null!;
        public SelectionResult SelectionResult { get; set; } = null!;
        public int FinalBaselineCount { get; set; }
        public int RemovedBaselineCount { get; set; }

        /// <summary>選択基線の平均 FIX 率（%）</summary>
        public double AverageFixRate { get; set; }

        public AdjustmentConstraints Constraints { get; set; } = null!;
        public bool IsReadyForAdjustment { get; set; }
        public int ExpectedRedundancy { get; set; }
    }
}
