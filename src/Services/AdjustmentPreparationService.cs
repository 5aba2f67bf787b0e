/*
 * Turns a network of survey points and baselines into a report that says whether a network
 * adjustment can run. Each PrepareForAdjustment overload scores every baseline, lets the optimizer
 * choose a subset, and builds a reduced graph from that subset. It then sets fixed-point
 * constraints on that graph, validates them and computes the degrees of freedom, recording steps
 * and warnings in one PreparationReport as it goes. The single-fixed-point overload with default
 * thresholds reruns the full overload once with a relaxed residual limit when every baseline came
 * out abnormal. PrepareWithCustomSelection takes the subset by baseline ID, and
 * DiagnosePreparation inspects a finished report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaselineSolver.Models;

namespace BaselineSolver.Services
{
    /// <summary>
    /// 調整計算準備サービス
    /// </summary>
    public class AdjustmentPreparationService
    {
        /// <summary>
        /// 調整計算の準備を実行（異常基線除外前後の比較対応）
        /// </summary>
        /// <param name="graph">元の網図（異常基線除外前）</param>
        /// <param name="fixedPointIds">固定点IDのリスト</param>
        /// <param name="strategy">選択戦略</param>
        /// <returns>準備レポート</returns>
        public static PreparationReport PrepareForAdjustment(
            NetworkGraph graph,
            List<int> fixedPointIds,
            SelectionStrategy strategy = SelectionStrategy.Hybrid)
        {
            // Default thresholds only: this overload cannot take custom thresholds and has no
            // residual-relaxation retry.
            var thresholds = new QualityThresholds();

            AdjustmentConstraints.FromMultipleFixedPoints(graph, fixedPointIds);

            // TotalBaselines and TotalPoints are taken from the unfiltered graph before any step
            // can fail, so they are filled even on a report returned early or after an exception.
            var report = new PreparationReport
            {
                OriginalGraph = graph,  // ★重要: 元の網図を保持
                TotalBaselines = graph.Baselines.Count,
                TotalPoints = graph.Points.Count
            };

            // Every step below writes into the same report, so fields set before an exception stay
            // filled when the catch below returns it.
            try
            {
                // Step 1: 品質評価（元の網図で実行）
                report.PreparationSteps.Add("基線品質評価を実行");
                // Scoring runs on the full graph, so rejected baselines also get a quality result
                // and the summary counts cover every baseline.
                report.QualityResults = BaselineQualityAnalyzer.AnalyzeAllBaselines(graph, thresholds);
                report.QualitySummary = BaselineQualityAnalyzer.GetQualitySummary(report.QualityResults);

                // Step 2: 基線選択
                report.PreparationSteps.Add($"基線選択を実行（戦略: {strategy}）");
                // The optimizer receives the quality results computed just above, and its
                // selection decides which baselines reach the adjusted graph.
                report.SelectionResult = BaselineSelectionOptimizer.SelectBaselines(
                    graph, 
                    report.QualityResults, 
                    strategy
                );

                // 選択基線が0本の場合は全基線を使用
                if (report.SelectionResult.SelectedCount == 0 && graph.Baselines.Count > 0)
                {
                    // With nothing selected the adjustment would have no observations, so every
                    // baseline is kept; the Count guard leaves an empty graph with its empty
                    // selection.
                    report.Warnings.Add("選択基線が0本のため、全基線を使用します。");
                    
                    // 全基線を選択結果に設定
                    report.SelectionResult = CreateFallbackSelection(graph);
                }

                // After the fallback these become all baselines selected and zero removed.
                report.FinalBaselineCount = report.SelectionResult.SelectedCount;
                report.RemovedBaselineCount = report.SelectionResult.RejectedCount;
                // Average on an empty sequence would throw, hence the Any check; no selected
                // baselines gives 0.
                report.AverageFixRate = report.SelectionResult.SelectedBaselines.Any()
                    ? report.SelectionResult.SelectedBaselines.Average(b => b.FixRate)
                    : 0;

                // Step 3: 調整用網図を作成（選択基線のみ）
                report.PreparationSteps.Add("調整用網図を作成");
                // The adjusted graph keeps every point but only the selected baselines; the
                // constraints and degrees of freedom below are all based on it.
                report.AdjustedGraph = CreateAdjustedGraph(graph, report.SelectionResult);

                // Step 4: 拘束条件を設定（調整網図で）
                report.Constraints = AdjustmentConstraints.FromMultipleFixedPoints(report.AdjustedGraph, fixedPointIds);

                // Step 5: 準備完了判定
                var validation = report.Constraints.Validate();
                // A validation failure ends preparation: the errors become warnings and no summary
                // lines are added.
                if (!validation.IsValid)
                {
                    report.IsReadyForAdjustment = false;
                    report.Warnings.AddRange(validation.Errors);
                    return report;
                }

                // Step 6: 冗長度を計算
                int totalObservations = report.FinalBaselineCount * 3;
                // Each selected baseline counts as three observations, one per coordinate
                // component; 10 baselines give 30 observations, which the constraints turn into
                // degrees of freedom.
                report.ExpectedRedundancy = report.Constraints.CalculateDegreesOfFreedom(totalObservations);

                // Negative redundancy means fewer observations than unknowns, so the report is
                // returned not ready; zero passes with only a warning.
                if (report.ExpectedRedundancy < 0)
                {
                    report.IsReadyForAdjustment = false;
                    report.Warnings.Add("観測量が不足しています。基線を追加してください。");
                    return report;
                }
                else if (report.ExpectedRedundancy == 0)
                {
                    report.Warnings.Add("冗長度が0です。網平均計算は可能ですが、精度評価ができません。");
                }

                report.IsReadyForAdjustment = true;
                // Constraints and AdjustedGraph are both set by now, which AddSummaryInfo relies
                // on.
                report.PreparationSteps.Add("調整準備が完了しました");

                // 統計情報をステップに追加
                AddSummaryInfo(report);
            }
            catch (Exception ex)
            {
                // Any exception marks the report not ready and keeps only its message, including
                // one thrown while scoring a baseline whose endpoint is missing from Points.
                report.IsReadyForAdjustment = false;
                report.Warnings.Add($"準備処理中にエラーが発生しました: {ex.Message}");
            }

            return report;
        }

        /// <summary>
        /// 調整計算の準備を実行（単一固定点版- 後方互換性のため維持）
        /// </summary>
        public static PreparationReport PrepareForAdjustment(
            NetworkGraph graph, 
            int fixedPointId, 
            SelectionStrategy strategy = SelectionStrategy.Hybrid)
        {
            // A fresh thresholds object per call, so the relaxation below never changes thresholds
            // used elsewhere.
            var thresholds = new QualityThresholds();

            // First pass with default thresholds, through the fully configurable overload.
            var report = PrepareForAdjustment(graph, fixedPointId, strategy, thresholds);
            
            // 異常基線が多すぎる場合は残差閾値を自動緩和して再試行
            if (report.QualitySummary != null && 
                report.QualitySummary.TotalBaselines > 0 &&
                report.QualitySummary.AbnormalCount == report.QualitySummary.TotalBaselines)
            {
                // 最大残差の基線を使って適切な閾値を算出
                double maxResidual = report.QualityResults.Max(r => r.ResidualNorm);
                // The trigger counts baselines that are abnormal for any reason, but only the
                // residual limit is relaxed. A largest residual of 0.0734 m gives ceil(7.34 + 1) =
                // 9, so 0.09 m; the result is at least 1 cm above the largest residual, so the
                // strict residual check flags none on the retry, though the fix-rate and loop
                // checks still can.
                double relaxedThreshold = Math.Ceiling(maxResidual * 100 + 1) / 100; // cm単位で切り上げ
                
                // The warning is put into the report of the retry, which replaces this one.
                string relaxWarning = $"残差閾値を自動緩和しました（{thresholds.ResidualThreshold * 100:F0}cm → {relaxedThreshold * 100:F0}cm）";
                
                // The threshold changes only after the warning text has captured its old value.
                thresholds.ResidualThreshold = relaxedThreshold;
                // One retry only: this report is returned even if every baseline is still
                // abnormal.
                report = PrepareForAdjustment(graph, fixedPointId, strategy, thresholds);
                // Index 0 puts the relaxation notice ahead of the retry's own warnings.
                report.Warnings.Insert(0, relaxWarning);
            }
            
            return report;
        }

        /// <summary>
        /// 調整計算の準備を実行（完全カスタマイズ版）
        /// </summary>
        public static PreparationReport PrepareForAdjustment(
            NetworkGraph graph, 
            int fixedPointId, 
            SelectionStrategy strategy,
            QualityThresholds thresholds)
        {
            // Same flow as the multi-point overload, with caller-supplied thresholds, an
            // abnormal-baseline warning, validation warnings and more step messages.
            var report = new PreparationReport
            {
                OriginalGraph = graph,  // ★重要: 元の網図を保持
                TotalBaselines = graph.Baselines.Count,
                TotalPoints = graph.Points.Count
            };

            try
            {
                // Step 1: 品質評価（元の網図で実行）
                report.PreparationSteps.Add("基線品質評価を実行");
                // These thresholds decide each result's IsAbnormal, which the single-fixed-point
                // wrapper reads to decide on its retry.
                report.QualityResults = BaselineQualityAnalyzer.AnalyzeAllBaselines(graph, thresholds);
                report.QualitySummary = BaselineQualityAnalyzer.GetQualitySummary(report.QualityResults);

                // AbnormalRate is a percentage: 3 abnormal of 12 prints 25.0%.
                if (report.QualitySummary.AbnormalCount > 0)
                {
                    report.Warnings.Add(
                        $"異常基線が {report.QualitySummary.AbnormalCount} 本検出されました " +
                        $"({report.QualitySummary.AbnormalRate:F1}%)");
                }

                // Step 2: 基線選択
                report.PreparationSteps.Add($"基線選択を実行（戦略: {strategy}）");
                report.SelectionResult = BaselineSelectionOptimizer.SelectBaselines(
                    graph, 
                    report.QualityResults, 
                    strategy
                );

                // 選択基線が0本の場合は全基線を使用
                if (report.SelectionResult.SelectedCount == 0 && graph.Baselines.Count > 0)
                {
                    // Every baseline was rejected under the current thresholds, so all are used
                    // and the message suggests reviewing the thresholds.
                    report.Warnings.Add("選択基線が0本のため、全基線を使用します。閾値の見直しを推奨します。");
                    
                    // 全基線を選択結果に設定
                    report.SelectionResult = CreateFallbackSelection(graph);
                }

                report.FinalBaselineCount = report.SelectionResult.SelectedCount;
                report.RemovedBaselineCount = report.SelectionResult.RejectedCount;
                // Copied into SelectionResult just below, so both objects report the same rate,
                // the fallback's included.
                report.AverageFixRate = report.SelectionResult.SelectedBaselines.Any()
                    ? report.SelectionResult.SelectedBaselines.Average(b => b.FixRate)
                    : 0;
                
                // AverageFixRateをSelectionResultに反映
                report.SelectionResult.AverageFixRate = report.AverageFixRate;

                // A removal step is logged only when at least one baseline was rejected.
                if (report.RemovedBaselineCount > 0)
                {
                    report.PreparationSteps.Add($"{report.RemovedBaselineCount} 本の基線を除外しました");
                }

                // Step 3: 調整用網図を作成（選択基線のみ）
                report.PreparationSteps.Add("調整用網図を作成");
                report.AdjustedGraph = CreateAdjustedGraph(graph, report.SelectionResult);

                // Step 4: 拘束条件を設定（調整網図で）
                report.PreparationSteps.Add("拘束条件を設定");
                // OnePointFixed mode with the single ID, built on the adjusted graph rather than
                // the original.
                report.Constraints = AdjustmentConstraints.FromNetworkGraph(
                    report.AdjustedGraph, 
                    fixedPointId,
                    AdjustmentMode.OnePointFixed
                );

                // Step 5: 準備完了判定
                var validation = report.Constraints.Validate();
                if (!validation.IsValid)
                {
                    report.IsReadyForAdjustment = false;
                    report.Warnings.AddRange(validation.Errors);
                    return report;
                }

                // Validation warnings do not block preparation; they are recorded and the run
                // continues.
                if (validation.HasWarnings)
                {
                    report.Warnings.AddRange(validation.Warnings);
                }

                // Step 6: 冗長度を計算
                int totalObservations = report.FinalBaselineCount * 3;
                report.ExpectedRedundancy = report.Constraints.CalculateDegreesOfFreedom(totalObservations);
                // The value is logged before the sign check, so a negative redundancy also appears
                // in the steps.
                report.PreparationSteps.Add($"冗長度を計算: {report.ExpectedRedundancy}");

                if (report.ExpectedRedundancy < 0)
                {
                    report.IsReadyForAdjustment = false;
                    report.Warnings.Add("観測量が不足しています。基線を追加してください。");
                    return report;
                }
                else if (report.ExpectedRedundancy == 0)
                {
                    report.Warnings.Add("冗長度が0です。網平均計算は可能ですが、精度評価ができません。");
                }

                report.IsReadyForAdjustment = true;
                report.PreparationSteps.Add("調整準備が完了しました");

                // 統計情報をステップに追加
                AddSummaryInfo(report);
            }
            catch (Exception ex)
            {
                // Steps added before the failure stay in the report alongside this warning.
                report.IsReadyForAdjustment = false;
                report.Warnings.Add($"準備処理中にエラーが発生しました: {ex.Message}");
            }

            return report;
        }

        /// <summary>
        /// 全基線を使用するフォールバック選択結果を作成
        /// </summary>
        private static SelectionResult CreateFallbackSelection(NetworkGraph graph)
        {
            // New lists are made so the selection shares no list instance with the graph, though
            // the Baseline objects are shared. The strategy is recorded as Hybrid whatever
            // strategy was requested.
            return new SelectionResult
            {
                Strategy = SelectionStrategy.Hybrid, // フォールバック戦略
                TotalBaselines = graph.Baselines.Count,
                SelectedBaselines = new List<Baseline>(graph.Baselines),
                RejectedBaselines = new List<Baseline>(),
                SelectedCount = graph.Baselines.Count,
                RejectedCount = 0,
                AverageFixRate = graph.Baselines.Any()
                    ? graph.Baselines.Average(b => b.FixRate)
                    : 0,
                SelectionReason = "全基線使用（フォールバック）"
            };
        }
        
        /// <summary>
        /// カスタム選択基線で調整準備を実行
        /// </summary>
        public static PreparationReport PrepareWithCustomSelection(
            NetworkGraph graph,
            List<int> selectedBaselineIds,
            int fixedPointId)
        {
            // No try/catch here: an exception from scoring or from building constraints reaches
            // the caller instead of becoming a warning.
            var report = new PreparationReport
            {
                OriginalGraph = graph,  // ★重要: 元の網図を保持
                TotalBaselines = graph.Baselines.Count,
                TotalPoints = graph.Points.Count
            };

            // 品質評価
            report.QualityResults = BaselineQualityAnalyzer.AnalyzeAllBaselines(graph);
            // Default thresholds; these scores are reported but play no part in which baselines
            // are used.
            report.QualitySummary = BaselineQualityAnalyzer.GetQualitySummary(report.QualityResults);

            // 選択基線を作成
            var selectedSet = new HashSet<int>(selectedBaselineIds);
            // IDs absent from the graph are ignored and duplicates collapse in the set: IDs {1, 1,
            // 9} on a graph with baselines 1 to 5 select one baseline and reject four.
            var selectedBaselines = graph.Baselines.Where(b => selectedSet.Contains(b.Id)).ToList();
            var rejectedBaselines = graph.Baselines.Where(b => !selectedSet.Contains(b.Id)).ToList();

            // Unlike the optimizer path, an empty selection is not replaced by all baselines.
            report.SelectionResult = new SelectionResult
            {
                Strategy = SelectionStrategy.Hybrid,
                TotalBaselines = graph.Baselines.Count,
                SelectedBaselines = selectedBaselines,
                RejectedBaselines = rejectedBaselines,
                SelectedCount = selectedBaselines.Count,
                RejectedCount = rejectedBaselines.Count,
                AverageFixRate = selectedBaselines.Any() 
                    ? selectedBaselines.Average(b => b.FixRate) 
                    : 0
            };
            report.FinalBaselineCount = selectedBaselines.Count;
            report.RemovedBaselineCount = rejectedBaselines.Count;
            report.AverageFixRate = report.SelectionResult.AverageFixRate;

            // 調整用網図
            report.AdjustedGraph = CreateAdjustedGraph(graph, report.SelectionResult);

            // 拘束条件
            report.Constraints = AdjustmentConstraints.FromNetworkGraph(
                report.AdjustedGraph, 
                fixedPointId,
                AdjustmentMode.OnePointFixed
            );

            // 判定
            var validation = report.Constraints.Validate();
            // Redundancy is computed even when validation failed, and zero redundancy gets no
            // warning here.
            report.ExpectedRedundancy = report.Constraints.CalculateDegreesOfFreedom(report.FinalBaselineCount * 3);
            // Ready needs both valid constraints and non-negative redundancy; this path records no
            // steps and no summary lines.
            report.IsReadyForAdjustment = validation.IsValid && report.ExpectedRedundancy >= 0;

            if (!validation.IsValid)
            {
                report.Warnings.AddRange(validation.Errors);
            }
            if (report.ExpectedRedundancy < 0)
                report.Warnings.Add("観測量が不足しています。基線を追加してください。");

            return report;
        }

        /// <summary>
        /// 調整用網図を作成
        /// </summary>
        private static NetworkGraph CreateAdjustedGraph(NetworkGraph originalGraph, SelectionResult selection)
        {
            // Every point is kept, including those no selected baseline touches; both lists are
            // new but hold the same objects as the original graph and the selection.
            var adjustedGraph = new NetworkGraph
            {
                // 観測点は全て保持
                Points = new List<SurveyPoint>(originalGraph.Points),
                
                // 選択基線のみ
                Baselines = new List<Baseline>(selection.SelectedBaselines),
                
                // ループは調整用網図から再検出
                Loops = new List<NetworkLoop>()
            };

            // 基本統計を再計算
            adjustedGraph.TotalPoints = adjustedGraph.Points.Count;
            // Counts points flagged IsFixed in the point data, regardless of the fixed point IDs
            // passed to the prepare methods.
            adjustedGraph.FixedPoints = adjustedGraph.Points.Count(p => p.IsFixed);
            adjustedGraph.TotalBaselines = adjustedGraph.Baselines.Count;
            
            // 独立基線数と冗長基線数を計算
            adjustedGraph.IndependentBaselines = adjustedGraph.CalculateIndependentBaselines();
            // Computed after Baselines has been replaced, so these figures describe the selected
            // baselines only.
            adjustedGraph.Redundancy = adjustedGraph.CalculateRedundancy();

            // ループを検出
            adjustedGraph.Loops = NetworkAnalyzer.DetectAllLoops(adjustedGraph);

            // Loops come only from detection on the selected baselines; none are carried over from
            // the original graph.
            return adjustedGraph;
        }

        /// <summary>
        /// 準備レポートにサマリー情報を追加
        /// </summary>
        private static void AddSummaryInfo(PreparationReport report)
        {
            // Needs Constraints and AdjustedGraph to be set; it is called only on the successful
            // path.
            report.PreparationSteps.Add("--- 統計サマリー ---");
            // The empty strings are blank separator lines between groups of figures.
            report.PreparationSteps.AddRange(new[]
            {
                $"観測点数: {report.TotalPoints}",
                $"固定点数: {report.Constraints.FixedPoints}",
                $"自由点数: {report.Constraints.FreePoints}",
                "",
                $"総基線数: {report.TotalBaselines}",
                $"選択基線: {report.FinalBaselineCount}",
                $"除外基線: {report.RemovedBaselineCount}",
                $"平均Fix率: {report.AverageFixRate:F1}%",
                "",
                $"独立基線: {report.AdjustedGraph.IndependentBaselines}",
                $"冗長基線: {report.AdjustedGraph.Redundancy}",
                $"自由度: {report.ExpectedRedundancy}",
                "",
                $"ループ数: {report.AdjustedGraph.Loops.Count}"
            });
        }

        /// <summary>
        /// 準備状態の診断
        /// </summary>
        public static DiagnosticResult DiagnosePreparation(PreparationReport report)
        {
            // QualitySummary must be set on the report, since the first check reads it directly.
            var diagnostic = new DiagnosticResult();

            // 問題点のチェック
            if (report.QualitySummary.AbnormalRate > 20)
            {
                diagnostic.Warnings.Add($"異常基線の割合が高い ({report.QualitySummary.AbnormalRate:F1}%)");
                diagnostic.Recommendations.Add("観測精度を確認してください");
            }

            // Redundancy below 3 is flagged, negative values from a failed preparation included.
            if (report.ExpectedRedundancy < 3)
            {
                diagnostic.Warnings.Add($"冗長度が低い ({report.ExpectedRedundancy})");
                diagnostic.Recommendations.Add("信頼性向上のため、基線を追加することを推奨します");
            }

            // AverageFixRate is 0 when nothing was selected, so such a report always gets this
            // warning.
            if (report.AverageFixRate < 80)
            {
                diagnostic.Warnings.Add($"平均Fix率が低い ({report.AverageFixRate:F1}%)");
                diagnostic.Recommendations.Add("観測時間を延長するか、基線長を短縮してください");
            }

            // Healthy only when none of the three checks added a warning; each warning comes with
            // one recommendation.
            diagnostic.IsHealthy = diagnostic.Warnings.Count == 0;

            return diagnostic;
        }
    }

    /// <summary>
    /// 診断結果
    /// </summary>
    public class DiagnosticResult
    {
        /// <summary>
        /// Overwritten by DiagnosePreparation from the warning count.
        /// </summary>
        public bool IsHealthy { get; set; } = true;
        public List<string> Warnings { get; set; } = new();
        public List<string> Recommendations { get; set; } = new();
    }
}
