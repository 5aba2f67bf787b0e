/*
 * Turns per-point analysis results into a text input file for a one-point-fixed three-dimensional
 * network adjustment, and drives the network-analysis workflow from the main window. Both export
 * methods list each point's latitude and longitude through DecimalDegreeToDMS. They convert every
 * point to GRS80 Cartesian XYZ with LLHToXYZ and write each baseline as the XYZ difference from
 * the fixed point. The click handler walks the user through three dialogs, can narrow the .pos
 * paths and points to a custom baseline route, and stores the built network graph in
 * _lastNetworkGraph. The preparation, quality-report and strategy-comparison methods read that
 * stored graph and stop with a warning until it exists, so the click handler has to run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using BaselineSolver.Models;
using BaselineSolver.Services;
using ClosedXML.Excel;
using BaselineSolver.Views;

namespace BaselineSolver;

public partial class MainWindow : Window
{
    // ─────────────────────────────────────────────────────────────
    // 三次元網平均計算用ファイル出力機能
    // ─────────────────────────────────────────────────────────────

    /// <summary>
    /// 三次元網平均計算用ファイルを出力
    /// </summary>
    private void ExportStrictNetworkFormat(string outputPath, List<AnalysisResult> results, string projectName)
    {
        // Writes the file with results[0] as the fixed base point. Every point is numbered by its
        // 1-based position in results, and the baseline section refers back to those same numbers.
        var sb = new StringBuilder();

        // ヘッダー部分
        sb.AppendLine($"三次元網平均計算（観測方程式）　{projectName}");
        sb.AppendLine("  ");
        sb.AppendLine("  設定条件");
        sb.AppendLine("　１．１点固定網平均計算");
        sb.AppendLine(" ");
        // The point count here is results.Count, so it includes points that the list below leaves
        // out for a "-" coordinate.
        sb.AppendLine($"   （１）計算点数{results.Count}点（{results.Count}点の近似座標等は下記のとおり）");
        sb.AppendLine(" ");
        sb.AppendLine("     点番号　　　点名　　　　緯度　　　　　経度　　楕円体高");

        // 座標リスト
        int pointNo = 1;
        foreach (var result in results)
        {
            // A point whose latitude or longitude is "-" is left out of the coordinate list. Its
            // number is still used up, so the numbers stay the positions (i + 1) that the
            // baseline section refers to.
            if (result.Lat == "-" || result.Lon == "-")
            {
                pointNo++;
                continue;
            }

            double lat = double.Parse(result.Lat);
            double lon = double.Parse(result.Lon);
            double hgt = double.Parse(result.Hgt);

            // 座標を度分秒に整形
            string latDms = DecimalDegreeToDMS(lat);
            string lonDms = DecimalDegreeToDMS(lon);

            // Point number is right-aligned in 3 columns, the file name is left-aligned and padded
            // to 8, and the height has 3 decimals in a width of 7, so 12.3456 prints as " 12.346".
            sb.AppendLine($"     {pointNo,3}　　　　{result.FileName,-8}　{latDms}　{lonDms}　{hgt,7:F3}");
            pointNo++;
        }

        sb.AppendLine(" ");
        sb.AppendLine("    ");
        sb.AppendLine("  （２）準拠楕円体：ＧＲＳ８０（長半径=  6378137.00000m、扁平率=  1/ 298.2572221010）");
        sb.AppendLine(" ");
        sb.AppendLine(" ");
        sb.AppendLine("  （３）詳細設定");
        sb.AppendLine("      ①スケール推定しない");
        sb.AppendLine("      ②平面内の回転推定しない");
        sb.AppendLine("      ③鉛直線偏差の推定しない");
        sb.AppendLine(" ");

        // 観測量：基線数及び各基線の計算値
        if (results.Count < 2)
        {
            // Zero or one result gives no second point to pair with the base; with zero results
            // the coordinate list above is also empty.
            sb.AppendLine("　（４）観測量：基線データなし（観測点が1点のみ）");
        }
        else
        {
            // One baseline for each point after the base, except points skipped below for a "-"
            // coordinate.
            int baselineCount = results.Skip(1).Count(r => r.Lat != "-" && r.Lon != "-"); // 1点固定網なので（N-1）本
            // The count line is written before the base point is checked, so when the base has a
            // "-" coordinate the count still appears but only the notice follows it.
            sb.AppendLine($"　（４）観測量：{baselineCount}基線");
            sb.AppendLine("   　　自番号　至番号　");

            // 計算基線ベクトルを取得（XYZ差分）
            var baseResult = results[0];
            if (baseResult.Lat == "-" || baseResult.Lon == "-")
            {
                sb.AppendLine("　※基準点の座標が不正です");
            }
            else
            {
                double baseLat = double.Parse(baseResult.Lat);
                double baseLon = double.Parse(baseResult.Lon);
                double baseHgt = double.Parse(baseResult.Hgt);

                // 基準点のXYZ座標を計算（LLH → XYZ）
                var (baseX, baseY, baseZ) = LLHToXYZ(baseLat, baseLon, baseHgt);

                // 各基線を出力
                int baselineSeq = 1;
                // i starts at 1 because results[0] is the base. The printed to-number is i + 1,
                // while baselineSeq counts only written baselines, so skipped points make them
                // diverge: if results[2] is skipped, baseline [2] goes to point 4.
                for (int i = 1; i < results.Count; i++)
                {
                    var result = results[i];
                    if (result.Lat == "-" || result.Lon == "-")
                        continue;

                    double lat = double.Parse(result.Lat);
                    double lon = double.Parse(result.Lon);
                    double hgt = double.Parse(result.Hgt);

                    // 対象点のXYZ座標
                    var (x, y, z) = LLHToXYZ(lat, lon, hgt);

                    // XYZ差分（基線ベクトル）
                    double dx = x - baseX;
                    double dy = y - baseY;
                    double dz = z - baseZ;

                    // 基線出力（固定割合で書式化）
                    sb.AppendLine($"  [{baselineSeq,2}]   １　　　{i + 1,2}    　　DX　　　  　DY　　　　  DZ　　　");
                    // Components are in metres with 4 decimals (0.1 mm): DX in a width of 12, DY
                    // and DZ in a width of 11.
                    sb.AppendLine($"                    {dx,12:F4}  {dy,11:F4}  {dz,11:F4}");
                    sb.AppendLine("                         σxx 　　　 σxy　　　  σxz　　　 σyy　　 　σyz　 　　σzz　");
                    // The variance-covariance line is fixed text, written identically for every
                    // baseline and independent of the computed vector.
                    sb.AppendLine("                        .5000E-06  -.3000E-06  -.3000E-06  .5000E-06  .3000E-06  .8000E-06");
                    sb.AppendLine(" ");

                    baselineSeq++;
                }
            }
        }

        sb.AppendLine("　");

        // The whole text is built in memory first, so a parse exception above leaves no file.
        // WriteAllText replaces any existing file, and Encoding.UTF8 writes a byte-order mark
        // first.
        File.WriteAllText(outputPath, sb.ToString(), Encoding.UTF8);
    }

    /// <summary>
    /// 三次元網平均計算用ファイルを出力
    /// 固定点選択あり
    /// </summary>
    private void ExportStrictNetworkFormatComplete(string outputPath, List<AnalysisResult> results, Dictionary<string, string> posFilePaths, string projectName, int fixedPointNo)
    {
        // Same layout as ExportStrictNetworkFormat, but the fixed point is chosen by the 1-based
        // fixedPointNo instead of always being the first result. fixedPointNo must lie between 1
        // and results.Count.
        var sb = new StringBuilder();

        // ヘッダー部分
        sb.AppendLine($"三次元網平均計算（観測方程式）　{projectName}");
        sb.AppendLine("  ");
        sb.AppendLine("  設定条件");
        sb.AppendLine("　１．１点固定網平均計算");
        sb.AppendLine(" ");
        // results[fixedPointNo - 1] is indexed before any check, so an out-of-range number throws
        // here and no file is written.
        sb.AppendLine($"   （１）計算点数{results.Count}点、{fixedPointNo}：{results[fixedPointNo - 1].FileName}固定（{results.Count}点の近似座標等は下記のとおり）");
        sb.AppendLine(" ");
        sb.AppendLine("     点番号　　　点名　　　　緯度　　　　　経度　　楕円体高");

        // 座標リスト
        for (int i = 0; i < results.Count; i++)
        {
            // Rows are numbered i + 1 directly, so a skipped point leaves a gap in the numbering
            // and the baseline section's numbers still match the rows.
            var result = results[i];
            if (result.Lat == "-" || result.Lon == "-")
                continue;

            double lat = double.Parse(result.Lat);
            double lon = double.Parse(result.Lon);
            double hgt = double.Parse(result.Hgt);

            // 座標を度分秒に整形
            string latDms = DecimalDegreeToDMS(lat);
            string lonDms = DecimalDegreeToDMS(lon);

            // 固定点の場合はマーク
            string fixedMark = (i + 1 == fixedPointNo) ? "＊" : " ";

            sb.AppendLine($"  {fixedMark}  {i + 1,3}　　　　{result.FileName,-8}　{latDms}　{lonDms}　{hgt,7:F3}");
        }

        sb.AppendLine(" ");
        sb.AppendLine("    ");
        sb.AppendLine("  （２）準拠楕円体：ＧＲＳ８０（長半径=  6378137.00000m、扁平率=  1/ 298.2572221010）");
        sb.AppendLine(" ");
        sb.AppendLine(" ");
        sb.AppendLine("  （３）詳細設定");
        sb.AppendLine("      ①スケール推定しない");
        sb.AppendLine("      ②平面内の回転推定しない");
        sb.AppendLine("      ③鉛直線偏差の推定しない");
        sb.AppendLine(" ");

        // 固定点を除く全点で観測量を構成
        int baselineCount = results.Where((r, i) => i + 1 != fixedPointNo && r.Lat != "-" && r.Lon != "-").Count(); // 1点固定網なので（N-1）本
        sb.AppendLine($"　（４）観測量：{baselineCount}基線");
        sb.AppendLine("   　　自番号　至番号　");

        // 固定点の座標
        var fixedPointData = results[fixedPointNo - 1];
        // Only the fixed point's latitude and longitude are tested for "-"; every vector below is
        // relative to it.
        if (fixedPointData.Lat == "-" || fixedPointData.Lon == "-")
        {
            sb.AppendLine("　※固定点の座標が不正です");
        }
        else
        {
            double fixedLat = double.Parse(fixedPointData.Lat);
            double fixedLon = double.Parse(fixedPointData.Lon);
            double fixedHgt = double.Parse(fixedPointData.Hgt);

            // 固定点のXYZ座標を計算（LLH → XYZ）
            var (fixedX, fixedY, fixedZ) = LLHToXYZ(fixedLat, fixedLon, fixedHgt);

            // 各基線を出力（固定点を除く全点）
            int baselineSeq = 1;
            // Visits every point except the fixed one, in list order, and the from-column is
            // always fixedPointNo. For example, fixedPointNo 3 with four valid points writes [1]
            // 3→1, [2] 3→2, [3] 3→4.
            for (int i = 0; i < results.Count; i++)
            {
                if (i + 1 == fixedPointNo) continue; // 固定点を除く

                var result = results[i];
                if (result.Lat == "-" || result.Lon == "-")
                    continue;

                double lat = double.Parse(result.Lat);
                double lon = double.Parse(result.Lon);
                double hgt = double.Parse(result.Hgt);

                // 対象点のXYZ座標
                var (x, y, z) = LLHToXYZ(lat, lon, hgt);

                // XYZ差分（基線ベクトル）
                double dx = x - fixedX;
                double dy = y - fixedY;
                double dz = z - fixedZ;

                // 基線出力（固定割合で書式化）
                sb.AppendLine($"  [{baselineSeq,2}]   {fixedPointNo,2}　　　{i + 1,2}    　　DX　　　  　DY　　　　  DZ　　　");
                sb.AppendLine($"                    {dx,12:F4}  {dy,11:F4}  {dz,11:F4}");
                sb.AppendLine("                         σxx 　　　 σxy　　　  σxz　　　 σyy　　 　σyz　 　　σzz　");
                sb.AppendLine("                        .5000E-06  -.3000E-06  -.3000E-06  .5000E-06  .3000E-06  .8000E-06");
                sb.AppendLine(" ");

                baselineSeq++;
            }
        }

        sb.AppendLine("　");

        File.WriteAllText(outputPath, sb.ToString(), Encoding.UTF8);
    }

    /// <summary>
    /// 十進制度を度分秒形式（DDDMMSS.ssss）に変換
    /// </summary>
    private string DecimalDegreeToDMS(double decimalDegree)
    {
        // Works on the absolute value, so the result carries no sign. Example: 35.5 gives 35
        // degrees, 30.0 minutes and 0 seconds, which becomes "0353000.0000".
        int degrees = (int)Math.Floor(Math.Abs(decimalDegree));
        double minutesDecimal = (Math.Abs(decimalDegree) - degrees) * 60;
        int minutes = (int)Math.Floor(minutesDecimal);
        double seconds = Math.Round((minutesDecimal - minutes) * 60, 4);
        // A seconds value that rounds up to 60 is carried into the minutes (and degrees).
        if (seconds >= 60) { seconds -= 60; minutes++; }
        // Example of the carry: 35.99999999 gives 35°59′ and seconds of 59.999964, which round to
        // 60.0000. That becomes 0 seconds and minute 60, then 36°00′, so the result is
        // "0360000.0000".
        if (minutes >= 60) { minutes -= 60; degrees++; }

        // 秒数を2桁で整形（整数部分を0パディング）
        string secondsStr = seconds.ToString("00.0000");
        string dms = $"{degrees:D3}{minutes:D2}{secondsStr}";

        return dms;
    }

    /// <summary>
    /// LLH座標をXYZ座標に変換
    /// GRS80楕円体を使用
    /// </summary>
    private (double X, double Y, double Z) LLHToXYZ(double latDeg, double lonDeg, double height)
    {
        // 度をラジアンに変換
        double latRad = latDeg * Math.PI / 180.0;
        double lonRad = lonDeg * Math.PI / 180.0;

        // GRS80楕円体パラメータ
        double a = 6378137.0;              // 長半径
        double f = 1.0 / 298.257222101;    // 扁平率
        // With the GRS80 flattening this is about 0.00669438.
        double e2 = 2 * f - f * f;         // 第1離心率の2乗

        double sinLat = Math.Sin(latRad);
        double cosLat = Math.Cos(latRad);
        double sinLon = Math.Sin(lonRad);
        double cosLon = Math.Cos(lonRad);

        // N（主曲率半径）
        double N = a / Math.Sqrt(1 - e2 * sinLat * sinLat);

        // XYZ座標計算
        double X = (N + height) * cosLat * cosLon;
        double Y = (N + height) * cosLat * sinLon;
        // Z scales N by (1 - e2). At latitude 90° this reduces to a·√(1 - e2), the GRS80
        // semi-minor axis of about 6356752.314 m.
        double Z = (N * (1 - e2) + height) * sinLat;

        return (X, Y, Z);
    }

    private async void BtnNetworkAnalysis_Click(object sender, RoutedEventArgs e)
    {
        // Every later step needs the displayed analysis results, so nothing is opened without
        // them.
        if (displayResults.Count == 0)
        {
            MessageBox.Show("解析結果がありません。\n先に「解析実行」を行ってください。",
                "エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // .pos ファイルパスが未保持の場合、各セッションから再構築を試みる
        if (_lastPosFilePaths == null || _lastPosFilePaths.Count == 0)
        {
            // Rebuilds the path map from every session's PosFilePaths. When sessions share a key,
            // the first session's path is kept.
            if (_allSessionResults?.Count > 0)
            {
                // 各セッションから .pos パスを集約
                _lastPosFilePaths = new Dictionary<string, string>();
                foreach (var sess in _allSessionResults)
                {
                    foreach (var kv in sess.PosFilePaths)
                    {
                        if (!_lastPosFilePaths.ContainsKey(kv.Key))
                            _lastPosFilePaths[kv.Key] = kv.Value;
                    }
                }
            }
        }

        // _lastPosFilePathsがnullの場合、空のDictionaryを作成して安全に処理
        var safePosFilePaths = new Dictionary<string, string>(
            _lastPosFilePaths ?? new Dictionary<string, string>(),
            StringComparer.OrdinalIgnoreCase);

        try
        {
            List<int> fixedPointNos = new();

            // 固定点選択ダイアログを表示（複数選択可能）
            var groupedResults = displayResults
                .GroupBy(r => r.FileName)
                .Select(g => g.First())
                .ToList();
            // groupedResults keeps the first result for each FileName in first-seen order. The
            // point numbers the dialogs return are 1-based positions in this list, which is why
            // later code indexes groupedResults[no - 1].
            var fixedPointDialog = new FixedPointSelectionDialog(groupedResults) { Owner = this };

            // 前回の選択を復元
            if (_lastFixedPointNos.Any())
                fixedPointDialog.SetInitialSelection(_lastFixedPointNos);

            // Cancelling the first dialog returns before any stored selection changes.
            if (fixedPointDialog.ShowDialog() != true)
                return;

            // The selection is saved before the next dialogs open, so cancelling a later dialog
            // still restores this choice next time.
            _lastFixedPointNos = fixedPointDialog.SelectedPointNos;
            fixedPointNos = fixedPointDialog.SelectedPointNos;

            // カスタム基線構成ダイアログを表示
            var baselineRouteDialog = new BaselineRouteDialog(
                groupedResults.Select((r, i) => (r.FileName, fixedPointNos.Contains(i + 1))).ToList(),
                _lastBaselineRoute
            ) { Owner = this };
            // The route dialog gets each point's name with a flag saying whether it was selected
            // as fixed, plus the previously saved route as its starting state.
            if (baselineRouteDialog.ShowDialog() != true) return;

            _lastBaselineRoute = baselineRouteDialog.Result;

            // 固定点設定ダイアログ（各固定点の座標・精度設定）
            var fixedSettingDialog = new FixedPointSettingDialog(
                fixedPointNos.Select(no => new FixedPointSetting
                {
                    PointNo = no,
                    PointName = groupedResults[no - 1].FileName,
                    Source = CoordinateSource.PosFile,
                    PosLat = groupedResults[no - 1].Lat == "-" ? 0 : double.Parse(groupedResults[no - 1].Lat),
                    PosLon = groupedResults[no - 1].Lon == "-" ? 0 : double.Parse(groupedResults[no - 1].Lon),
                    PosHeight = groupedResults[no - 1].Hgt == "-" ? 0 : double.Parse(groupedResults[no - 1].Hgt)
                }).ToList()) { Owner = this };

            // The setting dialog was seeded with coordinates from the grouped results, with "-"
            // replaced by 0. Cancelling here keeps the route and selection that were already
            // saved.
            if (fixedSettingDialog.ShowDialog() != true)
                return;

            _lastFixedSettings = fixedSettingDialog.ResultSettings;

            // カスタム構成が選択されている場合、posFilePathsをその構成に合わせて再構築
            Dictionary<string, string> activePosFilePaths = safePosFilePaths;
            string routeStatus = "";
            // Only a manual route rebuilds the paths; in auto mode the full case-insensitive copy
            // is used unchanged.
            if (_lastBaselineRoute != null && !_lastBaselineRoute.IsAutoMode)
            {
                var newPosPaths = new Dictionary<string, string>();
                foreach (var (fromPt, toPt) in _lastBaselineRoute.Baselines)
                {
                    // For the route baseline ("A", "B") the keys are "A→B" and "B→A". A direct
                    // path under either spelling is copied under that spelling.
                    string compositeKey = $"{fromPt}→{toPt}";
                    string reverseKey = $"{toPt}→{fromPt}";

                    if (safePosFilePaths.TryGetValue(compositeKey, out var posAB))
                    {
                        newPosPaths[compositeKey] = posAB;
                    }
                    else if (safePosFilePaths.TryGetValue(reverseKey, out var posBA))
                    {
                        newPosPaths[reverseKey] = posBA;
                    }

                    // 間接ルート（マルチホップ）で端点を含むキーを引き継ぐ
                    var matchingKeys = safePosFilePaths.Keys
                        .Where(k => k.StartsWith(toPt + "|") || k.StartsWith(fromPt + "|"))
                        // 両端が同じセッションで観測されたキーだけ
                        .Where(k => safePosFilePaths.ContainsKey(toPt + k.Substring(k.IndexOf('|'))) &&
                                    safePosFilePaths.ContainsKey(fromPt + k.Substring(k.IndexOf('|'))))
                        .ToList();
                    // Example: with keys "A|S1" and "B|S1", both ends were seen in suffix "|S1".
                    // The to-point's path "B|S1" is stored as "A→B|S1" and the from-point's path
                    // "A|S1" as "B→A|S1". A suffix found for only one end is not copied.
                    foreach (var sKey in matchingKeys)
                    {
                        string suffix = sKey.Substring(sKey.IndexOf('|'));
                        string newKey = sKey.StartsWith(toPt + "|") ? (compositeKey + suffix) : (reverseKey + suffix);
                        newPosPaths[newKey] = safePosFilePaths[sKey];
                    }

                    // この基線に属するマルチホップ途中のPOSも含める
                    foreach (var allKey in safePosFilePaths.Keys.Where(k => k.StartsWith(compositeKey + "|") || k.StartsWith(reverseKey + "|")))
                    {
                        // Keys already built as "A→B|…" or "B→A|…" are copied unchanged. Writes to
                        // the same key overwrite earlier ones, so the last assignment wins.
                        newPosPaths[allKey] = safePosFilePaths[allKey];
                    }
                }

                // Points that are not an endpoint of any route baseline are then dropped from
                // groupedResults. This happens after the dialogs, so the point numbers they used
                // are unaffected. The count shown in the status is the number of collected path
                // entries, which can exceed the number of route baselines.
                activePosFilePaths = newPosPaths;
                // カスタム構成の網はその経路上の点だけで作る（経路外の点は基線を持たない）
                groupedResults = groupedResults
                    .Where(r => _lastBaselineRoute.Baselines.Any(b => b.From == r.FileName || b.To == r.FileName))
                    .ToList();

                // ステータス表示にカスタム基線構成を付加
                routeStatus = $"\nカスタム基線構成: {activePosFilePaths.Count}本 " +
                    $"({string.Join(", ", _lastBaselineRoute.Baselines.Select(b => $"{b.From}→{b.To}"))})";
            }

            // 網図を構築
            TxtStatus.Text = "網図を構築中...";
            // The builder receives the possibly narrowed point list, the matching path map, and
            // the fixed-point coordinates and accuracies from the setting dialog.
            var graph = NetworkGraphBuilder.BuildFromAnalysisResults(
                groupedResults,
                activePosFilePaths,   // ← カスタム構成の場合はカスタムパスを使用
                _lastFixedSettings);  // ← 固定点設定（座標・精度）を渡す

            _lastNetworkGraph = graph;
            // A preparation report belongs to the previous graph, so it is cleared whenever a new
            // graph is built.
            _lastPreparationReport = null; // 網図解析時は準備レポートはnullにリセット

            // 網図解析ウィンドウを開く
            _networkAnalysisWindow = new NetworkAnalysisWindow(_lastNetworkGraph);
            // The completion callback is attached before Show, so it is in place as soon as the
            // window can be used.
            _networkAnalysisWindow.OnAdjustmentCompleted = OnNetworkAdjustmentCompleted;
            _networkAnalysisWindow.Show();

            TxtStatus.Text = $"網図解析ウィンドウを開きました（固定点{fixedPointNos.Count}点）" + routeStatus;
        }
        catch (Exception ex)
        {
            // Any exception from the dialogs, parsing or graph building ends here. Stored fields
            // set before the failure keep their new values.
            MessageBox.Show($"網図解析中にエラーが発生しました:\n\n{ex.Message}",
                "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            TxtStatus.Text = "網図解析エラー";
        }
    }

    /// <summary>
    /// 調整準備機能を実行
    /// </summary>
    private void ExecuteAdjustmentPreparation()
    {
        // Relies on the graph stored by the network-analysis click handler.
        if (_lastNetworkGraph == null)
        {
            MessageBox.Show("先に網図解析を実行してください", "エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            TxtStatus.Text = "調整準備を実行中...";

            // 選択された固定点を取得
            var fixedPointIds = _lastNetworkGraph.Points
                .Where(p => p.IsFixed)
                .Select(p => p.Id)
                .ToList();

            // Fixed points are read from the graph's IsFixed flags instead of the dialog
            // selection, so they match what the builder actually marked.
            if (fixedPointIds.Count == 0)
            {
                MessageBox.Show("固定点が設定されていません。\n先に「網図解析」で固定点を選択してください。",
                    "エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 調整準備を実行
            var prepReport = AdjustmentPreparationService.PrepareForAdjustment(
                _lastNetworkGraph,
                fixedPointIds,
                SelectionStrategy.AllBaselines);

            // 結果を保存
            _lastPreparationReport = prepReport;

            // 結果表示
            if (prepReport.IsReadyForAdjustment)
            {
                // The report is stored even when it is not ready. Diagnostics run only for a ready
                // report, and warnings appear only when it is not healthy.
                ShowPreparationSuccess(prepReport);
                
                // 診断結果も表示
                var diagnostic = AdjustmentPreparationService.DiagnosePreparation(prepReport);
                if (!diagnostic.IsHealthy)
                {
                    ShowDiagnosticWarnings(diagnostic);
                }
            }
            else
            {
                // A report that is not ready shows its errors, and the status below reports
                // failure.
                ShowPreparationErrors(prepReport);
            }

            TxtStatus.Text = prepReport.IsReadyForAdjustment ? "調整準備完了" : "調整準備失敗";
        }
        catch (Exception ex)
        {
            MessageBox.Show($"調整準備中にエラーが発生しました:\n\n{ex.Message}",
                "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            TxtStatus.Text = "エラー発生";
        }
    }

    /// <summary>
    /// 基線品質評価レポートを表示
    /// </summary>
    private void ShowBaselineQualityReport()
    {
        // Relies on the graph stored by the network-analysis click handler.
        if (_lastNetworkGraph == null)
        {
            MessageBox.Show("先に網図解析を実行してください", "エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        
        try
        {
            // 品質評価
            var qualityResults = BaselineQualityAnalyzer.AnalyzeAllBaselines(_lastNetworkGraph);
            // The summary supplies the totals and the quality distribution; the per-baseline list
            // below supplies the abnormal details.
            var summary = BaselineQualityAnalyzer.GetQualitySummary(qualityResults);
            
            // レポート生成
            var report = new StringBuilder();
            report.AppendLine("=== 基線品質評価レポート ===");
            report.AppendLine();
            report.AppendLine($"総基線数: {summary.TotalBaselines}");
            report.AppendLine($"平均Fix率: {summary.AverageFixRate:F1}%");
            report.AppendLine($"平均残差: {summary.AverageResidual:F4}m");
            report.AppendLine();
            report.AppendLine("【品質分布】");
            report.AppendLine($"優良 (95%以上): {summary.ExcellentCount} 本");
            report.AppendLine($"良好 (80-95%): {summary.GoodCount} 本");
            report.AppendLine($"普通 (60-80%): {summary.FairCount} 本");
            report.AppendLine($"不良 (60%未満): {summary.PoorCount} 本");
            report.AppendLine($"異常: {summary.AbnormalCount} 本 ({summary.AbnormalRate:F1}%)");
            
            // Details list at most five abnormal baselines. With 8 abnormal, five are shown and
            // the last line reads "他 3 本".
            if (summary.AbnormalCount > 0)
            {
                report.AppendLine();
                report.AppendLine("【異常基線の詳細】");
                foreach (var abnormal in qualityResults.Where(q => q.IsAbnormal).Take(5))
                {
                    report.AppendLine($"{abnormal.FromPointName} → {abnormal.ToPointName}");
                    report.AppendLine($"  Fix率: {abnormal.FixRate:F1}%");
                    foreach (var reason in abnormal.AbnormalReasons)
                    {
                        report.AppendLine($"  - {reason}");
                    }
                }
                if (summary.AbnormalCount > 5)
                {
                    report.AppendLine($"  ... 他 {summary.AbnormalCount - 5} 本");
                }
            }
            
            // The report is shown in a message box only; nothing is saved.
            MessageBox.Show(report.ToString(), "基線品質評価",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"品質評価中にエラーが発生しました:\n\n{ex.Message}",
                "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// 基線選択戦略の比較分析を表示
    /// </summary>
    private void CompareSelectionStrategies(QualityThresholds? thresholds = null)
    {
        // Relies on the graph stored by the network-analysis click handler.
        if (_lastNetworkGraph == null)
        {
            MessageBox.Show("先に網図解析を実行してください", "エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // A null argument falls back to a default QualityThresholds instance.
        thresholds ??= new QualityThresholds(); // デフォルト値を適用

        try
        {
            // 閾値を適用して品質評価
            var qualityResults = BaselineQualityAnalyzer.AnalyzeAllBaselines(
                _lastNetworkGraph, thresholds);

            // 4つの戦略で選択
            var strategies = new[]
            {
                SelectionStrategy.MinimumSpanningTree,
                SelectionStrategy.QualityBased,
                SelectionStrategy.RedundancyBased,
                SelectionStrategy.Hybrid
            };

            var report = new StringBuilder();
            report.AppendLine("=== 基線選択戦略の比較 ===");
            report.AppendLine();
            // ResidualThreshold is multiplied by 100 for display in centimetres, so 0.03 prints as
            // "3.0cm".
            report.AppendLine($"総基線数: {_lastNetworkGraph.Baselines.Count}");

            // 閾値情報を表示
            report.AppendLine($"【適用閾値】残差: {thresholds.ResidualThreshold * 100:F1}cm" +
                              $"  Fix率下限: {thresholds.FixRateThreshold:F0}%");
            report.AppendLine();

            // 品質サマリー
            var summary = BaselineQualityAnalyzer.GetQualitySummary(qualityResults);
            report.AppendLine($"品質評価結果:  優良:{summary.ExcellentCount}  良好:{summary.GoodCount}  普通:{summary.FairCount}  不良:{summary.PoorCount}  異常:{summary.AbnormalCount}");
            report.AppendLine();

            foreach (var strategy in strategies)
            {
                // Every strategy is run against the same graph and the same quality results, so
                // the report differs only by strategy.
                var result = BaselineSelectionOptimizer.SelectBaselines(
                    _lastNetworkGraph, qualityResults, strategy);

                report.AppendLine($"【{GetStrategyName(strategy)}】");
                report.AppendLine($"  選択基線: {result.SelectedCount} 本");
                report.AppendLine($"  除外基線: {result.RejectedCount} 本");
                report.AppendLine($"  平均Fix率: {result.AverageFixRate:F1}%");
                report.AppendLine($"  理由: {result.SelectionReason}");
                report.AppendLine();
            }

            MessageBox.Show(report.ToString(), "最適解選択",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"最適解選択中にエラーが発生しました:\n\n{ex.Message}",
                "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// 戦略の日本語名を取得
    /// </summary>
    private string GetStrategyName(SelectionStrategy strategy)
    {
        // Unlisted enum values fall back to their enum name.
        return strategy switch
        {
            SelectionStrategy.MinimumSpanningTree => "最小全域木",
            SelectionStrategy.QualityBased => "品質優先",
            SelectionStrategy.RedundancyBased => "冗長度確保",
            SelectionStrategy.Hybrid => "ハイブリッド（推奨）",
            _ => strategy.ToString()
        };
    }
}
