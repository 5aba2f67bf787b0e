/*
 * Lets the user choose, for each supplied fixed-point setting, whether it stays fixed and where
 * its coordinates come from. Each setting is wrapped in a row that starts ticked, and the rows are
 * bound to the item list. Changes made through the row properties go straight onto the setting
 * objects. The known-point button edits a row's setting through a separate dialog and then
 * refreshes its summary. OK refuses if any ticked known-point row still has a latitude of 0, and
 * otherwise returns the settings of the ticked rows.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BaselineSolver.Models;

namespace BaselineSolver.Views
{
    /// <summary>
    /// 固定点設定ダイアログ
    /// </summary>
    public partial class FixedPointSettingDialog : Window
    {
        /// <summary>
        /// Stays null unless OK passes validation.
        /// </summary>
        public List<FixedPointSetting> ResultSettings { get; private set; }
        public ObservableCollection<FixedPointRow> Rows { get; } = new ObservableCollection<FixedPointRow>();

        public FixedPointSettingDialog(List<FixedPointSetting> initialSettings)
        {
            InitializeComponent();

            foreach (var s in initialSettings)
                Rows.Add(new FixedPointRow(s));

            icPoints.ItemsSource = Rows;
        }

        /// <summary>既知点座標入力ボタン</summary>
        private void BtnEnterKnown_Click(object sender, RoutedEventArgs e)
        {
            var btn = (Button)sender;
            // Each row's button carries its row in Tag, so the handler knows which setting to
            // edit.
            var row = (FixedPointRow)btn.Tag;
            var dlg = new KnownPointInputDialog(row.Setting) { Owner = this };
            // The summary is raised again only on OK, because the child dialog changes the setting
            // directly and nothing observes that change.
            if (dlg.ShowDialog() == true)
                row.RefreshSummary();
        }

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            // 既知点で座標未入力のものがあるか確認
            var missingKnown = Rows.Where(r =>
                r.IsFixed &&
                r.Setting.Source == CoordinateSource.KnownPoint &&
                r.Setting.KnownLat == 0).ToList();

            if (missingKnown.Any())
            {
                string names = string.Join(", ", missingKnown.Select(r => r.PointName));
                MessageBox.Show($"以下の点の既知点座標が未入力です：\n{names}",
                    "入力不足", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Returns the same setting objects that were passed in. Unticked rows are dropped.
            ResultSettings = Rows.Where(r => r.IsFixed).Select(r => r.Setting).ToList();
            // Setting DialogResult on a window opened with ShowDialog also closes it.
            DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }

    /// <summary>固定点設定ダイアログの行データ</summary>
    public class FixedPointRow : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Every edit made through this row is written to this setting object.
        /// </summary>
        public FixedPointSetting Setting { get; }

        public FixedPointRow(FixedPointSetting setting)
        {
            Setting = setting;
            // Every row starts ticked.
            _isFixed = true;
        }

        public string PointName => Setting.PointName;

        private bool _isFixed;
        public bool IsFixed
        {
            get => _isFixed;
            // IsKnownPoint depends on IsFixed, so it is notified too.
            set { _isFixed = value; OnPropertyChanged(nameof(IsFixed)); OnPropertyChanged(nameof(IsKnownPoint)); }
        }

        /// <summary>ソースのインデックス（XAMLのSelectedIndexに使用）</summary>
        public int SourceIndex
        {
            // Only KnownPoint maps to index 1; any other source shows as 0.
            get => Setting.Source == CoordinateSource.KnownPoint ? 1 : 0;
            set
            {
                // Any index other than 1 stores PosFile.
                Setting.Source = value == 1 ? CoordinateSource.KnownPoint : CoordinateSource.PosFile;
                OnPropertyChanged(nameof(SourceIndex));
                OnPropertyChanged(nameof(SourceDisplay));
                OnPropertyChanged(nameof(IsKnownPoint));
            }
        }

        /// <summary>ソースの表示名</summary>
        public string SourceDisplay => Setting.Source == CoordinateSource.KnownPoint ? "既知点" : "POSファイル";

        /// <summary>既知点行かどうか（XAMLのVisibility.Binding用）</summary>
        public bool IsKnownPoint => IsFixed && Setting.Source == CoordinateSource.KnownPoint;

        /// <summary>既知点座標サマリ表示</summary>
        public string KnownCoordSummary
        {
            get
            {
                // The latitude alone decides whether coordinates count as entered. A latitude of
                // 35.12345678 is shown as 35.123457.
                if (Setting.KnownLat != 0)
                    return $"{Setting.KnownLat:F6}, {Setting.KnownLon:F6}";
                return "（未入力）";
            }
        }

        public void RefreshSummary() => OnPropertyChanged(nameof(KnownCoordSummary));

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string name) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }
}
