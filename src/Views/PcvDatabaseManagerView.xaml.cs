/*
 * Window that creates a fresh PcvDatabaseManagerViewModel as its DataContext each time it is
 * constructed.
 */
using System.Windows;
using BaselineSolver.ViewModels;

namespace BaselineSolver.Views
{
    /// <summary>PCV データベース（ANTEX / JSIMA の登録と登録状況）の管理画面。</summary>
    public partial class PcvDatabaseManagerView : Window
    {
        public PcvDatabaseManagerView()
        {
            InitializeComponent();
            DataContext = new PcvDatabaseManagerViewModel();
        }
    }
}
