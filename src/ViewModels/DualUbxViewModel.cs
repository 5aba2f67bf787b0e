/*
 * Lets the user build observation sessions of points, each tied to a UBX file, turn them into
 * baselines, process them with the external rnx2rtkp tool and then run a least-squares network
 * adjustment whose result opens in its own window. Commands carry no parameter, so the view first
 * records which session or point it acts on through the SetTarget methods, and the commands read
 * and clear those fields. A PCV database is exported to one ATX file at startup and again after
 * its manager dialog closes. Setting that path reloads the antenna type list.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using BaselineSolver.Commands;
using BaselineSolver.Models;
using BaselineSolver.Services;
using BaselineSolver.Services.Pcv;

namespace BaselineSolver.ViewModels
{
    public class DualUbxViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Shared by validation, baseline generation, analysis and graph building, so all of them
        /// see the same sessions and baselines.
        /// </summary>
        private readonly DualUbxSessionService _service = new DualUbxSessionService();
        /// <summary>
        /// The database file sits next to the executable, so it is tied to the install folder, not
        /// the working directory.
        /// </summary>
        private readonly PcvDatabaseService _pcvDb = new PcvDatabaseService(
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pcv.sqlite"));

        private ObservationSession? _targetSession;
        private SessionPoint? _targetPoint;
        private System.Threading.CancellationTokenSource? _cts;

        /// <summary>
        /// Rebuilt from the application base directory on each access and handed to the analysis
        /// service as the solver executable.
        /// </summary>
        private static string Rnx2RtkpExePath => Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "ExternalTools", "RTKLIB", "rnx2rtkp.exe");

        public ObservableCollection<ObservationSession> Sessions { get; } = new();
        public ObservableCollection<BaselineEntry> Baselines { get; } = new();

        // 品質検査ViewModel
        public QualityCheckViewModel QualityCheck { get; } = new();

        // スカイプロットViewModel
        public SkyPlotViewModel SkyPlotVm { get; } = new();

        // 選択された基線（解析結果リストで選択中）
        private BaselineEntry? _selectedBaselineEntry;
        /// <summary>
        /// Only a new value goes further: it raises the change and pushes the same entry to the
        /// quality check and sky plot view models, so all three always show one baseline.
        /// </summary>
        public BaselineEntry? SelectedBaselineEntry
        {
            get => _selectedBaselineEntry;
            set
            {
                if (_selectedBaselineEntry == value) return;
                _selectedBaselineEntry = value;
                OnPropertyChanged(nameof(SelectedBaselineEntry));
                QualityCheck.SelectedBaseline = value;
                SkyPlotVm.SelectedBaseline = value; // スカイプロットも連動
            }
        }

        // PCVファイルパス
        private string _pcvFilePath = string.Empty;
        /// <summary>
        /// The setter has no equality check, so assigning even the same path raises both
        /// notifications and reloads the antenna catalog.
        /// </summary>
        public string PcvFilePath
        {
            get => _pcvFilePath;
            set
            {
                _pcvFilePath = value;
                OnPropertyChanged(nameof(PcvFilePath));
                OnPropertyChanged(nameof(PcvFileName));
                LoadAntennaCatalog();
            }
        }

        /// <summary>
        /// Shows only the file name. An empty path shows the placeholder text instead.
        /// </summary>
        public string PcvFileName => !string.IsNullOrEmpty(_pcvFilePath)
            ? Path.GetFileName(_pcvFilePath) : "（未選択）";

        public ICommand BrowsePcvFileCommand { get; }
        public ICommand OpenPcvDatabaseManagerCommand { get; }

        private void BrowsePcvFile()
        {
            var dlg = new OpenFileDialog
            {
                Filter = "PCVファイル (*.atx;*.001;*.txt)|*.atx;*.001;*.txt|すべてのファイル (*.*)|*.*",
                Title  = "PCVファイル（JSIM/ATX）を選択"
            };
            if (dlg.ShowDialog() == true)
                PcvFilePath = dlg.FileName;
        }

        /// <summary>
        /// ShowDialog blocks until the manager window closes, so the export afterwards sees any
        /// edits made in it. A count of zero leaves the old path in place and reports an error.
        /// </summary>
        private async System.Threading.Tasks.Task OpenPcvDatabaseManagerAsync()
        {
            await _pcvDb.InitializeAsync();
            var win = new BaselineSolver.Views.PcvDatabaseManagerView { Owner = Application.Current.MainWindow };
            win.ShowDialog();

            // DB内容を統合ATXとして自動エクスポートし PcvFilePath に自動設定
            string exportPath = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory, "ExternalTools", "PCV", "pcv_from_db.atx");
            int count = await _pcvDb.ExportFullAtxAsync("igs20", exportPath);
            if (count > 0)
            {
                PcvFilePath = exportPath;
                ProgressMessage = $"PCVデータベースから{count}件のアンテナを統合ATXへ書き出しました。";
            }
            else
            {
                ErrorMessage = "PCVデータベースにアンテナが登録されていません。先にANTEX/JSIMAファイルを登録してください。";
            }
        }

        /// <summary>
        /// Same export as after the manager dialog, but silent. Any exception and a zero count both
        /// leave the PCV path and messages untouched.
        /// </summary>
        private async System.Threading.Tasks.Task TryAutoLoadPcvDatabaseAsync()
        {
            try
            {
                await _pcvDb.InitializeAsync();
                string exportPath = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory, "ExternalTools", "PCV", "pcv_from_db.atx");
                int count = await _pcvDb.ExportFullAtxAsync("igs20", exportPath);
                if (count > 0)
                {
                    PcvFilePath     = exportPath;
                    ProgressMessage = $"PCVデータベースから{count}件のアンテナを自動読込しました。";
                }
            }
            catch { /* 起動時の自動読込失敗は無視 */ }
        }

        // アンテナ一覧（PCVファイル読み込み後に更新）
        public ObservableCollection<string> AntTypeList { get; } = new();

        /// <summary>
        /// The list is cleared first, so a blank or missing path, or a catalog read that throws,
        /// leaves it empty. Keys are added in sorted order.
        /// </summary>
        private void LoadAntennaCatalog()
        {
            AntTypeList.Clear();
            if (string.IsNullOrWhiteSpace(_pcvFilePath) || !File.Exists(_pcvFilePath)) return;
            try
            {
                var catalog = Services.JsimToAtxConverter.GetAntennaCatalog(_pcvFilePath);
                foreach (var key in catalog.Keys.OrderBy(k => k))
                    AntTypeList.Add(key);
            }
            catch { }
        }

        private bool _isBusy;
        /// <summary>
        /// Requery is forced because CanGenerate, CanRun and the cancel command's check all read
        /// _isBusy.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                _isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private string _errorMessage = string.Empty;
        public string ErrorMessage
        {
            get => _errorMessage;
            set { _errorMessage = value; OnPropertyChanged(nameof(ErrorMessage)); }
        }

        private string _progressMessage = string.Empty;
        public string ProgressMessage
        {
            get => _progressMessage;
            set { _progressMessage = value; OnPropertyChanged(nameof(ProgressMessage)); }
        }

        private int _progressValue;
        public int ProgressValue
        {
            get => _progressValue;
            set { _progressValue = value; OnPropertyChanged(nameof(ProgressValue)); }
        }

        private int _progressMax = 1;
        /// <summary>
        /// Starts at 1 and is set to the baseline count only when an analysis begins.
        /// </summary>
        public int ProgressMax
        {
            get => _progressMax;
            set { _progressMax = value; OnPropertyChanged(nameof(ProgressMax)); }
        }

        /// <summary>
        /// Computed on every read, so AddSession, RemoveSession and the point collection handlers
        /// raise its change by hand.
        /// </summary>
        public int TotalBaselineCount => Sessions.Sum(s => s.BaselineCount);

        // Commands
        public ICommand AddSessionCommand { get; }
        public ICommand RemoveSessionCommand { get; }
        public ICommand AddPointCommand { get; }
        public ICommand RemovePointCommand { get; }
        public ICommand BrowseUbxCommand { get; }
        public ICommand GenerateBaselinesCommand { get; }
        public ICommand RunAnalysisCommand { get; }
        public ICommand CancelCommand { get; }

        /// <summary>
        /// Only ever grows, so names are never reused: after removing SessionB the next session is
        /// still SessionC or later.
        /// </summary>
        private int _sessionCounter = 1;

        public void SetTargetSession(ObservationSession session) => _targetSession = session;

        /// <summary>
        /// Used before RemovePoint, which needs both the owning session and the point.
        /// </summary>
        public void SetTargetPoint(ObservationSession session, SessionPoint point)
        {
            _targetSession = session;
            _targetPoint = point;
        }

        // ファイルブラウズ用（Point行のUbxFilePath指定）
        public void SetTargetPointForBrowse(SessionPoint point) => _targetPoint = point;

        /// <summary>
        /// One session exists from the start. The PCV auto-load is started without awaiting, so it
        /// can finish after construction and then set PcvFilePath.
        /// </summary>
        public DualUbxViewModel()
        {
            AddSessionCommand      = new RelayCommand(AddSession);
            RemoveSessionCommand   = new RelayCommand(RemoveSession);
            AddPointCommand        = new RelayCommand(AddPoint);
            RemovePointCommand     = new RelayCommand(RemovePoint);
            BrowseUbxCommand       = new RelayCommand(BrowseUbx);
            BrowsePcvFileCommand   = new RelayCommand(BrowsePcvFile);
            OpenPcvDatabaseManagerCommand = new RelayCommand(async () =>
            {
                try { await OpenPcvDatabaseManagerAsync(); }
                catch (Exception ex) { ErrorMessage = $"PCVデータベースの処理に失敗しました: {ex.Message}"; }
            });
            GenerateBaselinesCommand = new RelayCommand(GenerateBaselines, CanGenerate);
            RunAnalysisCommand       = new RelayCommand(() => _ = RunAnalysisAsync(), CanRun);
            CancelCommand            = new RelayCommand(Cancel, () => _isBusy);

            // デフォルト: セッション1つ追加
            AddSession();

            // 起動時にPCVデータベースから自動読込
            _ = TryAutoLoadPcvDatabaseAsync();
        }

        /// <summary>
        /// The handler keeps the baseline total and the command states in step whenever points are
        /// added to or removed from this session.
        /// </summary>
        private void AddSession()
        {
            var s = new ObservationSession($"Session{ToAlpha(_sessionCounter++)}");
            s.Points.CollectionChanged += (_, __) =>
            {
                OnPropertyChanged(nameof(TotalBaselineCount));
                CommandManager.InvalidateRequerySuggested();
            };
            Sessions.Add(s);
            OnPropertyChanged(nameof(TotalBaselineCount));
        }

        /// <summary>
        /// Does nothing unless SetTargetSession or SetTargetPoint ran first. The target is cleared
        /// so a second call has no effect.
        /// </summary>
        private void RemoveSession()
        {
            if (_targetSession is null) return;
            Sessions.Remove(_targetSession);
            _targetSession = null;
            OnPropertyChanged(nameof(TotalBaselineCount));
        }

        private void AddPoint()
        {
            _targetSession?.Points.Add(new SessionPoint());
        }

        /// <summary>
        /// Clears both targets afterwards, so each removal needs a fresh SetTargetPoint.
        /// </summary>
        private void RemovePoint()
        {
            if (_targetSession is null || _targetPoint is null) return;
            _targetSession.Points.Remove(_targetPoint);
            _targetPoint = null;
            _targetSession = null;
        }

        /// <summary>
        /// Sets the path on the point itself. A cancelled dialog keeps the old path.
        /// </summary>
        private void BrowseUbx()
        {
            if (_targetPoint is null) return;
            var dlg = new OpenFileDialog
            {
                Filter = "UBXファイル (*.ubx)|*.ubx|すべてのファイル (*.*)|*.*",
                Title  = _targetPoint.PointName + " の UBXファイルを選択"
            };
            if (dlg.ShowDialog() == true)
                _targetPoint.UbxFilePath = dlg.FileName;
        }

        /// <summary>
        /// At least one session needs two or more points, the fewest that can form a baseline.
        /// </summary>
        private bool CanGenerate() =>
            !_isBusy && Sessions.Any(s => s.Points.Count >= 2);

        /// <summary>
        /// Validation errors stop the run before the baseline list is touched, so earlier baselines
        /// stay. Otherwise the list is replaced whole and the selection reset so no view keeps
        /// showing a baseline that is gone.
        /// </summary>
        private void GenerateBaselines()
        {
            ErrorMessage = string.Empty;
            var errors = _service.Validate(Sessions);
            if (errors.Any()) { ErrorMessage = string.Join("\n", errors); return; }

            var generated = _service.GenerateBaselines(Sessions);
            Baselines.Clear();
            foreach (var b in generated)
                Baselines.Add(b);
            SelectedBaselineEntry = null;  // リセット
            ProgressMessage = $"{Baselines.Count} 本の基線を生成しました。";
            CommandManager.InvalidateRequerySuggested();
            // Requery is asked for directly and again through the dispatcher so that Run becomes
            // enabled once the new baselines exist.
            Application.Current.Dispatcher.Invoke(() => CommandManager.InvalidateRequerySuggested());
        }

        private bool CanRun() => !_isBusy && Baselines.Any();

        /// <summary>
        /// Every exit passes through finally, including the early returns after a failed
        /// preparation or adjustment, so IsBusy is reset and the token source disposed each time.
        /// </summary>
        private async System.Threading.Tasks.Task RunAnalysisAsync()
        {
            ErrorMessage = string.Empty;
            IsBusy = true;
            ProgressValue = 0;
            ProgressMax = Baselines.Count;
            _cts = new System.Threading.CancellationTokenSource();

            // Saved settings are used when present, else defaults. A chosen PCV path overrides
            // whatever the settings hold.
            var settings = Services.Rnx2RtkpSettingsService.Load() ?? new Models.Rnx2RtkpSettings();
            // PCVファイルパスが指定されていればオーバーライド
            if (!string.IsNullOrWhiteSpace(_pcvFilePath))
                settings.PcvFilePath = _pcvFilePath;

            // Progress created here captures the UI synchronization context, so the callbacks
            // update bound properties on the UI thread.
            var progress = new Progress<(int current, int total)>(p =>
            {
                ProgressValue = p.current;
                ProgressMessage = $"解析中... {p.current} / {p.total}";
            });

            try
            {
                await _service.RunAnalysisAsync(Baselines, settings, Rnx2RtkpExePath, progress, _cts.Token);

                // === 網平均（Least Squares）自動実行 ===
                var graphToAdjust = _service.BuildNetworkGraph(Baselines);
                // Points already flagged as fixed in the built graph become the datum constraints
                // passed to preparation.
                var fixedIds = graphToAdjust.Points.Where(p => p.IsFixed).Select(p => p.Id).ToList();

                var report = AdjustmentPreparationService.PrepareForAdjustment(
                    graphToAdjust,
                    fixedIds,
                    SelectionStrategy.Hybrid);

                // Baseline processing has already finished at this point, so a failed check only
                // sets the progress message and leaves ErrorMessage empty.
                if (!report.IsReadyForAdjustment)
                {
                    ProgressMessage = "網平均準備失敗: " + string.Join(", ", report.Warnings);
                    return;
                }

                var adjResult = NetworkAdjustmentService.Execute(report);

                // Adjustment failure is also reported through the progress message, not
                // ErrorMessage.
                if (!adjResult.IsSuccess)
                {
                    ProgressMessage = "網平均失敗: " + adjResult.ErrorMessage;
                    return;
                }

                // メインUI（STA）でウィンドウ生成
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // The window gets the adjusted graph from the preparation report and is shown
                    // before the result is pushed into it.
                    var wnd = new BaselineSolver.Views.NetworkAnalysisWindow(report.AdjustedGraph);
                    wnd.Show();
                    wnd.ShowAdjustmentResult(adjResult);
                });

                // UnitWeightSigma has no unit (the weights are inverse baseline covariances).
                ProgressMessage = $"解析完了・網平均完了: σ₀={adjResult.UnitWeightSigma:F3}  自由度={adjResult.DegreesOfFreedom}";
            }
            catch (OperationCanceledException) { ProgressMessage = "キャンセルされました"; }
            catch (Exception ex) { ErrorMessage = ex.Message; }
            finally
            {
                // Clearing _cts makes a Cancel after the run a no-op.
                IsBusy = false;
                _cts?.Dispose();
                _cts = null;
            }
        }

        /// <summary>
        /// The token reaches the analysis service only. Preparation and adjustment that run
        /// afterwards do not get it.
        /// </summary>
        private void Cancel() => _cts?.Cancel();

        /// <summary>
        /// Turns a 1-based counter into spreadsheet-style letters. For 27: n becomes 26, giving
        /// 'A', and 26 / 26 = 1. Then n becomes 0, giving another 'A', so the result is "AA". 26
        /// gives "Z" and 0 gives an empty string.
        /// </summary>
        private static string ToAlpha(int n)
        {
            string result = string.Empty;
            // Decrementing before the modulo makes this bijective base 26 with no zero digit.
            for (; n > 0; n /= 26)
            {
                n--;
                char c = (char)('A' + n % 26);
                result = c + result;
            }
            return result;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
