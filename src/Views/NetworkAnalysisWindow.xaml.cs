/*
 * Shows a network's points and baselines in grids and runs the adjustment on request. The Adjust
 * button collects the fixed point ids and passes the graph through AdjustmentPreparationService.
 * Only when the report is ready does it run NetworkAdjustmentService, display the result and, on
 * success, raise OnAdjustmentCompleted.
 */
using System.Windows;
using BaselineSolver.Models;
using BaselineSolver.Services;

namespace BaselineSolver.Views
{
    /// <summary>
    /// 網図（測点・基線）の表示と網平均計算。計算結果は OnAdjustmentCompleted で呼び出し元へ返す。
    /// </summary>
    public partial class NetworkAnalysisWindow : Window
    {
        private readonly NetworkGraph _graph;

        public Action<NetworkAdjustmentResult>? OnAdjustmentCompleted { get; set; }

        public NetworkAnalysisWindow(NetworkGraph graph)
        {
            InitializeComponent();
            _graph = graph;
            // Maps point ids to names for the baseline rows. A baseline end with an unknown id
            // shows blank, while a repeated point id makes ToDictionary throw.
            var names = graph.Points.ToDictionary(p => p.Id, p => p.Name);
            PointGrid.ItemsSource = graph.Points;
            // The rows are anonymous projections formatted to text once, so later changes to the
            // baselines do not show here.
            BaselineGrid.ItemsSource = graph.Baselines.Select(b => new
            {
                From = names.GetValueOrDefault(b.FromPointId),
                To = names.GetValueOrDefault(b.ToPointId),
                DX = b.DX.ToString("F4"),
                DY = b.DY.ToString("F4"),
                DZ = b.DZ.ToString("F4"),
                Length = b.Length.ToString("F4"),
                FixRate = b.FixRate.ToString("F1")
            }).ToList();
            TxtSummary.Text = $"測点 {graph.Points.Count}（固定 {graph.Points.Count(p => p.IsFixed)}）  基線 {graph.Baselines.Count}";
        }

        private void BtnAdjust_Click(object sender, RoutedEventArgs e)
        {
            var fixedIds = _graph.Points.Where(p => p.IsFixed).Select(p => p.Id).ToList();
            var report = AdjustmentPreparationService.PrepareForAdjustment(_graph, fixedIds);
            if (!report.IsReadyForAdjustment)
            {
                MessageBox.Show("調整準備に失敗しました。\n\n" + string.Join("\n", report.Warnings),
                    "網平均", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var result = NetworkAdjustmentService.Execute(report);
            ShowAdjustmentResult(result);
            if (result.IsSuccess)
                OnAdjustmentCompleted?.Invoke(result);
        }

        /// <summary>網平均の結果（座標・精度と計算書）を表示する。</summary>
        public void ShowAdjustmentResult(NetworkAdjustmentResult result)
        {
            ResultGrid.ItemsSource = result.Points;
            // The point grid is filled even for a failed run; a missing report text shows as
            // empty.
            TxtReport.Text = result.IsSuccess ? result.ReportText ?? "" : $"網平均失敗: {result.ErrorMessage}";
        }
    }
}
