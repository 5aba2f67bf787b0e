/*
 * Runs the GNSS baseline workflow behind the main window and keeps the window's state in step with
 * it. AnalyzeSession handles one session: it prepares a base observation file and nav list from
 * the chosen base station mode, converts each rover UBX file with convbin, solves it with rnx2rtkp
 * against the generated conf, and turns the resulting .pos file into filtered analysis results.
 * Solver settings are kept as a JSON file plus a conf file under ToolDir; saving them from the
 * config dialog, or finding both files at startup, moves the window to Ready through SetState,
 * which is the single path that updates the Run button and status text. Later buttons need a
 * network graph or averaged result and otherwise only explain the steps required. The exports
 * write either a GSI map HTML with a sibling GeoJSON file, or a KML/KMZ file, from the averaged
 * result.
 */
using BaselineSolver.Models;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace BaselineSolver
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Always returns a SessionResult: any exception from folder checks, the external tools or
        /// parsing is caught at the end and recorded as IsValid = false with its message, so
        /// callers must check IsValid rather than catch. Results added for rovers processed before
        /// a failure remain in the returned object.
        /// </summary>
        private async Task<SessionResult> AnalyzeSession(
    string rawDir,
    string baseDir,
    int sessionNo)
{
    var sessionResult = new SessionResult
    {
        SessionNo = sessionNo,
        RawDir = rawDir
    };

    try
    {
        // Set once per session and shared by every rover in the loop below: the base observation
        // path, and in fixed-base mode the quoted, space-joined list of nav files.
        string? globalBaseObs = null;
        string? globalNavArgs = null;
        // True only in the RTCM base mode, where each rover is solved with its own rover.nav
        // instead of the base folder's nav files.
        bool useContinuousRtcm = false;

        // ---------------------------
        // 基準点処理
        // ---------------------------
        if (_currentRnx2RtkpSettings.BaseStationType ==
    BaselineSolver.Enums.BaseStationType.Base)
        {
            // Fixed-base mode reads both observations and navigation data from the base folder, so
            // a missing folder ends the session here.
            if (!Directory.Exists(baseDir))
                throw new Exception("固定基準点方式ではBASEフォルダが必要です");

            var baseObsFiles = Directory.GetFiles(baseDir, "*.obs");
            if (baseObsFiles.Length == 0)
                throw new Exception("BASEフォルダに .obs がありません");

            // When the folder holds several .obs files, only the first one GetFiles returns is
            // used; the array is not sorted first.
            globalBaseObs = baseObsFiles[0];

            // Nav files are *.nav and RINEX 2 nav files of any year (.YYn/.YYg/.YYl/.YYq/.YYc/
            // .YYh/.YYp), passed to the solver together; observation files (.YYo) are not nav.
            var navFiles = Directory.GetFiles(baseDir, "*.nav")
                .Concat(Directory.GetFiles(baseDir, "*.*").Where(f => System.Text.RegularExpressions.Regex.IsMatch(
                    Path.GetExtension(f), @"^\.\d\d[nglqchp]$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)))
                .ToArray();

            // The two sources cannot overlap, because the pattern needs digits in the extension
            // and .nav has none, so no file is passed twice.
            if (navFiles.Length == 0)
                throw new Exception("BASEフォルダに NAV がありません");

            // Each path is quoted so folders with spaces stay one argument; for example, files
            // A.nav and B.21g become "A.nav" "B.21g" on the command line.
            globalNavArgs = string.Join(" ",
                navFiles.Select(f => $"\"{f}\""));
        }
        else if (_currentRnx2RtkpSettings.BaseStationType ==
         BaselineSolver.Enums.BaseStationType.BaseRtcm)
        {
            // RTCM mode converts one RTCM stream into a base observation file that every rover in
            // this session shares.
            useContinuousRtcm = true;

            // The RTCM file is searched in the RAW folder, not in baseDir; a null result aborts
            // the session through the catch below.
            var rtcmFile = FindCommonRtcmFile(rawDir);
            if (rtcmFile == null)
                throw new Exception("RTCMファイルが見つかりません");

            var projectDir = Path.Combine(rawDir, "project");
            Directory.CreateDirectory(projectDir);

            // Written into the same project folder the rover outputs use, so every rover solved
            // below reads this one base_common.obs.
            globalBaseObs = Path.Combine(projectDir, "base_common.obs");

            // The conversion is awaited before the rover loop because every rnx2rtkp call below
            // names globalBaseObs as its base input.
            await RunProcess(ConvbinExe,
                $"-r rtcm3 -o \"{globalBaseObs}\" \"{rtcmFile}\"");
        }

        // ---------------------------
        // ROVER UBX処理
        // ---------------------------
        var ubxFiles = Directory.GetFiles(rawDir, "*.ubx");

        // Only the top level of the RAW folder is searched, so UBX files in subfolders are
        // ignored.
        if (ubxFiles.Length == 0)
            throw new Exception("RAWフォルダに .ubx がありません");

        // Created again here because the fixed-base branch does not create it; CreateDirectory
        // does nothing when the folder already exists.
        var projectDirFinal = Path.Combine(rawDir, "project");
        Directory.CreateDirectory(projectDirFinal);

        for (int i = 0; i < ubxFiles.Length; i++)
        {
            var ubx = ubxFiles[i];
            var name = Path.GetFileNameWithoutExtension(ubx);

            // Each rover gets its own subfolder named after the UBX file, e.g. raw/P01.ubx gives
            // raw/project/P01/, which FindPointDirectory later finds by the same point name.
            var dir = Path.Combine(projectDirFinal, name);
            Directory.CreateDirectory(dir);

            var roverObs = Path.Combine(dir, "rover.obs");
            var roverNav = Path.Combine(dir, "rover.nav");
            // The .pos file takes the point name, so outputs of different rovers stay distinct
            // once they are collected.
            var pos      = Path.Combine(dir, name + ".pos");

            // convbin
            await RunProcess(ConvbinExe,
                $"-r ubx -od -os -o \"{roverObs}\" -n \"{roverNav}\" \"{ubx}\"");

            // basePosType=3 の場合は NAV 結合が必須
            string navArgs = useContinuousRtcm
    ? $"\"{roverNav}\""
    : globalNavArgs!;

            // All solver options come from the conf passed with -k; the inputs are positional in
            // rover, base, nav order, and -o names the solution file checked just below.
            var rnxArgs =
                $"-k \"{_currentConfPath}\" " +
                $"\"{roverObs}\" \"{globalBaseObs}\" {navArgs} " +
                $"-o \"{pos}\"";

            // Each rover is converted and solved in turn; awaiting here keeps the tools from
            // running over the same session in parallel.
            await RunProcess(Rnx2RtkpExe, rnxArgs);

            // Success is judged only by the .pos file existing; if it is missing, the throw stops
            // the remaining rovers of this session and marks it invalid.
            if (!File.Exists(pos))
                throw new Exception("POSファイル生成失敗");

            // POSファイルを登録（キーは「点名|S セッション番号」、網図解析が読む形）
            sessionResult.PosFilePaths[$"{name}|S{sessionNo}"] = pos;

            // 「フィルタ後品質分布」用のモデルを解析・保存
            var dataPoints = ParsePosFileToDataPoints(pos);
            // The filter thresholds come from the current filter settings; it works on the
            // data-point form of the file, while the PosRecord list below is read separately from
            // the same path.
            var filter = new QualityFilter(GetCurrentFilterSettings());
            var filterResult = filter.ApplyFilter(dataPoints);

            // PosRecord モデルで解析結果を取得
            var posRecords = ReadPosFile(pos);
            // The .pos file is read a second time into PosRecords; ParsePosRecordsWithFilter
            // combines those records with the filter result into this rover's AnalysisResult,
            // labelled with the point name.
            var analysisResult = ParsePosRecordsWithFilter(name, posRecords, filterResult, pos);
            
            sessionResult.Results.Add(analysisResult);

            // セッションの時間範囲と衛星数を更新
            if (posRecords.Count > 0)
            {
                // The first and last records are taken as the time span, which relies on the file
                // listing epochs in time order. The parsed times have Unspecified kind, and
                // ToLocalTime treats such values as UTC.
                var start = posRecords.First().Time.ToLocalTime();
                var end = posRecords.Last().Time.ToLocalTime();

                // DateTime.MinValue marks an unset bound, so the first rover sets both ends and
                // later rovers only widen the range; for example, rovers spanning 10:00–11:00 and
                // 09:50–10:40 give 09:50–11:00.
                if (sessionResult.StartTime == DateTime.MinValue || start < sessionResult.StartTime)
                    sessionResult.StartTime = start;

                if (sessionResult.EndTime == DateTime.MinValue || end > sessionResult.EndTime)
                    sessionResult.EndTime = end;

                // 平均衛星数
                var avgSatellites = posRecords.Average(r => r.Ns);
                // The session keeps the highest per-rover average rather than an average over
                // rovers; for example, rovers averaging 8.2 and 9.5 satellites give 9.5.
                if (avgSatellites > sessionResult.AverageSatelliteCount)
                    sessionResult.AverageSatelliteCount = avgSatellites;
            }

            // Reports how many epochs passed the filter for this rover, e.g. 3400/3600.
            Console.WriteLine($"[{name}] フィルタリング: {filterResult.ValidPoints}/{filterResult.TotalPoints} 点有効");
        }

        // セッションの異常判定
        Services.MultiSessionAnalyzer.ValidateSession(sessionResult);
    }
    catch (Exception ex)
    {
        // Only the message is kept; the exception itself and its stack are dropped, and the
        // half-filled result is still returned.
        sessionResult.IsValid = false;
        sessionResult.ErrorMessage = ex.Message;
    }

    // Reached on both success and failure, so the caller always gets one result per session
    // number.
    return sessionResult;
}


        /// <summary>
        /// Restores the settings only when both the JSON and the generated conf exist. A missing
        /// file, or any exception while reading or deserializing, leaves the window NotConfigured.
        /// </summary>
        private void LoadRnx2RtkpConfigOnStartup()
        {
            var settingsPath = Path.Combine(
                ToolDir,
                "rnx2rtkp_settings.json");

            if (File.Exists(settingsPath) &&
                File.Exists(GeneratedConfPath))
            {
                try
                {
                    var json = File.ReadAllText(settingsPath, Encoding.UTF8);
                    _currentRnx2RtkpSettings =
                        JsonSerializer.Deserialize<Rnx2RtkpSettings>(json);

                    // The saved conf is reused as it is and not rebuilt from the JSON, so the two
                    // files must stay in step; the config dialog handler writes both together.
                    _currentConfPath = GeneratedConfPath;

                    // 概要欄は「前回設定読み込み済み」だけ
                    TxtRnxSummary.Text = "（前回の設定が保存されています）";

                    // 再読込時は概要を復元
                    UpdateRnx2RtkpSummary(_currentRnx2RtkpSettings);

                    // The summary set just above is overwritten by UpdateRnx2RtkpSummary, which
                    // clears it instead of throwing if deserialization returned null.
                    SetState(AppState.Ready);
                }
                catch (Exception)
                {
                    SetState(AppState.NotConfigured);
                }
            }
            else
            {
                SetState(AppState.NotConfigured);
            }
        }
        /// <summary>
        /// Only an OK result from the dialog changes anything. On OK the settings are kept in
        /// memory, the conf and the JSON are rewritten at fixed paths (the pair
        /// LoadRnx2RtkpConfigOnStartup reads on the next start), and the window becomes Ready.
        /// </summary>
        private void OpenRnx2RtkpConfig_Click(object sender, RoutedEventArgs e)
        {

            var win = new BaselineSolver.Views.Rnx2RtkpConfigView
            {
                Owner = this
            };

            if (win.ShowDialog() == true)
            {
                var s = win.ViewModel.Settings;

                // ① メモリ保持
                _currentRnx2RtkpSettings = s;

                // ② conf 生成（固定名）
                _currentConfPath = GeneratedConfPath;

                // The builder turns the settings object into the conf text that rnx2rtkp reads
                // through -k in AnalyzeSession.
                var confText =
                    BaselineSolver.Services.Rnx2RtkpConfBuilder.Build(s);

                // ToolDir is created first so that both writes below can succeed when the folder
                // does not exist yet.
                Directory.CreateDirectory(ToolDir);
                // Encoding.ASCII replaces any non-ASCII character in the conf text with '?'.
                File.WriteAllText(
                    _currentConfPath,
                    confText,
                    Encoding.ASCII);

                var settingsPath = Path.Combine(
    ToolDir,
    "rnx2rtkp_settings.json");

// The same options object shape is read back by JsonSerializer.Deserialize at startup; indentation
// only affects how the file looks.
var json = JsonSerializer.Serialize(
    s,
    new JsonSerializerOptions
    {
        WriteIndented = true
    });

File.WriteAllText(
    settingsPath,
    json,
    Encoding.UTF8);

                // ③ 概要更新
                UpdateRnx2RtkpSummary(s);

                // ④ 状態更新
                SetState(AppState.Ready);

                // The base station line shows the BaseStationType enum name, the value
                // AnalyzeSession branches on.
                MessageBox.Show(
                    $"設定を保存しました\n\n" +
                    $"保存先:\n{_currentConfPath}\n\n" +
                    $"測位モード: {PosModeToText(s.PosMode)}\n" +
                    $"基準局: {s.BaseStationType}",
                    "設定保存",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Maps the integer PosMode to a label; any value not listed, such as 4 or 6, gives
        /// Unknown(v), e.g. "Unknown(4)".
        /// </summary>
        static string PosModeToText(int v)
{
    switch (v)
    {
        case 0: return "単独測位";
        case 1: return "DGPS";
        case 2: return "相対測位（移動）";
        case 3: return "相対測位（固定）";
        case 5: return "PPP";
        default: return $"Unknown({v})";
    }
}



        // ------------------ util ------------------



        public static List<PosRecord> ReadPosFile(string path)
        {
            // Parses whitespace-separated solution lines and skips any line it cannot read instead
            // of failing, so an empty or header-only file gives an empty list.
            var list = new List<PosRecord>();
            foreach (var line in File.ReadLines(path))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                if (line.StartsWith("%")) continue; // ヘッダー行
                // Splitting on spaces and tabs with RemoveEmptyEntries means the padding used to
                // align columns does not create empty fields.
                var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 7) continue;  // 標準フォーマット: 日付 時刻 緯度 経度 標高 Q ns ...
                // Date and time are separate fields; slashes in a yyyy/MM/dd date become dashes
                // before the two are joined and parsed with the current culture.
                if (!DateTime.TryParse(parts[0].Replace('/', '-') + " " + parts[1], out var dt)) continue;
                // Invariant culture keeps '.' as the decimal point whatever the system locale is.
                if (!double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)) continue;
                if (!double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var lon)) continue;
                if (!double.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var hgt)) continue;
                if (!int.TryParse(parts[5], out var q)) continue;
                if (!int.TryParse(parts[6], out var ns)) continue;
                // The optional columns default to 0 when they are missing or cannot be parsed,
                // because a failed TryParse also sets its out value to 0.
                double sdN = 0.0, sdE = 0.0, sdU = 0.0, sdNE = 0.0, sdEU = 0.0, sdUN = 0.0;
                if (parts.Length > 7)
                    double.TryParse(parts[7], NumberStyles.Float, CultureInfo.InvariantCulture, out sdN);  // 分散N
                if (parts.Length > 8)
                    double.TryParse(parts[8], NumberStyles.Float, CultureInfo.InvariantCulture, out sdE);  // 分散E
                if (parts.Length > 9)
                    double.TryParse(parts[9], NumberStyles.Float, CultureInfo.InvariantCulture, out sdU);  // 分散U
                if (parts.Length > 10)
                    double.TryParse(parts[10], NumberStyles.Float, CultureInfo.InvariantCulture, out sdNE); // 相関N-E
                if (parts.Length > 11)
                    double.TryParse(parts[11], NumberStyles.Float, CultureInfo.InvariantCulture, out sdEU); // 相関E-U
                if (parts.Length > 12)
                    double.TryParse(parts[12], NumberStyles.Float, CultureInfo.InvariantCulture, out sdUN); // 相関U-N
                // Field 13 is skipped; the ratio comes from the 15th field (index 14), so lines
                // with 14 or fewer fields keep a ratio of 0.
                double ratio = 0.0;
                if (parts.Length > 14)
                    double.TryParse(parts[14], NumberStyles.Float, CultureInfo.InvariantCulture, out ratio); // AR ratio

                list.Add(new PosRecord
                {
                    Time = dt,
                    Lat = lat,
                    Lon = lon,
                    Hgt = hgt,
                    Q = q,
                    Ns = ns,
                    SdN = sdN,
                    SdE = sdE,
                    SdU = sdU,
                    SdNE = sdNE,
                    SdEU = sdEU,
                    SdUN = sdUN,
                    Ratio = ratio
                });
            }
            return list;
        }

        /// <summary>
        /// One handler serves every RAW button. The property pattern writes only when the sender is
        /// a FrameworkElement whose Tag is a TextBox, so a button without one does nothing after
        /// the dialog closes.
        /// </summary>
        private void BtnSelectRaw_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFolderDialog
            {
                Title = "RAW (UBX) フォルダを選択してください"
            };
            // Each RAW box has its own button, which carries the box in its Tag.
            if (dlg.ShowDialog() == true && sender is FrameworkElement { Tag: System.Windows.Controls.TextBox box })
                box.Text = dlg.FolderName;
        }

        private void BtnSelectBase_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFolderDialog
            {
                Title = "国土地理院 BASE RINEX フォルダを選択してください"
            };

            // A cancelled dialog leaves the current base folder text unchanged.
            if (dlg.ShowDialog() == true)
                TxtBaseDir.Text = dlg.FolderName;
        }

        // ⑤ 調整準備
        private void BtnAdjustmentPreparation_Click(object sender, RoutedEventArgs e)
        {
            // 前提条件チェック
            if (_lastNetworkGraph == null)
            {
                // Without a network graph, the handler only explains the required steps and
                // returns.
                MessageBox.Show(
                    "【調整準備について】\n\n" +
                    "この機能を使用する前に、以下の手順を完了してください：\n\n" +
                    "1. 「基本設定」タブで解析を実行\n" +
                    "2. 「網図解析」ボタンをクリック\n" +
                    "3. 網図データが準備されてから、この機能をご利用ください\n\n" +
                    "【この機能について】\n" +
                    "調整準備は、厳密な最小二乗法による網平均計算の準備処理です。\n" +
                    "基線の品質評価や最適な基線選択を行います。\n\n" +
                    "【代替機能】\n" +
                    "より簡易的な平均座標の計算は、\n" +
                    "「解析結果」タブの「統計平均計算」をご利用ください。",
                    "機能の利用について",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // メイン機能を実行
            ExecuteAdjustmentPreparation();
        }

        // ⑥ 品質評価
        private void BtnQualityReport_Click(object sender, RoutedEventArgs e)
        {
            // 前提条件チェック
            if (_lastNetworkGraph == null)
            {
                // Same guard as adjustment preparation: the report needs _lastNetworkGraph to be
                // set.
                MessageBox.Show(
                    "【品質評価について】\n\n" +
                    "この機能を使用する前に、「網図解析」を実行してください。\n\n" +
                    "手順：\n" +
                    "1. 「基本設定」タブで解析を実行\n" +
                    "2. 「網図解析」ボタンをクリック\n" +
                    "3. 網図データが準備されてから、この機能をご利用ください",
                    "機能の利用について",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            ShowBaselineQualityReport();
        }

        // ⑦ 最適解選択の比較
        private void BtnCompareStrategies_Click(object sender, RoutedEventArgs e)
        {
            // 前提条件チェック
            if (_lastNetworkGraph == null)
            {
                // Same guard; the comparison needs the network graph before any thresholds are
                // asked for.
                MessageBox.Show(
                    "【最適解選択について】\n\n" +
                    "この機能を使用する前に、「網図解析」を実行してください。\n\n" +
                    "手順：\n" +
                    "1. 「基本設定」タブで解析を実行\n" +
                    "2. 「網図解析」ボタンをクリック\n" +
                    "3. 網図データが準備されてから、この機能をご利用ください",
                    "機能の利用について",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // 閾値設定ダイアログを表示
            var dialog = new BaselineSolver.Views.ThresholdSettingsDialog();
            // Cancelling the threshold dialog stops the comparison; dialog.Thresholds is read only
            // after OK.
            if (dialog.ShowDialog() != true)
            {
                return; // キャンセルの場合は処理を中止
            }

            // カスタム閾値を使用して比較実行
            CompareSelectionStrategies(dialog.Thresholds);
        }

        // デバッグテスト用ハンドラ
        private void BtnTestPreparation_Click(object sender, RoutedEventArgs e)
        {
            // Runs the test routine directly, with no network graph check.
            TestAdjustmentPreparation();
        }

        /// <summary>
        /// 最初に見つかった有効なRawディレクトリを取得
        /// </summary>
        private string? GetPrimaryRawDir()
        {
            // Checks boxes 1, 2 and 3 in order and returns the first one that is non-blank and
            // exists on disk; with box 1 empty and box 2 valid, box 2 is returned. Null when none
            // qualifies.
            if (!string.IsNullOrWhiteSpace(TxtRawDir1.Text) && Directory.Exists(TxtRawDir1.Text))
                return TxtRawDir1.Text;
            if (!string.IsNullOrWhiteSpace(TxtRawDir2.Text) && Directory.Exists(TxtRawDir2.Text))
                return TxtRawDir2.Text;
            if (!string.IsNullOrWhiteSpace(TxtRawDir3.Text) && Directory.Exists(TxtRawDir3.Text))
                return TxtRawDir3.Text;
            return null;
        }

        /// <summary>
        /// 有効なRawディレクトリをすべて取得
        /// </summary>
        private List<string> GetAllRawDirs()
        {
            // Uses the same tests as GetPrimaryRawDir but keeps every match in box order; the same
            // folder entered in two boxes appears twice.
            var dirs = new List<string>();
            if (!string.IsNullOrWhiteSpace(TxtRawDir1.Text) && Directory.Exists(TxtRawDir1.Text))
                dirs.Add(TxtRawDir1.Text);
            if (!string.IsNullOrWhiteSpace(TxtRawDir2.Text) && Directory.Exists(TxtRawDir2.Text))
                dirs.Add(TxtRawDir2.Text);
            if (!string.IsNullOrWhiteSpace(TxtRawDir3.Text) && Directory.Exists(TxtRawDir3.Text))
                dirs.Add(TxtRawDir3.Text);
            return dirs;
        }

        /// <summary>
        /// 指定された点名のprojectディレクトリを検索
        /// </summary>
        private string? FindPointDirectory(string pointName)
        {
            // Returns the first RAW folder, in box order, that contains project/<pointName>; when
            // two sessions hold the same point name, the earlier box wins.
            var rawDirs = GetAllRawDirs();
            foreach (var rawDir in rawDirs)
            {
                var candidate = Path.Combine(rawDir, "project", pointName);
                if (Directory.Exists(candidate))
                    return candidate;
            }
            return null;
        }

        /// <summary>
        /// 解析結果の行をダブルクリックしてフォルダを開く
        /// </summary>
        private void ResultGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only a selected AnalysisResult row is handled; its FileName is treated as the point
            // folder name.
            if (ResultGrid.SelectedItem is AnalysisResult result)
            {
                var pointDir = FindPointDirectory(result.FileName);
                if (pointDir != null)
                {
                    // The folder is passed as a single argument to explorer.
                    Process.Start("explorer.exe", pointDir);
                }
                else
                {
                    MessageBox.Show($"観測点 '{result.FileName}' のフォルダが見つかりません", 
                        "情報", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        private void Debug_BuildRnx2RtkpConf()
        {
            // Exercises Rnx2RtkpConfBuilder with fixed sample values set as strings on the view
            // model and read back through its Settings.
            var vm =
                new BaselineSolver.ViewModels.Rnx2RtkpConfigViewModel
                {
                    PosMode = "static",
                    Frequency = "2",
                    ElMask = "15",
                    UseGPS = true,
                    UseGAL = true,

                    ArMode = "fix-and-hold",
                    ArThres = "3.0",
                    ArReset = true,

                    IonoOpt = "brdc",
                    TropOpt = "saas",

                    BasePos1 = "31.824057963",
                    BasePos2 = "130.59959832",
                    BasePos3 = "314.66763836"
                };

            // Settings オブジェクトを渡す
            var setting =
                BaselineSolver.Services.Rnx2RtkpConfBuilder.Build(vm.Settings);
        }
        // ======================
        // 状態遷移
        // ======================
        private void SetState(AppState state)
        {
            // The only place that assigns _appState; calling UpdateUIByState right after keeps the
            // Run button and status text matched to the state.
            _appState = state;
            UpdateUIByState();
        }

        // ======================
        // UI更新（最重要）
        // ======================
        private void UpdateUIByState()
        {
            // Run is disabled only in NotConfigured and Running. Only NotConfigured and Ready
            // change the config indicator; Running, Completed and Error leave it as it was.
            switch (_appState)
            {
                case AppState.NotConfigured:
                    BtnRun.IsEnabled = false;
                    TxtStatus.Text = "rnx2rtkp 未設定";
                    SetConfigStatus("未設定：rnx2rtkp 設定を行ってください", false);
                    break;

                case AppState.Ready:
                    BtnRun.IsEnabled = true;
                    TxtStatus.Text = "解析可能";
                    SetConfigStatus("設定済み", true);
                    break;

                case AppState.Running:
                    BtnRun.IsEnabled = false;
                    TxtStatus.Text = "解析中...";
                    break;

                case AppState.Completed:
                    BtnRun.IsEnabled = true;
                    TxtStatus.Text = "完了";
                    break;

                case AppState.Error:
                    BtnRun.IsEnabled = true;
                    TxtStatus.Text = "エラー発生";
                    break;
            }
        }

        // ======================
        // rnx2rtkp 設定状態（見た目）
        // ======================
        private void SetConfigStatus(string text, bool ok)
        {
            // The ok flag alone decides what the label shows: a check mark with 設定済み in green, or
            // 未設定 in dark red.
            TxtRnxStatus.Text = ok ? "✔ 設定済み" : "未設定";
            TxtRnxStatus.Foreground =
                ok ? Brushes.Green : Brushes.DarkRed;
        }

        // ======================
        // 起動時の状態決定（ファイル読み込みしない）
        // ======================
        private void CheckInitialRnx2RtkpState()
        {
            // ファイルの読み込みは行わない
            // メモリ上の conf パスとその存在だけで判断
            if (!string.IsNullOrEmpty(_currentConfPath) &&
                File.Exists(_currentConfPath))
            {
                // A path alone is not enough: the conf file must still exist on disk, otherwise
                // the else branch below marks the window NotConfigured.
                SetState(AppState.Ready);
            }
            else
            {
                SetState(AppState.NotConfigured);
            }
        }


        private void UpdateRnx2RtkpSummary(Rnx2RtkpSettings s)
        {
            // Null settings clear the summary instead of throwing.
            if (s == null)
            {
                TxtRnxSummary.Text = "";
                return;
            }

            // The flags are tested in a fixed order, so a NavSys holding GPS and GAL reads "GPS,
            // GAL"; only these five flags are listed.
            var systems = new List<string>();
            if (s.NavSys.HasFlag(BaselineSolver.Enums.NavSysFlags.GPS)) systems.Add("GPS");
            if (s.NavSys.HasFlag(BaselineSolver.Enums.NavSysFlags.GLO)) systems.Add("GLO");
            if (s.NavSys.HasFlag(BaselineSolver.Enums.NavSysFlags.GAL)) systems.Add("GAL");
            if (s.NavSys.HasFlag(BaselineSolver.Enums.NavSysFlags.QZS)) systems.Add("QZS");
            if (s.NavSys.HasFlag(BaselineSolver.Enums.NavSysFlags.BDS)) systems.Add("BDS");

            // The base line shows BasePosType (how the base position is given), not
            // BaseStationType.
            TxtRnxSummary.Text =
                $"モード   : {s.PosMode}\n" +
                $"周波数   : L{s.Frequency}\n" +
                $"衛星系   : {string.Join(", ", systems)}\n" +
                $"AR       : {s.ArMode} ({s.ArThres})\n" +
                $"仰角マスク: {s.ElMask}°\n" +
                $"基準局   : {BasePosTypeToText(s.BasePosType)}";
        }

        private static string BasePosTypeToText(
            BaselineSolver.Enums.BasePosType t)
        {
            // Any value other than LLH or XYZ shows as Unknown.
            return t switch
            {
                BaselineSolver.Enums.BasePosType.LLH => "緯度・経度・楕円高",
                BaselineSolver.Enums.BasePosType.XYZ => "ECEF (X,Y,Z)",
                _ => "Unknown"
            };
        }





        /// <summary>
        /// Despite the handler name, the user picks an HTML file; the GeoJSON file is written next
        /// to it automatically. The handler needs _averageResult from the statistical averaging
        /// step.
        /// </summary>
        private void BtnExportGeoJson_Click(object sender, RoutedEventArgs e)
        {
            // 前提条件チェック
            if (_averageResult == null)
            {
                MessageBox.Show("統計平均計算を実行してからGeoJSONファイルを出力してください。\n\n" +
                              "手順:\n1. 解析実行\n2. 外れ値自動判定（任意）\n3. 統計平均計算\n4. GeoJSON出力",
                              "情報", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                var saveFileDialog = new SaveFileDialog
                {
                    Title = "HTMLファイルの保存先を選択",
                    Filter = "HTMLファイル (*.html)|*.html|すべてのファイル (*.*)|*.*",
                    DefaultExt = ".html",
                    AddExtension = true
                };

                // デフォルトのファイル名
                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // Falls back to the default name when no RAW folder is known or its last part is
                // empty; "C:\data\siteA" gives siteA, but a path ending in a separator gives an
                // empty GetFileName and so the default.
                string projectName = "RTK_VRS観測結果";
                if (!string.IsNullOrEmpty(_lastRawDir))
                {
                    projectName = Path.GetFileName(_lastRawDir);
                    if (string.IsNullOrEmpty(projectName))
                        projectName = "RTK_VRS観測結果";
                }
                // For example, siteA plus the timestamp gives siteA_yyyyMMdd_HHmmss_map.html.
                saveFileDialog.FileName = $"{projectName}_{timestamp}_map.html";

                // 初期ディレクトリを Rawディレクトリに設定
                if (!string.IsNullOrEmpty(_lastRawDir))
                    saveFileDialog.InitialDirectory = _lastRawDir;

                // Cancelling leaves the status text and any files untouched.
                if (saveFileDialog.ShowDialog() != true)
                    return;

                TxtStatus.Text = "地理院地図ファイルを生成中...";
                
                // GeoJSONを生成
                string geoJson = Services.GeoJsonExportService.GenerateGeoJson(_averageResult, projectName);
                
                // 地理院地図版のHTMLを生成（GeoJSONを埋め込み）
                string gsiMapHtml = Services.GeoJsonExportService.GenerateGsiMapHtmlWithEmbeddedJson(geoJson, _averageResult, projectName);
                
                // 地理院地図ファイルを保存
                string outputPath = saveFileDialog.FileName;
                // The HTML already embeds the GeoJSON, so it works on its own; the separate
                // GeoJSON file is an extra copy.
                File.WriteAllText(outputPath, gsiMapHtml, Encoding.UTF8);
                
                // GeoJSONファイルも参考用に保存（より詳細な情報）
                string geoJsonPath = Path.Combine(
                    Path.GetDirectoryName(outputPath),
                    Path.GetFileNameWithoutExtension(outputPath).Replace("_map", "") + ".geojson"
                );
                // The sibling name removes every "_map" from the chosen name, not only the suffix,
                // and adds .geojson, e.g. siteA_..._map.html gives siteA_....geojson in the same
                // folder.
                File.WriteAllText(geoJsonPath, geoJson, Encoding.UTF8);
                
                TxtStatus.Text = "地理院地図ファイル出力完了";
                
                // File sizes are read after both writes for the completion message.
                var htmlInfo = new FileInfo(outputPath);
                var geoJsonInfo = new FileInfo(geoJsonPath);
                
                var result = MessageBox.Show(
                    $"地理院地図ファイルを出力しました！\n\n" +
                    $"【出力ファイル】\n" +
                    $"✓ HTML地図: {Path.GetFileName(outputPath)}\n" +
                    $"  （{htmlInfo.Length:N0} bytes、GeoJSON埋め込み済み）\n" +
                    $"✓ GeoJSON: {Path.GetFileName(geoJsonPath)}\n" +
                    $"  （{geoJsonInfo.Length:N0} bytes、参考用）\n\n" +
                    $"保存先: {Path.GetDirectoryName(outputPath)}\n\n" +
                    $"【観測情報】\n" +
                    $"• 観測点数：{_averageResult.TotalPoints}\n" +
                    $"• 平均水平精度：{_averageResult.AverageHorizontalPrecision:F2} mm\n\n" +
                    $"【使い方】\n" +
                    $"• HTMLファイルをブラウザで開くだけでOK！\n" +
                    $"• GeoJSONは別ファイルとしても利用可能\n" +
                    $"• インターネット接続が必要です\n\n" +
                    $"HTMLファイルをブラウザで開きますか？",
                    "出力完了",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                // Yes opens the HTML with the shell's default handler; a failure there is reported
                // without undoing the saved files.
                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        // 規定のブラウザでHTMLファイルを開く
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = outputPath,
                            UseShellExecute = true
                        });
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(
                            $"ブラウザで開けませんでした。\n" +
                            $"ファイルは保存されています。\n\n" +
                            $"手動でHTMLファイルを開いてください：\n{outputPath}\n\n" +
                            $"エラー: {ex.Message}",
                            "情報", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                else
                {
                    // エクスプローラーでファイルの場所を開く
                    try
                    {
                        // No reveals the HTML in Explorer with /select; any failure is ignored
                        // because the files are already saved.
                        Process.Start("explorer.exe", $"/select,\"{outputPath}\"");
                    }
                    catch
                    {
                        // エクスプローラーで開けない場合は無視
                    }
                }
            }
            catch (Exception ex)
            {
                // The outer catch covers both generation and writing, so a failure on either file
                // ends up here with an error status.
                MessageBox.Show($"地理院地図ファイル出力エラー:\n\n{ex.Message}", 
                              "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                TxtStatus.Text = "地理院地図ファイル出力エラー";
            }
        }

        /// <summary>
        /// Needs _averageResult like the GeoJSON export. The output format follows the extension of
        /// the chosen name: .kmz goes through SaveAsKmz, and anything else is written as plain KML
        /// text.
        /// </summary>
        private void BtnExportKml_Click(object sender, RoutedEventArgs e)
        {
            // 前提条件チェック
            if (_averageResult == null)
            {
                MessageBox.Show("統計平均計算を実行してからKMLファイルを出力してください。\n\n" +
                              "手順:\n1. 解析実行\n2. 外れ値自動判定（任意）\n3. 統計平均計算\n4. KML/KMZ出力",
                              "情報", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // DefaultExt .kmz applies when the user types a name without an extension, so that
                // case is saved as KMZ.
                var saveDialog = new SaveFileDialog
                {
                    Filter = "KMZ ファイル (*.kmz)|*.kmz|KML ファイル (*.kml)|*.kml",
                    FileName = $"RTK_VRS_Result_{DateTime.Now:yyyyMMdd_HHmmss}",
                    DefaultExt = ".kmz",
                    Title = "Google Earth ファイルを保存"
                };

                // Cancelling returns before the status text changes.
                if (saveDialog.ShowDialog() != true)
                    return;

                TxtStatus.Text = "KMLファイルを生成中...";

                // プロジェクト名を取得
                string projectName = Path.GetFileNameWithoutExtension(saveDialog.FileName);
                
                // KMLを生成
                string kml = Services.KmlExportService.GenerateKml(_averageResult, projectName, true);

                // KMZまたはKMLで保存
                if (Path.GetExtension(saveDialog.FileName).ToLower() == ".kmz")
                {
                    // The extension check is case-insensitive, so a name ending in .KMZ is also
                    // saved as KMZ.
                    Services.KmlExportService.SaveAsKmz(kml, saveDialog.FileName);
                }
                else
                {
                    // Any extension other than .kmz, including one the user typed freely, is
                    // written as UTF-8 KML text.
                    File.WriteAllText(saveDialog.FileName, kml, Encoding.UTF8);
                }

                TxtStatus.Text = "KMLファイル出力完了";

                // Google Earth で開くか確認
                var result = MessageBox.Show(
                    $"Google Earth用ファイルを出力しました！\n\n" +
                    $"ファイル名：{Path.GetFileName(saveDialog.FileName)}\n" +
                    $"観測点数：{_averageResult.TotalPoints}\n" +
                    $"平均水平精度：{_averageResult.AverageHorizontalPrecision:F2} mm\n\n" +
                    $"本KMLファイルに表示される高さ情報は、参考表示を目的としたものです。\n" +
                    $"Google Earth 上での表示位置は、地形データや描画条件により実際の座標値と一致しない場合があります。\n" +
                    $"高さ値および表示結果を、測量成果や設計値として直接使用しないでください。\n\n" +
                    $"Google Earthで開きますか？",
                    "出力完了",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                // Yes hands the file to the shell's default application; if none is registered,
                // the catch reports that the file is still saved.
                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        // 規定のアプリケーションでファイルを開く
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = saveDialog.FileName,
                            UseShellExecute = true
                        });
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Google Earthで開けませんでした。\n" +
                                      $"ファイルは保存されています。\n\n" +
                                      $"エラー: {ex.Message}",
                                      "情報", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures from generation and saving; the status text records that the
                // export failed.
                MessageBox.Show($"KMLファイル出力エラー:\n{ex.Message}", 
                              "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                TxtStatus.Text = "KMLファイル出力エラー";
            }
        }
    }
}
