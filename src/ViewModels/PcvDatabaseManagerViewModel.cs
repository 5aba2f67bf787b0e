/*
 * Manages a local antenna calibration (PCV) database stored next to the executable and shows how
 * many entries it holds. Construction starts opening the database without waiting for it. Each
 * import command asks the user for a file through a dialog, passes it to the database service
 * under a fixed calibration model name, and then rebuilds the summary from the service's
 * per-source counts. Failures at each step are turned into status or summary text instead of being
 * thrown.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using BaselineSolver.Commands;
using BaselineSolver.Services.Pcv;
using Microsoft.Win32;

namespace BaselineSolver.ViewModels
{
    /// <summary>
    /// PCV（アンテナ初期位相補正値）データベース管理画面のViewModel。
    /// 保存済み件数の表示、およびANTEX/JSIMAファイルの取込を担う。
    /// </summary>
    public class PcvDatabaseManagerViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The same calibration model name is passed to both the ANTEX and the JSIMA import.
        /// </summary>
        private const string CalibModel = "igs20";

        private readonly PcvDatabaseService _pcvDb;

        private string _summaryText = "読込中...";
        private string _statusMessage = "";

        public string SummaryText
        {
            get => _summaryText;
            set { _summaryText = value; OnPropertyChanged(); }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set { _statusMessage = value; OnPropertyChanged(); }
        }

        public ICommand ImportAntexCommand { get; }
        public ICommand ImportJsimaCommand { get; }

        public PcvDatabaseManagerViewModel()
        {
            // 実行ファイル隣へ保存する。
            string dbPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pcv.sqlite");
            _pcvDb = new PcvDatabaseService(dbPath);

            // The async lambdas await methods that catch their own errors, so exceptions from the
            // service end up as status text.
            ImportAntexCommand = new RelayCommand(async () => await ImportAntexAsync());
            ImportJsimaCommand = new RelayCommand(async () => await ImportJsimaAsync());

            // The task is not awaited in the constructor, so the summary shows "読込中..." until it
            // finishes; a failure is shown in the summary.
            _ = InitializeAsync();
        }

        private async Task InitializeAsync()
        {
            try
            {
                // The summary is queried only after the database has finished initializing.
                await _pcvDb.InitializeAsync();
                await RefreshSummaryAsync();
            }
            catch (Exception ex)
            {
                SummaryText = "✗ データベースを開けませんでした: " + ex.Message;
            }
        }

        private async Task ImportAntexAsync()
        {
            var dlg = new OpenFileDialog
            {
                Title = "ANTEXファイルを選択",
                Filter = "ANTEXファイル (*.atx)|*.atx|すべてのファイル (*.*)|*.*"
            };
            // A cancelled dialog returns here and leaves the status text unchanged.
            if (dlg.ShowDialog() != true) return;

            try
            {
                StatusMessage = "登録中...";
                // The third argument labels the source; the JSIMA import below is called without
                // one.
                int count = await _pcvDb.ImportAntexFileAsync(dlg.FileName, CalibModel, "ANTEX");
                await RefreshSummaryAsync();
                // The summary is refreshed before the success message, so both show the state
                // after the import.
                StatusMessage = $"✓ {System.IO.Path.GetFileName(dlg.FileName)} から {count}件のアンテナを登録しました。";
            }
            catch (Exception ex)
            {
                StatusMessage = "✗ 登録に失敗しました: " + ex.Message;
            }
        }

        private async Task ImportJsimaAsync()
        {
            var dlg = new OpenFileDialog
            {
                Title = "JSIMAファイルを選択",
                Filter = "JSIMAファイル (*.001;*.002;*.003;*.txt)|*.001;*.002;*.003;*.txt|すべてのファイル (*.*)|*.*"
            };
            if (dlg.ShowDialog() != true) return;

            try
            {
                StatusMessage = "登録中...";
                int count = await _pcvDb.ImportJsimaFileAsync(dlg.FileName, CalibModel);
                await RefreshSummaryAsync();
                StatusMessage = $"✓ {System.IO.Path.GetFileName(dlg.FileName)} から {count}件のアンテナを登録しました。";
            }
            catch (Exception ex)
            {
                StatusMessage = "✗ 登録に失敗しました: " + ex.Message;
            }
        }

        private async Task RefreshSummaryAsync()
        {
            var summary = await _pcvDb.GetImportSummaryAsync();
            // An empty result gives a fixed message; otherwise there is one line per key with its
            // count, such as "ANTEX: 120件".
            SummaryText = summary.Count == 0
                ? "まだ何も登録されていません。"
                : string.Join(Environment.NewLine,
                    summary.Select(kv => $"{kv.Key}: {kv.Value}件"));
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the property name, so the setters call this without arguments.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
