/*
 * Dialog for rnx2rtkp options whose inputs bind to its own view model. OK converts the inputs,
 * passes the result to the virtual Accept hook and closes with DialogResult true. A
 * FormatException from either step shows a warning and leaves the dialog open.
 */
using System.Windows;
using BaselineSolver.ViewModels;

namespace BaselineSolver.Views
{
    /// <summary>rnx2rtkp の解析設定ダイアログ。OK で DialogResult = true。</summary>
    public partial class Rnx2RtkpConfigView : Window
    {
        public Rnx2RtkpConfigViewModel ViewModel { get; } = new Rnx2RtkpConfigViewModel();

        public Rnx2RtkpConfigView() : this(null)
        {
        }

        /// <summary>initial があればその値を入力欄に表示する。</summary>
        protected Rnx2RtkpConfigView(Models.Rnx2RtkpSettings? initial)
        {
            InitializeComponent();
            // Loading happens before DataContext is set, because the view model raises no change
            // notifications, and the bindings read its values only when they are attached.
            if (initial != null)
                ViewModel.Load(initial);
            DataContext = ViewModel;
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Accept(ViewModel.Settings);
            }
            catch (FormatException)
            {
                MessageBox.Show("数値の入力が正しくありません。", "入力エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            DialogResult = true;
        }

        /// <summary>OK で確定した設定を受け取る（既定では何もしない）。</summary>
        protected virtual void Accept(Models.Rnx2RtkpSettings settings)
        {
        }
    }
}
