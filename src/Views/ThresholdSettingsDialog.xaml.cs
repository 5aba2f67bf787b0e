/*
 * Collects quality thresholds in a window whose fields bind to one QualityThresholds instance;
 * once OK sets DialogResult to true, the caller reads the edited values back from Thresholds.
 */
using System.Windows;
using BaselineSolver.Services;

namespace BaselineSolver.Views
{
    /// <summary>基線選択戦略の比較に使う品質閾値の入力。入力欄は Thresholds に直接結び付く。</summary>
    public partial class ThresholdSettingsDialog : Window
    {
        public QualityThresholds Thresholds { get; } = new QualityThresholds();

        public ThresholdSettingsDialog()
        {
            InitializeComponent();
            DataContext = Thresholds;
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    }
}
