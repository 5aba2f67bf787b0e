/*
 * Backs the network editor screen for a survey network of nodes joined by baselines. Canvas clicks
 * are routed by the current editor mode to selecting, two-click baseline creation or baseline
 * deletion, each found by pixel-distance hit tests on projected canvas positions.
 * Collection-change handlers and explicit calls keep the summary text and the count properties in
 * step with the node and baseline data. Loop checks are computed in place. Adjustments are not
 * computed here: they are handed to whoever subscribes to AdjustmentRequested, and the view
 * redraws on RedrawRequested after each projection.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using BaselineSolver.Commands;
using BaselineSolver.Models;
using BaselineSolver.Services;

namespace BaselineSolver.ViewModels
{
    /// <summary>
    /// ネットワーク確認画面（NetworkEditorView）のメインViewModel
    /// 基線編集・閉合差チェック・平均計算の要求を管理します
    /// </summary>
    public class NetworkEditorViewModel : INotifyPropertyChanged
    {
        public ObservableCollection<NetworkNode> Nodes { get; } = new();
        public ObservableCollection<NetworkBaseline> Baselines { get; } = new();
        public ObservableCollection<LoopClosureResult> LoopResults { get; } = new();

        /// <summary>
        /// Owns the mapping from node data to canvas pixels; RefreshProjection always pushes the
        /// current canvas size into it before projecting.
        /// </summary>
        private readonly CanvasProjector _projector;
        private readonly LoopClosureChecker _loopChecker = new();

        private EditorMode _currentMode = EditorMode.Select;
        /// <summary>
        /// Start node of a baseline being drawn in AddBaseline mode; null means the next hit node
        /// becomes the start. A mode change or a reload resets it.
        /// </summary>
        private NetworkNode? _pendingFromNode = null;
        private NetworkNode? _selectedNode;
        private NetworkBaseline? _selectedBaseline;
        private string _statusMessage = "測点を選択してください";
        private bool _isCalculated;
        private bool _hasLoopFailure;
        private double _canvasWidth = 800;
        private double _canvasHeight = 600;
        private string _networkSummary = "";

        public NetworkEditorViewModel()
        {
            _projector = new CanvasProjector(_canvasWidth, _canvasHeight);

            // These handlers fire only on add, remove or clear. Flipping a baseline's IsEnabled
            // does not raise them, so the methods that change that flag refresh the summary and
            // ActiveBaselineCount themselves.
            Nodes.CollectionChanged += (_, _) => { OnPropertyChanged(nameof(IsNodesEmpty)); UpdateNetworkSummary(); };
            Baselines.CollectionChanged += (_, _) => { OnPropertyChanged(nameof(ActiveBaselineCount)); UpdateNetworkSummary(); };
            LoopResults.CollectionChanged += (_, _) => OnPropertyChanged(nameof(IsLoopResultsEmpty));

            SetModeSelectCommand      = new RelayCommand(() => CurrentMode = EditorMode.Select);
            SetModeAddBaselineCommand = new RelayCommand(() => CurrentMode = EditorMode.AddBaseline);
            SetModeDeleteCommand      = new RelayCommand(() => CurrentMode = EditorMode.Delete);
            CheckLoopsCommand         = new RelayCommand(ExecuteCheckLoops);
            // The two adjustment commands get CanExecute predicates; the rest are always enabled.
            RunAdjustmentCommand      = new RelayCommand(ExecuteRunAdjustment, CanRunAdjustment);
            RunProvisionalAdjustmentCommand = new RelayCommand(ExecuteRunProvisionalAdjustment, CanRunProvisionalAdjustment);
            SelectAllBaselinesCommand = new RelayCommand(ExecuteSelectAllBaselines);
            DeselectAllBaselinesCommand = new RelayCommand(ExecuteDeselectAllBaselines);
            AutoLayoutCommand         = new RelayCommand(ExecuteAutoLayout);
            ClearResultsCommand       = new RelayCommand(ExecuteClearResults);
        }

        // ─── プロパティ ───────────────────────────────────────────

        public EditorMode CurrentMode
        {
            get => _currentMode;
            set
            {
                // Changing mode also cancels any half-drawn baseline and replaces the status text
                // with the new mode's prompt.
                _currentMode = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsModeSelect));
                OnPropertyChanged(nameof(IsModeAddBaseline));
                OnPropertyChanged(nameof(IsModeDelete));
                _pendingFromNode = null;
                UpdateStatus();
            }
        }

        public bool IsModeSelect => _currentMode == EditorMode.Select;
        public bool IsModeAddBaseline => _currentMode == EditorMode.AddBaseline;
        public bool IsModeDelete => _currentMode == EditorMode.Delete;

        public NetworkNode? SelectedNode
        {
            get => _selectedNode;
            // The provisional adjustment's availability depends on SelectedNode, so WPF's
            // CommandManager is asked to re-query command states.
            set { _selectedNode = value; OnPropertyChanged(); CommandManager.InvalidateRequerySuggested(); }
        }

        public NetworkBaseline? SelectedBaseline
        {
            get => _selectedBaseline;
            set { _selectedBaseline = value; OnPropertyChanged(); }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set { _statusMessage = value; OnPropertyChanged(); }
        }

        public bool IsCalculated
        {
            get => _isCalculated;
            set { _isCalculated = value; OnPropertyChanged(); }
        }

        public string NetworkSummary
        {
            get => _networkSummary;
            set { _networkSummary = value; OnPropertyChanged(); }
        }

        public bool HasLoopFailure
        {
            get => _hasLoopFailure;
            set { _hasLoopFailure = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Derived counts are recomputed on every read. Their change notifications come from
        /// UpdateNetworkSummary and from the handlers in the constructor.
        /// </summary>
        public int ActiveBaselineCount => Baselines.Count(b => b.IsEnabled);
        public int FixedNodeCount => Nodes.Count(n => n.IsFixed);
        public int FreeNodeCount => Nodes.Count(n => !n.IsFixed);
        public bool IsNodesEmpty => Nodes.Count == 0;
        public bool IsLoopResultsEmpty => LoopResults.Count == 0;

        // コマンド
        public ICommand SetModeSelectCommand { get; }
        public ICommand SetModeAddBaselineCommand { get; }
        public ICommand SetModeDeleteCommand { get; }
        public ICommand CheckLoopsCommand { get; }
        public ICommand RunAdjustmentCommand { get; }
        public ICommand RunProvisionalAdjustmentCommand { get; }
        public ICommand SelectAllBaselinesCommand { get; }
        public ICommand DeselectAllBaselinesCommand { get; }
        public ICommand AutoLayoutCommand { get; }
        public ICommand ClearResultsCommand { get; }

        // ─── 外部からのデータ読込 ────────────────────────────────

        public void LoadFromAnalysisResults(IEnumerable<NetworkNode> nodes, IEnumerable<NetworkBaseline> baselines)
        {
            // Each Clear and Add below raises CollectionChanged, so the summary is rebuilt once
            // per item during the load and once more after the baselines are enabled.
            Nodes.Clear();
            Baselines.Clear();
            LoopResults.Clear();
            // A reload drops the old network's selected node and half-finished baseline.
            _pendingFromNode = null;
            // Going through the property rather than the field also raises the change notice and
            // re-queries the commands.
            SelectedNode = null;

            foreach (var node in nodes)
                Nodes.Add(node);
            foreach (var baseline in baselines)
                Baselines.Add(baseline);

            // 全基線を有効化
            foreach (var b in Baselines)
                b.IsEnabled = true;

            // Projection must come after the nodes are in place, because it assigns their
            // CanvasPosition values, which every hit test reads.
            RefreshProjection();
            UpdateNetworkSummary();
            UpdateStatus();
        }

        public void UpdateCanvasSize(double w, double h)
        {
            _canvasWidth  = w;
            _canvasHeight = h;
            // RefreshProjection sets the size again from the fields just stored, so the two stay
            // the same.
            _projector.UpdateCanvasSize(w, h);
            RefreshProjection();
        }

        // ─── Canvasイベント ───────────────────────────────────────

        public void HandleCanvasClick(Point canvasPoint)
        {
            switch (CurrentMode)
            {
                case EditorMode.Select:
                    TrySelectNearestNode(canvasPoint);
                    break;
                case EditorMode.AddBaseline:
                    TryAddBaselineStep(canvasPoint);
                    break;
                case EditorMode.Delete:
                    TryDeleteNearestElement(canvasPoint);
                    break;
            }
        }

        public void HandleNodeDrag(NetworkNode node, Point newCanvasPos)
        {
            // Dragging moves only the on-screen point, so the next RefreshProjection or auto
            // layout puts the node back where the projector places it.
            node.CanvasPosition = newCanvasPos;
            // 座標は変更しない（実測値保護）
        }

        public void ToggleBaseline(NetworkBaseline baseline)
        {
            baseline.IsEnabled = !baseline.IsEnabled;
            UpdateNetworkSummary();
            OnPropertyChanged(nameof(ActiveBaselineCount));
        }

        // ─── ヒットテスト ─────────────────────────────────────────

        private void TrySelectNearestNode(Point pt)
        {
            // Nodes are tested first with a 20 px radius; baselines are tried with a tighter 8 px
            // radius only when no node is hit. Clicking near a node that sits on a line therefore
            // selects the node.
            var node = FindNearestNode(pt, 20);
            if (node != null)
            {
                foreach (var n in Nodes) n.IsSelected = false;
                node.IsSelected = true;
                SelectedNode = node;
                StatusMessage = $"選択中: {node.Name}  ({node.Latitude:F7}°, {node.Longitude:F7}°)";
            }
            else
            {
                var bl = FindNearestBaseline(pt, 8);
                if (bl != null)
                {
                    foreach (var b in Baselines) b.IsSelected = false;
                    bl.IsSelected = true;
                    SelectedBaseline = bl;
                    StatusMessage = $"基線選択: {bl.Label}  長さ={bl.Length:F3} m";
                }
                else
                {
                    // A click on empty canvas clears node and baseline selection together.
                    foreach (var n in Nodes) n.IsSelected = false;
                    foreach (var b in Baselines) b.IsSelected = false;
                    SelectedNode = null;
                    SelectedBaseline = null;
                    StatusMessage = "測点または基線を選択してください";
                }
            }
        }

        private void TryAddBaselineStep(Point pt)
        {
            // The 25 px radius is larger than in select mode. A miss leaves any pending start node
            // in place, so the user can click again for the end point.
            var nearest = FindNearestNode(pt, 25);
            if (nearest == null)
            {
                StatusMessage = "測点をクリックして基線の始点を選択してください";
                return;
            }

            if (_pendingFromNode == null)
            {
                _pendingFromNode = nearest;
                foreach (var n in Nodes) n.IsSelected = false;
                nearest.IsSelected = true;
                StatusMessage = $"始点: {nearest.Name}  → 終点の測点をクリックしてください";
            }
            else
            {
                // Clicking the start node again is rejected but keeps it pending.
                if (ReferenceEquals(_pendingFromNode, nearest))
                {
                    StatusMessage = "始点と終点が同じです。別の測点を選択してください";
                    return;
                }

                // Duplicates are found by object identity in either direction, so A–B blocks B–A
                // as well.
                var exists = Baselines.Any(b =>
                    (ReferenceEquals(b.FromNode, _pendingFromNode) && ReferenceEquals(b.ToNode, nearest)) ||
                    (ReferenceEquals(b.FromNode, nearest) && ReferenceEquals(b.ToNode, _pendingFromNode)));

                if (exists)
                {
                    StatusMessage = $"基線 {_pendingFromNode.Name}–{nearest.Name} は既に存在します";
                    // A duplicate cancels the pending start, so the next click begins a new
                    // baseline.
                    _pendingFromNode = null;
                    return;
                }

                var newBaseline = new NetworkBaseline
                {
                    FromNode = _pendingFromNode,
                    ToNode = nearest,
                    IsEnabled = true
                };

                // The vector comes from node coordinates, not from a measurement. For example,
                // From X=10 and To X=13 give DX=3.
                ApplyExistingBaselineVector(newBaseline);
                Baselines.Add(newBaseline);
                StatusMessage = $"基線追加: {newBaseline.Label}";
                foreach (var n in Nodes) n.IsSelected = false;
                _pendingFromNode = null;

                UpdateNetworkSummary();
                // The Add above already refreshed the summary through CollectionChanged; these
                // calls repeat that refresh.
                OnPropertyChanged(nameof(ActiveBaselineCount));
            }
        }

        private void TryDeleteNearestElement(Point pt)
        {
            // Uses the same 8 px baseline radius as selection. A click that hits no baseline
            // changes nothing, not even the status text.
            var bl = FindNearestBaseline(pt, 8);
            if (bl != null)
            {
                Baselines.Remove(bl);
                StatusMessage = $"基線を削除しました: {bl.Label}";
                UpdateNetworkSummary();
                return;
            }
        }

        /// <summary>測点間座標から基線ベクトルを自動計算</summary>
        private void ApplyExistingBaselineVector(NetworkBaseline target)
        {
            // If either end node is null, DX, DY and DZ keep whatever values the new baseline was
            // created with.
            if (target.FromNode is not null && target.ToNode is not null)
            {
                target.DX = target.ToNode.X - target.FromNode.X;
                target.DY = target.ToNode.Y - target.FromNode.Y;
                target.DZ = target.ToNode.Z - target.FromNode.Z;
            }
        }

        // ─── コマンド実装 ────────────────────────────────────────

        private void ExecuteCheckLoops()
        {
            // Results from an earlier check are dropped before the new ones are added, so the list
            // only ever shows one run.
            LoopResults.Clear();
            var results = _loopChecker.CheckAllLoops(Nodes, Baselines);
            foreach (var r in results)
                LoopResults.Add(r);

            // One failed loop is enough to raise the failure flag. With no loops found, Any
            // returns false, so the flag is cleared.
            HasLoopFailure = LoopResults.Any(r => !r.IsPassed);

            if (LoopResults.Count == 0)
                StatusMessage = "閉合環が検出されませんでした（ループなし）";
            else
            {
                int passed = LoopResults.Count(r => r.IsPassed);
                StatusMessage = $"閉合差チェック完了: {passed}/{LoopResults.Count} 合格";
            }
        }

        private bool CanRunAdjustment()
        {
            // Needs at least one fixed node, one free node and one enabled baseline. For example,
            // 1 fixed, 3 free and 4 enabled gives true; 0 fixed gives false whatever the rest.
            int fixedCount = Nodes.Count(n => n.IsFixed);
            int freeCount = Nodes.Count(n => !n.IsFixed);
            int activeBaselines = Baselines.Count(b => b.IsEnabled);

            // 1点以上の基準点、1点以上の自由点、1本以上の有効基線
            return fixedCount >= 1 && freeCount >= 1 && activeBaselines >= 1;
        }

        private void ExecuteRunAdjustment()
        {
            // The subscriber gets new lists holding the current nodes and only the enabled
            // baselines; the node and baseline objects themselves are shared with the editor.
            AdjustmentRequested?.Invoke(this, new AdjustmentRequestedEventArgs(
                Nodes.ToList(),
                Baselines.Where(b => b.IsEnabled).ToList()));
            // IsCalculated and the status are set after the handlers return, whether or not any
            // handler is attached.
            IsCalculated = true;
            StatusMessage = "厳密網平均計算を実行しました";
        }

        private bool CanRunProvisionalAdjustment()
        {
            int baselines = Baselines.Count(b => b.IsEnabled);
            // Requires a selected node, at least two nodes and at least one enabled baseline;
            // fixed flags are not consulted.
            return SelectedNode != null && Nodes.Count >= 2 && baselines >= 1;
        }

        private void ExecuteRunProvisionalAdjustment()
        {
            // Repeats the CanExecute condition, so a direct call without a selection only sets a
            // prompt.
            if (SelectedNode == null)
            {
                StatusMessage = "仮定網平均には、仮の基準点とする測点を1つ選択してください";
                return;
            }

            var args = new AdjustmentRequestedEventArgs(
                Nodes.ToList(),
                Baselines.Where(b => b.IsEnabled).ToList())
            {
                IsProvisional = true,
                ProvisionalFixedNodeName = SelectedNode.Name
            };

            AdjustmentRequested?.Invoke(this, args);
            IsCalculated = true;
            StatusMessage = $"仮定網平均計算を実行しました（仮定点: {SelectedNode.Name}）";
        }

        private void ExecuteSelectAllBaselines()
        {
            foreach (var b in Baselines) b.IsEnabled = true;
            UpdateNetworkSummary();
            OnPropertyChanged(nameof(ActiveBaselineCount));
        }

        private void ExecuteDeselectAllBaselines()
        {
            foreach (var b in Baselines) b.IsEnabled = false;
            UpdateNetworkSummary();
            OnPropertyChanged(nameof(ActiveBaselineCount));
        }

        private void ExecuteAutoLayout()
        {
            // Re-projects from the node data, which discards any positions set by dragging.
            RefreshProjection();
            StatusMessage = "レイアウトを更新しました";
        }

        private void ExecuteClearResults()
        {
            LoopResults.Clear();
            IsCalculated = false;
            // Resets the per-baseline residuals to 0 along with the loop list and the calculated
            // flag; HasLoopFailure is left as it is.
            foreach (var b in Baselines) b.ResidualNorm = 0;
            StatusMessage = "計算結果をクリアしました";
        }

        // ─── ヘルパー ────────────────────────────────────────────

        private void RefreshProjection()
        {
            _projector.UpdateCanvasSize(_canvasWidth, _canvasHeight);
            _projector.ProjectAll(Nodes);
            // Subscribers redraw only after every node has its new CanvasPosition.
            RedrawRequested?.Invoke(this, EventArgs.Empty);
        }

        private NetworkNode? FindNearestNode(Point pt, double threshold)
        {
            NetworkNode? best = null;
            // Starting the best distance at the threshold makes the threshold an exclusive limit,
            // and ties keep the first node in collection order. For example, with nodes 5 px and
            // 12 px away and a 20 px limit, the 5 px node wins, and a node exactly 20 px away is
            // never hit.
            double bestDist = threshold;
            foreach (var node in Nodes)
            {
                double d = Distance(node.CanvasPosition, pt);
                if (d < bestDist) { bestDist = d; best = node; }
            }
            return best;
        }

        private NetworkBaseline? FindNearestBaseline(Point pt, double threshold)
        {
            NetworkBaseline? best = null;
            double bestDist = threshold;
            // Baselines with a missing end node are skipped, so the null-forgiving access below
            // cannot reach a null.
            foreach (var bl in Baselines.Where(b => b.FromNode is not null && b.ToNode is not null))
            {
                double d = DistanceToSegment(pt,
                    bl.FromNode!.CanvasPosition, bl.ToNode!.CanvasPosition);
                if (d < bestDist) { bestDist = d; best = bl; }
            }
            return best;
        }

        private static double Distance(Point a, Point b)
            => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

        private static double DistanceToSegment(Point p, Point a, Point b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            // A zero-length segment would make the denominator zero, so the distance to its single
            // point is used instead.
            if (dx == 0 && dy == 0) return Distance(p, a);
            // t is the projection of p onto the line, clamped so the nearest point stays on the
            // segment. For a=(0,0), b=(10,0) and p=(15,3): t=150/100=1.5 is clamped to 1, the
            // nearest point is (10,0) and the distance is √34 ≈ 5.83.
            double t = Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / (dx * dx + dy * dy), 0, 1);
            return Distance(p, new Point(a.X + t * dx, a.Y + t * dy));
        }

        private void UpdateStatus()
        {
            StatusMessage = CurrentMode switch
            {
                EditorMode.Select      => "測点・基線をクリックして選択",
                EditorMode.AddBaseline => "始点の測点をクリックしてください",
                EditorMode.Delete      => "削除する基線をクリックしてください",
                _ => ""
            };
        }

        private void UpdateNetworkSummary()
        {
            int fixedCount = Nodes.Count(n => n.IsFixed);
            int freeCount = Nodes.Count(n => !n.IsFixed);
            int activeBl = Baselines.Count(b => b.IsEnabled);
            // Degrees of freedom are 3 per enabled baseline minus 3 per free node; fixed nodes add
            // no unknowns. For example, 5 enabled baselines and 2 free nodes give 15−6=9. The
            // value can go negative when baselines are too few.
            int dof = 3 * activeBl - 3 * freeCount;
            NetworkSummary = $"既知点: {fixedCount}  自由点: {freeCount}  有効基線: {activeBl}  自由度: {dof}";
            // Raised here because the counts depend on IsFixed and IsEnabled flags, which give no
            // collection-level notice.
            OnPropertyChanged(nameof(ActiveBaselineCount));
            OnPropertyChanged(nameof(FixedNodeCount));
            OnPropertyChanged(nameof(FreeNodeCount));
        }

        // ─── イベント ────────────────────────────────────────────
        public event EventHandler<AdjustmentRequestedEventArgs>? AdjustmentRequested;
        public event EventHandler? RedrawRequested;

        // ─── INotifyPropertyChanged ───────────────────────────────
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name when no argument is given.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// 平均計算の要求イベントデータ
    /// </summary>
    public class AdjustmentRequestedEventArgs : EventArgs
    {
        /// <summary>
        /// Set only by the constructor; callers pass the lists already filtered.
        /// </summary>
        public List<NetworkNode> Nodes { get; }
        public List<NetworkBaseline> Baselines { get; }
        /// <summary>
        /// Filled through an object initializer; the defaults describe a normal, non-provisional
        /// adjustment.
        /// </summary>
        public bool IsProvisional { get; set; } = false;
        public string? ProvisionalFixedNodeName { get; set; } = null;

        public AdjustmentRequestedEventArgs(List<NetworkNode> nodes, List<NetworkBaseline> baselines)
        {
            Nodes = nodes;
            Baselines = baselines;
        }
    }
}
