/*
 * Edits the known coordinates and standard deviations of one fixed point. The constructor copies
 * the setting into the text boxes in invariant format. OK parses all five numbers before touching
 * the setting, so a bad entry leaves the setting unchanged and keeps the dialog open.
 */
using System.Globalization;
using System.Windows;
using BaselineSolver.Models;

namespace BaselineSolver.Views
{
    /// <summary>固定点の既知座標（測量成果）と精度を入力し、OK で渡された設定に書き込む。</summary>
    public partial class KnownPointInputDialog : Window
    {
        private readonly FixedPointSetting _setting;

        public KnownPointInputDialog(FixedPointSetting setting)
        {
            InitializeComponent();
            _setting = setting;
            // The point name is displayed only; OK does not read it back.
            TxtPointName.Text = setting.PointName;
            TxtLat.Text = setting.KnownLat.ToString(CultureInfo.InvariantCulture);
            TxtLon.Text = setting.KnownLon.ToString(CultureInfo.InvariantCulture);
            TxtHeight.Text = setting.KnownHeight.ToString(CultureInfo.InvariantCulture);
            TxtSdH.Text = setting.KnownSdH.ToString(CultureInfo.InvariantCulture);
            TxtSdV.Text = setting.KnownSdV.ToString(CultureInfo.InvariantCulture);
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            static bool Read(string text, out double v) =>
                double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
            if (!Read(TxtLat.Text, out var lat) || !Read(TxtLon.Text, out var lon) || !Read(TxtHeight.Text, out var h) ||
                !Read(TxtSdH.Text, out var sdH) || !Read(TxtSdV.Text, out var sdV))
            {
                MessageBox.Show("数値の入力が正しくありません。", "入力エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Marks the point as using the entered known coordinates; setting DialogResult to true
            // then closes the dialog and reports OK to ShowDialog.
            _setting.Source = CoordinateSource.KnownPoint;
            _setting.KnownLat = lat;
            _setting.KnownLon = lon;
            _setting.KnownHeight = h;
            _setting.KnownSdH = sdH;
            _setting.KnownSdV = sdV;
            DialogResult = true;
        }
    }
}
