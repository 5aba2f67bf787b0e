/*
 * Moves data between imported analysis results and the network editor view model, and runs the
 * network adjustment that the editor asks for. LoadFromExistingData turns point and vector records
 * into editor nodes and graded baselines. The constructor subscribes to the view model's
 * AdjustmentRequested event. Its handler builds a NetworkGraph from the request, then prepares and
 * executes the adjustment, writes residuals back to the editor baselines and raises
 * AdjustmentCompleted. Failures in the handler are reported through that same event rather than
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaselineSolver.ViewModels;
using BaselineSolver.Models;

namespace BaselineSolver.Services
{
    /// <summary>
    /// ネットワーク平均計算エディタへのデータ受け渡しブリッジ
    /// 既存測位ソフトウェアからデータをインポートする際に使用
    /// </summary>
    public class NetworkEditorBridge
    {
        /// <summary>
        /// The single editor that this bridge both feeds and listens to.
        /// </summary>
        private readonly NetworkEditorViewModel _vm;

        public NetworkEditorBridge(NetworkEditorViewModel viewModel)
        {
            _vm = viewModel;
            // The handler is attached here and never detached in this class, so the view model's
            // event keeps the bridge reachable.
            _vm.AdjustmentRequested += OnAdjustmentRequested;
        }

        /// <summary>
        /// 既存の解析結果から基線エディタにデータを読み込む
        /// </summary>
        public void LoadFromExistingData(
            IEnumerable<PointCoordinateData> points,
            IEnumerable<BaselineVectorData> vectors)
        {
            var nodes    = new List<NetworkNode>();
            var baselines = new List<NetworkBaseline>();

            // When two points share a name, both become nodes but the dictionary keeps the later
            // one, so vectors attach to that one.
            var nodeDict = new Dictionary<string, NetworkNode>();
            foreach (var p in points)
            {
                var node = new NetworkNode
                {
                    Name              = p.PointName,
                    Latitude          = p.Latitude,
                    Longitude         = p.Longitude,
                    EllipsoidalHeight = p.EllipsoidalHeight,
                    X                 = p.X,
                    Y                 = p.Y,
                    Z                 = p.Z,
                    IsFixed           = p.IsFixed
                };
                nodes.Add(node);
                nodeDict[p.PointName] = node;
            }

            foreach (var v in vectors)
            {
                // A vector naming an unknown point at either end is skipped without notice.
                if (nodeDict.TryGetValue(v.FromPointName, out var fromNode) &&
                    nodeDict.TryGetValue(v.ToPointName, out var toNode))
                {
                    // Grades use inclusive upper bounds: 5 mm gives Excellent, 7.5 Good, 20
                    // Acceptable and 20.1 Poor.
                    var quality = v.HorizontalAccuracyMm <= 5  ? BaselineQuality.Excellent  :
                                  v.HorizontalAccuracyMm <= 10 ? BaselineQuality.Good       :
                                  v.HorizontalAccuracyMm <= 20 ? BaselineQuality.Acceptable :
                                                                 BaselineQuality.Poor;

                    var baseline = new NetworkBaseline
                    {
                        FromNode          = fromNode,
                        ToNode            = toNode,
                        DX                = v.DX,
                        DY                = v.DY,
                        DZ                = v.DZ,
                        CovarianceMatrix  = v.CovarianceMatrix,
                        IsEnabled         = true,
                        Quality           = quality,
                        SessionLabel      = v.SessionLabel
                    };

                    baselines.Add(baseline);
                }
            }

            // The editor receives the complete node and baseline lists in a single call.
            _vm.LoadFromAnalysisResults(nodes, baselines);
        }

        // ネットワーク平均計算が完了したときに呼ばれる
        public event EventHandler<AdjustmentCompletedEventArgs>? AdjustmentCompleted;

        private void OnAdjustmentRequested(object? sender, AdjustmentRequestedEventArgs e)
        {
            try
            {
                // The enabled baselines of the request, and the nodes they touch, are adjusted by
                // least squares: the fixed nodes (or, for a provisional run, only the chosen node)
                // hold their coordinates.
                var graph = BuildGraph(e.Nodes.Where(n => e.Baselines.Any(b => b.FromNode == n || b.ToNode == n)), e.Baselines,
                    n => e.IsProvisional ? n.Name == e.ProvisionalFixedNodeName : n.IsFixed);
                // The ids are read back from the built graph, so they follow its 1..n numbering.
                var fixedIds = graph.Points.Where(p => p.IsFixed).Select(p => p.Id).ToList();
                // If preparation is not ready, Execute is not called, and the warnings, one per
                // line, become the error message of a result built here.
                var report = AdjustmentPreparationService.PrepareForAdjustment(graph, fixedIds, SelectionStrategy.AllBaselines);
                var result = report.IsReadyForAdjustment
                    ? NetworkAdjustmentService.Execute(report)
                    : new NetworkAdjustmentResult { ErrorMessage = string.Join("\n", report.Warnings) };

                if (result.IsSuccess)
                {
                    // Residual norms are multiplied by 1000 before going into the ResidualNormMm
                    // field.
                    ApplyResiduals(result.Residuals.Select(r => new BaselineResidualData
                    {
                        FromPointName = r.FromName,
                        ToPointName = r.ToName,
                        ResidualNormMm = r.ResidualNorm * 1000.0
                    }));
                }

                // Raised on both success and failure; Graph is the prepared graph when the report
                // has one and otherwise the graph built here.
                AdjustmentCompleted?.Invoke(this, new AdjustmentCompletedEventArgs
                {
                    Nodes = e.Nodes,
                    Baselines = e.Baselines,
                    Success = result.IsSuccess,
                    ErrorMessage = result.ErrorMessage ?? "",
                    IsProvisional = e.IsProvisional,
                    ProvisionalFixedNodeName = e.ProvisionalFixedNodeName,
                    Graph = report.AdjustedGraph ?? graph,
                    Result = result
                });
            }
            catch (Exception ex)
            {
                // Only Success and ErrorMessage are set here, so Nodes, Baselines, Graph and
                // Result stay null and IsProvisional is false.
                AdjustmentCompleted?.Invoke(this, new AdjustmentCompletedEventArgs
                {
                    Success = false,
                    ErrorMessage = ex.Message
                });
            }
        }

        /// <summary>
        /// エディタの測点・基線を網平均用の NetworkGraph にする（測点 ID は並び順 1..n）。
        /// </summary>
        private static NetworkGraph BuildGraph(
            IEnumerable<NetworkNode> nodes, IEnumerable<NetworkBaseline> baselines, Func<NetworkNode, bool> isFixed)
        {
            var graph = new NetworkGraph();
            // Ids are keyed by node reference rather than by name, so two nodes with the same name
            // still get separate points.
            var ids = new Dictionary<NetworkNode, int>();
            foreach (var n in nodes)
            {
                // Ids are 1, 2, 3 and so on, in the order the nodes are enumerated.
                ids[n] = ids.Count + 1;
                graph.Points.Add(new SurveyPoint
                {
                    Id = ids[n], Name = n.Name,
                    Lat = n.Latitude, Lon = n.Longitude, Height = n.EllipsoidalHeight,
                    X = n.X, Y = n.Y, Z = n.Z,
                    IsFixed = isFixed(n)
                });
            }
            // A baseline whose end node is not in the node set throws KeyNotFoundException at the
            // id lookup below, and the handler's catch turns that into a failed event.
            foreach (var b in baselines.Where(b => b.FromNode != null && b.ToNode != null))
            {
                // Only the upper triangle of the 3×3 covariance is read: the three variances plus
                // the xy, xz and yz terms.
                var c = b.CovarianceMatrix;
                graph.Baselines.Add(new Baseline
                {
                    Id = graph.Baselines.Count + 1,
                    FromPointId = ids[b.FromNode!], ToPointId = ids[b.ToNode!],
                    DX = b.DX, DY = b.DY, DZ = b.DZ, Length = b.Length,
                    Sxx = c[0, 0], Syy = c[1, 1], Szz = c[2, 2], Sxy = c[0, 1], Sxz = c[0, 2], Syz = c[1, 2]
                });
            }
            // The summary counts are filled in after all points and baselines have been added.
            graph.TotalPoints = graph.Points.Count;
            graph.FixedPoints = graph.Points.Count(p => p.IsFixed);
            graph.TotalBaselines = graph.Baselines.Count;
            return graph;
        }

        /// <summary>
        /// 平均計算結果を解析ウィンドウに書き戻す
        /// </summary>
        public void ApplyResiduals(IEnumerable<BaselineResidualData> residuals)
        {
            // Matching is by names in the same direction, so a residual reported as To→From is not
            // applied; the first editor baseline with that pair takes the value, and unmatched
            // residuals are ignored.
            foreach (var res in residuals)
            {
                // 対応する基線を検索して残差を保存
                var baseline = _vm.Baselines.FirstOrDefault(b =>
                    b.FromNode?.Name == res.FromPointName && b.ToNode?.Name == res.ToPointName);

                if (baseline != null)
                {
                    baseline.ResidualNorm = res.ResidualNormMm;
                }
            }
        }
    }

    /// <summary>
    /// 座標データ（解析結果から）
    /// </summary>
    public class PointCoordinateData
    {
        public string PointName { get; set; } = "";
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double EllipsoidalHeight { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public bool IsFixed { get; set; }
    }

    /// <summary>
    /// ベクトルデータ（解析結果から）
    /// </summary>
    public class BaselineVectorData
    {
        public string FromPointName { get; set; } = "";
        public string ToPointName { get; set; } = "";
        public double DX { get; set; }
        public double DY { get; set; }
        public double DZ { get; set; }
        /// <summary>
        /// Defaults to a 3×3 zero matrix and is passed on to the editor baseline unchanged.
        /// </summary>
        public double[,] CovarianceMatrix { get; set; } = new double[3, 3];
        /// <summary>
        /// LoadFromExistingData grades the baseline quality from this value.
        /// </summary>
        public double HorizontalAccuracyMm { get; set; }
        public string SessionLabel { get; set; } = "";
    }

    /// <summary>
    /// 残差データ
    /// </summary>
    public class BaselineResidualData
    {
        public string FromPointName { get; set; } = "";
        public string ToPointName { get; set; } = "";
        /// <summary>
        /// Holds the norm after the adjustment handler has multiplied it by 1000.
        /// </summary>
        public double ResidualNormMm { get; set; }
    }

    /// <summary>
    /// 平均計算完了イベントデータ
    /// </summary>
    public class AdjustmentCompletedEventArgs : EventArgs
    {
        public List<NetworkNode> Nodes { get; set; }
        public List<NetworkBaseline> Baselines { get; set; }
        public bool Success { get; set; }
        public string ErrorMessage { get; set; } = "";
        public bool IsProvisional { get; set; }
        public string? ProvisionalFixedNodeName { get; set; }
        /// <summary>網平均に使った網図と結果（失敗時は null のことがある）</summary>
        public NetworkGraph? Graph { get; set; }
        /// <summary>
        /// Null when the handler caught an exception; otherwise set, even when the adjustment
        /// itself failed.
        /// </summary>
        public NetworkAdjustmentResult? Result { get; set; }
    }
}
