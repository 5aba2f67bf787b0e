/*
 * Lets the user choose between automatic baseline generation and a custom, ordered route of
 * observation points, and hands back a BaselineRouteResult when OK is pressed. Points move between
 * two observable collections, _available and _route, through buttons, double-click and drag and
 * drop. Each change renumbers the route labels and rebuilds the preview text. The route is turned
 * into consecutive (from, to) pairs, with one more pair back to the first point when the
 * closed-loop box is checked. A previous custom result is reloaded by replaying its pairs to
 * rebuild the route order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BaselineSolver.Views;

/// <summary>
/// 基線選択ダイアログのコードビハインド
/// </summary>
public partial class BaselineRouteDialog : Window
{
    /// <summary>
    /// Assigned only in BtnOk_Click, just before DialogResult is set true, so callers should read
    /// it only after the dialog has returned true.
    /// </summary>
    public BaselineRouteResult Result { get; private set; } = null!;

    /// <summary>
    /// 右リスト（route）に並んでいる点（順序あり）
    /// </summary>
    private ObservableCollection<RoutePointItem> _route
        = new ObservableCollection<RoutePointItem>();

    /// <summary>左リスト（未選択）</summary>
    private ObservableCollection<RoutePointItem> _available
        = new ObservableCollection<RoutePointItem>();

    /// <summary>
    /// 全観測点リスト（外部から受け取る）
    /// 形式：(name, isFixedPoint)
    /// </summary>
    private readonly List<(string name, bool isFixed)> _allPoints;

    /// <summary>
    /// A null point list becomes an empty one; a previous result is restored only if it was custom
    /// and has at least one baseline, otherwise every point starts in the left list.
    /// </summary>
    public BaselineRouteDialog(
        List<(string name, bool isFixed)> allPoints,
        BaselineRouteResult? previousResult = null)
    {
        InitializeComponent();
        _allPoints = allPoints ?? new List<(string, bool)>();

        // Binding the collections themselves means the Add, Remove and Move calls below update
        // both lists on screen without reassigning ItemsSource.
        LstAvailable.ItemsSource = _available;
        LstRoute.ItemsSource = _route;

        // 前回のカスタム設定を復元
        if (previousResult != null &&
            !previousResult.IsAutoMode &&
            previousResult.Baselines.Any())
        {
            // カスタムモードで再表示
            RbCustomMode.IsChecked = true;
            RestorePreviousRoute(previousResult);
        }
        else
        {
            // 自動モードで表示
            RbAutoMode.IsChecked = true;
            InitAvailable();
        }

        // Runs after the lists are filled, so the preview reflects the restored or initial state
        // whichever radio button was checked.
        UpdatePreview();
    }

    // =========================================================
    // 初期化
    // =========================================================

    private void InitAvailable()
    {
        _available.Clear();
        _route.Clear();

        foreach (var (name, isFixed) in _allPoints)
        {
            _available.Add(new RoutePointItem
            {
                Name = name,
                IsFixed = isFixed
            });
        }
    }

    /// <summary>
    /// Each name joins the route on its first appearance, taking from and then to. For example,
    /// A→B, B→C, C→A gives the route A, B, C, and the loop box is checked because the last To (A)
    /// equals the first From (A). A name missing from _allPoints gets the default tuple, so IsFixed
    /// is false.
    /// </summary>
    private void RestorePreviousRoute(BaselineRouteResult prev)
    {
        _available.Clear();
        _route.Clear();

        // 前回の基線リストから通る順序を再構築
        var usedNames = new HashSet<string>();

        foreach (var (from, to) in prev.Baselines)
        {
            if (!usedNames.Contains(from))
            {
                var pt = _allPoints.FirstOrDefault(x => x.name == from);
                _route.Add(new RoutePointItem
                {
                    Name = from,
                    IsFixed = pt.isFixed
                });
                usedNames.Add(from);
            }
            if (!usedNames.Contains(to))
            {
                var pt = _allPoints.FirstOrDefault(x => x.name == to);
                _route.Add(new RoutePointItem
                {
                    Name = to,
                    IsFixed = pt.isFixed
                });
                usedNames.Add(to);
            }
        }

        // 閉合チェック
        if (prev.Baselines.Count >= 2)
        {
            var last = prev.Baselines.Last();
            var first = prev.Baselines.First();
            if (last.To == first.From)
            {
                ChkClosedLoop.IsChecked = true;
            }
        }

        // 使われていない点を左リストへ
        foreach (var (name, isFixed) in _allPoints)
        {
            // Unused points go to the left list in their original _allPoints order.
            if (!usedNames.Contains(name))
            {
                _available.Add(new RoutePointItem
                {
                    Name = name,
                    IsFixed = isFixed
                });
            }
        }

        // Items were added straight to _route here, so their number labels must be set explicitly.
        RefreshRouteIndex();
    }

    // =========================================================
    // モード切替
    // =========================================================

    private void RbAutoMode_Checked(object sender, RoutedEventArgs e)
    {
        if (CustomPanel == null) return; // 初期化前ガード

        CustomPanel.IsEnabled = false;
        CustomPanel.Opacity = 0.4;
        if (ChkClosedLoop != null) ChkClosedLoop.IsEnabled = false;
        UpdatePreview();
    }

    private void RbCustomMode_Checked(object sender, RoutedEventArgs e)
    {
        if (CustomPanel == null) return; // 初期化前ガード

        CustomPanel.IsEnabled = true;
        CustomPanel.Opacity = 1.0;
        if (ChkClosedLoop != null) ChkClosedLoop.IsEnabled = true;
        UpdatePreview();
    }

    // =========================================================
    // 追加・削除・順序変更
    // =========================================================

    private void BtnAdd_Click(object sender, RoutedEventArgs e)
    {
        MoveToRoute(LstAvailable.SelectedItem as RoutePointItem);
    }

    private void LstAvailable_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        MoveToRoute(LstAvailable.SelectedItem as RoutePointItem);
    }

    /// <summary>
    /// The item is appended to the end of the route; a null argument, as when nothing is selected,
    /// does nothing.
    /// </summary>
    private void MoveToRoute(RoutePointItem? item)
    {
        if (item == null) return;
        _available.Remove(item);
        _route.Add(item);
        RefreshRouteIndex();
        UpdatePreview();
    }

    private void BtnRemove_Click(object sender, RoutedEventArgs e)
    {
        if (LstRoute.SelectedItem is not RoutePointItem item) return;
        _route.Remove(item);
        // The removed point goes to the end of the left list, not back to its former position.
        _available.Add(item);
        RefreshRouteIndex();
        UpdatePreview();
    }

    private void BtnMoveUp_Click(object sender, RoutedEventArgs e)
    {
        int idx = LstRoute.SelectedIndex;
        // An index of -1 (no selection) or 0 (already first) cannot move up; reselecting
        // afterwards lets repeated clicks keep moving the same point.
        if (idx <= 0) return;
        _route.Move(idx, idx - 1);
        LstRoute.SelectedIndex = idx - 1;
        RefreshRouteIndex();
        UpdatePreview();
    }

    private void BtnMoveDown_Click(object sender, RoutedEventArgs e)
    {
        int idx = LstRoute.SelectedIndex;
        // Stops on no selection or when the point is already last.
        if (idx < 0 || idx >= _route.Count - 1) return;
        _route.Move(idx, idx + 1);
        LstRoute.SelectedIndex = idx + 1;
        RefreshRouteIndex();
        UpdatePreview();
    }

    private void ChkClosedLoop_Checked(object sender, RoutedEventArgs e) => UpdatePreview();

    // =========================================================
    // ドラッグ＆ドロップ
    // =========================================================

    private Point _dragStart;
    private bool _isDragging;

    private void LstRoute_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // ドラッグ開始位置を記録するだけ（DoDragDropはここでは呼ばない）
        _dragStart = e.GetPosition(null);
        _isDragging = false;
    }

    private void LstRoute_MouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed) return;
        // DoDragDrop runs until the drop completes, so this flag keeps mouse moves during that
        // time from starting a second drag.
        if (_isDragging) return;

        var currentPos = e.GetPosition(null);
        var diff = _dragStart - currentPos;

        // A drag begins only once the pointer has moved past the system minimum distance on at
        // least one axis.
        if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;

        if (LstRoute.SelectedItem is not RoutePointItem item) return;

        _isDragging = true;
        DragDrop.DoDragDrop(LstRoute, item, DragDropEffects.Move);
        _isDragging = false;
    }

    private void LstRoute_Drop(object sender, DragEventArgs e)
    {
        var item = e.Data.GetData(typeof(RoutePointItem)) as RoutePointItem;
        if (item == null) return;

        // The target is the route item under the drop point; dropping on empty space or on the
        // dragged item itself changes nothing.
        var targetItem = GetItemFromPoint(LstRoute, e.GetPosition(LstRoute));
        if (targetItem == null || targetItem == item) return;

        int oldIdx = _route.IndexOf(item);
        int newIdx = _route.IndexOf(targetItem);
        if (oldIdx < 0 || newIdx < 0) return;

        // The dragged item takes the target's index. With A, B, C, D, dragging A onto C gives B,
        // C, A, D, and dragging D onto B gives A, D, B, C.
        _route.Move(oldIdx, newIdx);
        LstRoute.SelectedItem = item;
        RefreshRouteIndex();
        UpdatePreview();
    }

    private void LstAvailable_Drop(object sender, DragEventArgs e)
    {
        var item = e.Data.GetData(typeof(RoutePointItem)) as RoutePointItem;
        // Only points currently in the route are accepted, so a drop from the left list onto
        // itself is ignored.
        if (item == null || !_route.Contains(item)) return;

        _route.Remove(item);
        _available.Add(item);
        RefreshRouteIndex();
        UpdatePreview();
    }

    /// <summary>
    /// The hit test yields the innermost element under the point; walking up the visual tree finds
    /// the item container, whose bound item is returned, or null if none is found.
    /// </summary>
    private static RoutePointItem? GetItemFromPoint(ListBox lb, Point point)
    {
        var element = lb.InputHitTest(point) as UIElement;
        while (element != null)
        {
            if (lb.ItemContainerGenerator.ItemFromContainer(element) is RoutePointItem item)
                return item;
            element = VisualTreeHelper.GetParent(element) as UIElement;
        }
        return null;
    }

    // =========================================================
    // プレビュー更新
    // =========================================================

    private void UpdatePreview()
    {
        if (TxtPreview == null) return;

        // In auto mode no pairs are built; the preview only describes that behaviour.
        if (RbAutoMode?.IsChecked == true)
        {
            TxtPreview.Text = "全組み合わせで基線を自動生成します（従来動作）";
            TxtPreview.Foreground = Brushes.Gray;
            return;
        }

        var baselines = BuildBaselineList();

        if (!baselines.Any())
        {
            TxtPreview.Text = "右のリストに点を追加してください";
            TxtPreview.Foreground = Brushes.Gray;
            return;
        }

        TxtPreview.Text = string.Join("  →  ",
            baselines.Select((b, i) => $"[{i + 1}] {b.from}→{b.to}"));
        TxtPreview.Foreground = Brushes.DarkSlateBlue;
    }

    // =========================================================
    // 基線ペアリスト生成
    // =========================================================

    private List<(string from, string to)> BuildBaselineList()
    {
        var list = new List<(string, string)>();

        for (int i = 0; i < _route.Count - 1; i++)
            list.Add((_route[i].Name, _route[i + 1].Name));

        if (ChkClosedLoop?.IsChecked == true && _route.Count >= 2)
            list.Add((_route[_route.Count - 1].Name, _route[0].Name));

        return list;
    }

    // =========================================================
    // リスト表示ラベル更新
    // =========================================================

    private void RefreshRouteIndex()
    {
        // Labels are 1-based, so the first point shows "1.".
        for (int i = 0; i < _route.Count; i++)
            _route[i].Index = $"{i + 1}.";
    }

    // =========================================================
    // OK / キャンセル
    // =========================================================

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        if (RbAutoMode?.IsChecked == true)
        {
            // Auto mode returns no baseline list.
            Result = new BaselineRouteResult { IsAutoMode = true };
            DialogResult = true;
            return;
        }

        if (_route.Count < 2)
        {
            MessageBox.Show(
                "基線構成には最低2点が必要です。",
                "入力エラー",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        var baselines = BuildBaselineList();
        if (!baselines.Any())
        {
            MessageBox.Show(
                "基線が生成されません。点を追加してください。",
                "入力エラー",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        Result = new BaselineRouteResult
        {
            IsAutoMode = false,
            Baselines = baselines
        };
        DialogResult = true;
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
