/*
 * Lists analysis results as numbered points in a grid so the user can tick one or more fixed
 * points and name the project. The constructor builds one display row per result, pre-ticks the
 * row with the highest parsed fix rate, and binds the rows to the grid. The label is recomputed
 * from the rows whenever the ticks change, either from a grid edit or from SetInitialSelection. OK
 * validates the ticks and the name before it publishes SelectedPointNos and ProjectName. Cancel
 * also fills both properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using static BaselineSolver.MainWindow;

namespace BaselineSolver.Views
{
    public partial class FixedPointSelectionDialog : Window
    {
        public string ProjectName { get; private set; }
        /// <summary>
        /// Returns the first ticked point number, or 0 when the list is empty, because
        /// FirstOrDefault on int yields 0.
        /// </summary>
        public int SelectedPointNo => SelectedPointNos.FirstOrDefault();
        public List<int> SelectedPointNos { get; private set; } = new List<int>();
        /// <summary>
        /// Holds one row per result, in result order, and is the only source the label, validation
        /// and output read from.
        /// </summary>
        private readonly List<PointDisplayItem> _items;

        public FixedPointSelectionDialog(List<AnalysisResult> results)
        {
            InitializeComponent();
            TxtProjectName.Text = $"測量プロジェクト {DateTime.Now:yyyy/MM/dd}";

            _items = new List<PointDisplayItem>();
            // Point numbers are 1-based and follow the order of results, so three results become
            // points 1, 2 and 3.
            int no = 1;
            foreach (var r in results)
            {
                _items.Add(new PointDisplayItem
                {
                    PointNo = no++,
                    PointName = r.FileName,
                    FixRate = r.FixRate,
                    Status = r.Status,
                    IsFixed = false
                });
            }

            // 固定率最高の点をデフォルト選択
            var best = _items.OrderByDescending(p =>
            {
                // A fix rate that does not parse counts as 0. OrderByDescending is stable, so on a
                // tie the earlier point wins; rates "85.0", "92.5", "92.5" select point 2.
                double.TryParse(p.FixRate, out double v); return v;
            }).FirstOrDefault();
            // With no results there is no best row, so nothing is ticked.
            if (best != null) best.IsFixed = true;

            PointGrid.ItemsSource = _items;
            UpdateSelectionLabel();
        }

        /// <summary>
        /// At edit-ending the checkbox value is not yet committed to the row, so the label update
        /// is queued on the dispatcher to run after the commit.
        /// </summary>
        private void PointGrid_CellEditEnding(object sender, System.Windows.Controls.DataGridCellEditEndingEventArgs e)
        {
            // チェックボックス変更後にラベルを更新（Dispatcher で遅延実行）
            Dispatcher.InvokeAsync(() => UpdateSelectionLabel());
        }

        /// <summary>外部から事前選択を設定（一括処理から呼ぶ）</summary>
        public void SetInitialSelection(List<int> pointNos)
        {
            // Replaces the default tick entirely. Numbers that match no row are ignored, and rows
            // not listed are unticked.
            foreach (var item in _items)
                item.IsFixed = pointNos.Contains(item.PointNo);
            UpdateSelectionLabel();
        }

        private void UpdateSelectionLabel()
        {
            int count = _items.Count(p => p.IsFixed);
            // The count is computed first, but nothing is shown if the label control does not
            // exist.
            if (TxtSelectionInfo == null) return;

            // Red means nothing is ticked, green means a single fixed point, and blue means
            // several.
            if (count == 0)
            {
                TxtSelectionInfo.Text = "固定点が選択されていません";
                TxtSelectionInfo.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xC6, 0x28, 0x28));
            }
            else if (count == 1)
            {
                string name = _items.First(p => p.IsFixed).PointName;
                TxtSelectionInfo.Text = $"固定点: {name}（1点固定）";
                TxtSelectionInfo.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x2E, 0x7D, 0x32));
            }
            else
            {
                // With points A and C ticked, the label reads "固定点: A・C（2点固定）".
                string names = string.Join("・", _items.Where(p => p.IsFixed).Select(p => p.PointName));
                TxtSelectionInfo.Text = $"固定点: {names}（{count}点固定）";
                TxtSelectionInfo.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x15, 0x65, 0xC0)); // 青
            }
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            var selected = _items.Where(p => p.IsFixed).ToList();
            // Checks run in this order: at least one tick, then a non-blank name, then at least
            // one point left unticked. The first failure shows a warning and keeps the dialog
            // open.
            if (selected.Count == 0)
            {
                MessageBox.Show("固定点を1点以上選択してください。", "警告", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(TxtProjectName.Text))
            {
                MessageBox.Show("プロジェクト名を入力してください。", "警告", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // With 3 points and 3 ticked, the dialog rejects the choice, because at least one
            // unknown point must remain.
            if (selected.Count >= _items.Count)
            {
                MessageBox.Show("全ての点を固定点にすることはできません。\n未知点を1点以上残してください。",
                    "警告", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            SelectedPointNos = selected.Select(p => p.PointNo).ToList();
            // The name is trimmed only here, after the blank check has passed.
            ProjectName = TxtProjectName.Text.Trim();
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // After cancel, callers reading the properties get point 1 and the current name, with
            // DialogResult false.
            SelectedPointNos = new List<int> { 1 };
            ProjectName = TxtProjectName.Text.Trim();
            DialogResult = false;
            Close();
        }

        public class PointDisplayItem : System.ComponentModel.INotifyPropertyChanged
        {
            private bool _isFixed;
            public int PointNo { get; set; }
            public string PointName { get; set; }
            public string FixRate { get; set; }
            public string Status { get; set; }
            public bool IsFixed
            {
                get => _isFixed;
                // Raises the event on every set, so ticks changed in code, such as the default or
                // SetInitialSelection, show in the grid's checkbox.
                set { _isFixed = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsFixed))); }
            }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        }
    }
}
