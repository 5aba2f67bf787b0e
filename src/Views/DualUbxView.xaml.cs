/*
 * Code-behind for a WPF control that lists observation sessions and their points. Each handler
 * takes the session or point from the sender's Tag or DataContext. Session and point removal, and
 * adding a point, go through the view model: the target is stored first, then the matching command
 * runs. Other handlers edit the point directly, such as its file paths, source type, known or
 * unknown kind and analysis range. Raw file picks also pull point name and antenna details from
 * sidecar metadata. Loading into the network editor is only announced as an event for a subscriber
 * to handle.
 */
using BaselineSolver.ViewModels;
using BaselineSolver.Models;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BaselineSolver.Views
{
    public partial class DualUbxView : UserControl
    {
        public DualUbxView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null when the DataContext is not a DualUbxViewModel; every `VM?.` call below then does
        /// nothing, with no message.
        /// </summary>
        private DualUbxViewModel? VM => DataContext as DualUbxViewModel;

        public event EventHandler? LoadToNetworkEditorRequested;

        // 読み込み処理は購読側で行うため、イベントだけ飛ばす
        private void BtnLoadStaticToNetworkEditor_Click(object sender, RoutedEventArgs e)
        {
            LoadToNetworkEditorRequested?.Invoke(this, EventArgs.Empty);
        }

        private void OpenRnx2RtkpConfig_Click(object sender, RoutedEventArgs e)
        {
            var win = new StaticRnx2RtkpConfigView();
            // Setting Owner ties the dialog to the main window, and ShowDialog blocks this handler
            // until the dialog closes.
            win.Owner = Application.Current.MainWindow;
            win.ShowDialog();
        }

        private void RemoveSession_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is ObservationSession session)
            {
                // The command is run with a null parameter, so the session must be stored as the
                // target first or the command would act on a stale target.
                VM?.SetTargetSession(session);
                VM?.RemoveSessionCommand.Execute(null);
            }
        }

        private void AddPoint_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is ObservationSession session)
            {
                VM?.SetTargetSession(session);
                VM?.AddPointCommand.Execute(null);
            }
        }

        // 解析時刻・範囲を同一セッション内の全点に統一する
        private void SyncAnalysisRange_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            if (btn.Tag is not ObservationSession session) return;
            // With fewer than two points there is nothing to copy to, so the user is told and
            // nothing changes.
            if (session.Points.Count < 2)
            {
                MessageBox.Show("このセッションには点が2つ以上必要です。",
                    "解析範囲を統一", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The first point is the source; with three points, points two and three get point
            // one's six start and end fields, while their names and other settings stay as they
            // were.
            var src = session.Points[0];
            foreach (var p in session.Points.Skip(1))
            {
                p.AnalysisStartDate = src.AnalysisStartDate;
                p.AnalysisStartHour = src.AnalysisStartHour;
                p.AnalysisStartMinute = src.AnalysisStartMinute;
                p.AnalysisEndDate = src.AnalysisEndDate;
                p.AnalysisEndHour = src.AnalysisEndHour;
                p.AnalysisEndMinute = src.AnalysisEndMinute;
            }
            MessageBox.Show(
                $"「{src.PointName}」の解析範囲を、{session.SessionName} 内の全ての点に適用しました。",
                "解析範囲を統一", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void RemovePoint_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is SessionPoint point)
            {
                // The point's session is found by walking up the visual tree and may be null if no
                // ancestor carries a session; that null is passed on to SetTargetPoint as is.
                var session = FindParentSession(btn);
                VM?.SetTargetPoint(session, point);
                VM?.RemovePointCommand.Execute(null);
            }
        }

        private void BrowseUbx_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe) return;
            if (fe.Tag is not SessionPoint point) return;

            var openFileDialog = new OpenFileDialog
            {
                Title = point.RawFileLabel + " を選択",
                Filter = point.RawFileFilter
            };

            if (openFileDialog.ShowDialog() == true)
            {
                // The path is stored before the sidecar lookup, so it is kept even when no
                // metadata is found.
                point.UbxFilePath = openFileDialog.FileName;
                TryApplySidecarMetadata(point, openFileDialog.FileName);
            }
        }

        /// <summary>
        /// 生データファイルに付随するメタデータが存在すれば、その情報で点情報項目を置き換える。
        /// 点名は空欄の場合のみ MarkerName で補完する（手入力済みの点名は保護）。
        /// </summary>
        private static void TryApplySidecarMetadata(SessionPoint point, string rawFilePath)
        {
            var meta = ObservationMetadata.TryLoadSidecar(rawFilePath);
            // No sidecar only clears the flag; name and antenna values already on the point are
            // left as they are.
            if (meta == null)
            {
                point.IsFromSidecar = false;
                return;
            }
            if (string.IsNullOrWhiteSpace(point.PointName) && !string.IsNullOrWhiteSpace(meta.MarkerName))
                point.PointName = meta.MarkerName;
            // Blank metadata fields leave the user's values untouched.
            // AntennaName is the RINEX antenna type: the type in columns 1-16 and, when present,
            // the radome in columns 17-20; without a radome the user's dome stays.
            if (!string.IsNullOrWhiteSpace(meta.AntennaName)) point.AntennaType = meta.AntennaName.Length > 16 ? meta.AntennaName[..16].Trim() : meta.AntennaName;
            // Only a name longer than 16 characters can carry a radome; for a 20-character name
            // the first 16 trimmed become the type and the last four trimmed become the dome, and
            // a blank tail keeps the existing dome.
            if (meta.AntennaName is { Length: > 16 } antennaName && !string.IsNullOrWhiteSpace(antennaName[16..])) point.AntennaDome = antennaName[16..].Trim();
            // A height of zero or less is treated as absent and does not overwrite the user's
            // height.
            if (meta.AntennaHeight > 0) point.AntennaHeight = meta.AntennaHeight;
            // Set whenever a sidecar loaded, even if none of its fields were applied.
            point.IsFromSidecar = true;
        }

        // The list shows the point's current source type when it appears (items follow the enum order).
        private void DataSource_Loaded(object sender, RoutedEventArgs e)
        {
            // This cast only matches the right item while the list items stay in the same order as
            // the PointDataSourceType values.
            if (sender is ComboBox { DataContext: SessionPoint point } cb)
                cb.SelectedIndex = (int)point.DataSourceType;
        }

        private void DataSource_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is not ComboBox cb) return;
            if (cb.DataContext is not SessionPoint point) return;
            // An index of -1 means the selection was cleared, so the point keeps its current
            // source type.
            if (cb.SelectedIndex < 0) return;
            // Index 2 maps to NovAtel, for example; any index past 5 falls back to Ubx.
            point.DataSourceType = cb.SelectedIndex switch
            {
                0 => PointDataSourceType.Ubx,
                1 => PointDataSourceType.Rinex,
                2 => PointDataSourceType.NovAtel,
                3 => PointDataSourceType.Trimble,
                4 => PointDataSourceType.Septentrio,
                5 => PointDataSourceType.Javad,
                _ => PointDataSourceType.Ubx
            };
        }

        private void BrowseRinexObs_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            if (btn.Tag is not SessionPoint point) return;
            var dlg = new OpenFileDialog
            {
                Filter = "RINEX観測ファイル (*.obs;*.*o)|*.obs;*.*o|すべてのファイル (*.*)|*.*",
                Title = point.PointName + " のRINEX観測ファイル（.obs）を選択"
            };
            // Cancelling the dialog leaves the stored path unchanged.
            if (dlg.ShowDialog() == true)
                point.RinexObsPath = dlg.FileName;
        }

        private void BrowseRinexNav_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            if (btn.Tag is not SessionPoint point) return;
            var dlg = new OpenFileDialog
            {
                Filter = "RINEX航法ファイル (*.nav;*.*n;*.*p)|*.nav;*.*n;*.*p|すべてのファイル (*.*)|*.*",
                Title = point.PointName + " のRINEX航法ファイル（.nav）を選択"
            };
            // Cancelling the dialog leaves the stored path unchanged.
            if (dlg.ShowDialog() == true)
                point.RinexNavPath = dlg.FileName;
        }

        private void PointKind_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is not ComboBox cb) return;
            if (cb.DataContext is not SessionPoint point) return;
            // インデックス0 = 未知点, 1 = 既知点
            point.IsKnown = cb.SelectedIndex == 1;
        }

        private static ObservationSession? FindParentSession(DependencyObject obj)
        {
            // The walk starts at the parent, so the sender's own context is skipped; the nearest
            // ancestor whose DataContext is a session wins, and reaching the root returns null.
            DependencyObject? current = System.Windows.Media.VisualTreeHelper.GetParent(obj);
            while (current != null)
            {
                if (current is FrameworkElement fe && fe.DataContext is ObservationSession session)
                {
                    return session;
                }
                current = System.Windows.Media.VisualTreeHelper.GetParent(current);
            }
            return null;
        }
    }
}
