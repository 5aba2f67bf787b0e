/*
 * Turns observation sessions into baseline pairs and runs each pair through RINEX preparation and
 * the external rnx2rtkp solver. It reads the solver's .pos and .stat output back into the same
 * BaselineEntry objects, checks session input, and assembles the solved baselines into a
 * NetworkGraph. The expected order is Validate, then GenerateBaselines, then RunAnalysisAsync,
 * then BuildNetworkGraph. RunAnalysisAsync changes the entries in place: Status, DX/DY/DZ, sigmas,
 * ratios and epoch lists. BuildNetworkGraph makes edges only from entries whose DX/DY/DZ were set.
 * The class holds no instance state, and the .pos reader and the graph builder share the WGS-84
 * constants and LlhToXyz, so a known point gets the same ECEF values in both.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using BaselineSolver.Enums;
using BaselineSolver.Models;

namespace BaselineSolver.Services;

/// <summary>
/// RTK 2点観測（基準局＋移動局）のデータ処理パイプライン。
/// セッション設定 → 基線解析 → 網平均 の全ステップを担う。
/// </summary>
public class DualUbxSessionService
{
    // ── セッション設定 ────────────────────────────────────────────────────

    /// <summary>登録済みセッションの組合せから基線リストを生成する。</summary>
    public List<BaselineEntry> GenerateBaselines(IEnumerable<ObservationSession> sessions)
    {
        // Each session contributes every unordered pair of its points once, so n points yield
        // n(n-1)/2 entries; for example, points A, B, C give A-B, A-C and B-C. Pairs never cross
        // sessions, and a session with fewer than two points adds nothing.
        var result = new List<BaselineEntry>();
        foreach (var session in sessions)
        {
            // The points are copied to a list so the nested loops can index them by position.
            var points = session.Points.ToList();
            for (int i = 0; i < points.Count; i++)
            {
                // j starts at i+1, so a point is never paired with itself and no pair appears in
                // both directions.
                for (int j = i + 1; j < points.Count; j++)
                {
                    var from = points[i];
                    var to   = points[j];
                    // 基準点（IsKnown=true）が始点になるよう向きを補正する
                    if (!from.IsKnown && to.IsKnown)
                        (from, to) = (to, from);

                    // When both points are known or both are unknown, list order is kept and From
                    // is the earlier point. The entry carries every per-point setting that the
                    // analysis needs, so later steps read only the entry and not the session.
                    result.Add(new BaselineEntry
                    {
                        FromPoint              = from.PointName,
                        ToPoint                = to.PointName,
                        SessionName            = session.SessionName,
                        FromUbxPath            = from.UbxFilePath,
                        ToUbxPath              = to.UbxFilePath,
                        FromIsKnown            = from.IsKnown,
                        ToIsKnown              = to.IsKnown,
                        FromLatitude           = from.Latitude,
                        FromLongitude          = from.Longitude,
                        FromEllipsoidalHeight  = from.EllipsoidalHeight,
                        ToLatitude             = to.Latitude,
                        ToLongitude            = to.Longitude,
                        ToEllipsoidalHeight    = to.EllipsoidalHeight,
                        FromDataSourceType     = from.DataSourceType,
                        ToDataSourceType       = to.DataSourceType,
                        FromRinexObsPath       = from.RinexObsPath,
                        FromRinexNavPath       = from.RinexNavPath,
                        ToRinexObsPath         = to.RinexObsPath,
                        ToRinexNavPath         = to.RinexNavPath,
                        FromAntennaType        = from.AntennaType,
                        FromAntennaDome        = from.AntennaDome,
                        FromAntennaHeight      = from.AntennaHeight,
                        ToAntennaType          = to.AntennaType,
                        ToAntennaDome          = to.AntennaDome,
                        ToAntennaHeight        = to.AntennaHeight,
                        FromAnalysisStartTime  = from.AnalysisStartTime,
                        FromAnalysisEndTime    = from.AnalysisEndTime,
                        ToAnalysisStartTime    = to.AnalysisStartTime,
                        ToAnalysisEndTime      = to.AnalysisEndTime,
                    });
                }
            }
        }
        return result;
    }

    // ── 基線解析 ──────────────────────────────────────────────────────────

    /// <summary>
    /// 各基線に対して UBX変換 → rnx2rtkp計算を実行する。
    /// 進捗は (完了数, 合計数) で IProgress に報告する。
    /// </summary>
    public async Task RunAnalysisAsync(
        IList<BaselineEntry> baselines,
        Rnx2RtkpSettings settings,
        string rnx2rtkpExe,
        IProgress<(int Done, int Total)>? progress = null,
        CancellationToken ct = default)
    {
        // Entries are processed one at a time in list order, and each entry's conversion and
        // solver run finish before the next entry starts.
        int total = baselines.Count;
        int idx   = 0;

        while (idx < total)
        {
            // This is checked before each entry, so a cancel requested between entries stops the
            // loop before the next one is touched.
            ct.ThrowIfCancellationRequested();

            var entry = baselines[idx];
            // Status is written on the caller's entry object, so anything that shows these entries
            // sees per-row progress.
            entry.Status = "処理中";
            try
            {
                await ProcessBaselineAsync(entry, settings, rnx2rtkpExe, ct);
                entry.Status = "完了";
            }
            catch (OperationCanceledException)
            {
                // A cancelled entry is reset to unprocessed and the exception is rethrown, so the
                // run stops and later entries keep whatever status they had.
                entry.Status = "未処理";
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is recorded on this entry only and the loop moves on, so one
                // bad baseline does not end the batch.
                entry.Status = $"エラー: {ex.Message}";
            }

            // Progress is reported after success and error alike, so Done counts attempted
            // entries; with 5 entries the reports run from (1,5) to (5,5).
            progress?.Report((idx + 1, total));
            idx++;
        }
    }

    /// <summary>
    /// Prepares RINEX for both ends, writes a solver config, runs rnx2rtkp, then reads .pos and
    /// .stat into the entry. A new conversion service is made for each baseline and is disposed in
    /// the finally block, whether the steps succeed or throw.
    /// </summary>
    private async Task ProcessBaselineAsync(
        BaselineEntry entry,
        Rnx2RtkpSettings settings,
        string rnx2rtkpExe,
        CancellationToken ct)
    {
        // The paths below are built from this instance's SessionRootDir, so both points must be
        // prepared through this same instance.
        var convService = new UbxConversionService();
        try
        {
            // ① from / to 各点を RINEX OBS + NAV に変換（点データソース種別による分岐）
            if (entry.FromDataSourceType == PointDataSourceType.Rinex)
                await convService.PreparePointFromRinexAsync(entry.FromRinexObsPath, entry.FromRinexNavPath, entry.FromPoint, ct);
            else
                await convService.PreparePointAsync(entry.FromUbxPath, entry.FromPoint, entry.FromDataSourceType, entry.FromAnalysisStartTime, entry.FromAnalysisEndTime, ct);

            // The To point is prepared the same way into the same root directory, under its own
            // point name.
            if (entry.ToDataSourceType == PointDataSourceType.Rinex)
                await convService.PreparePointFromRinexAsync(entry.ToRinexObsPath, entry.ToRinexNavPath, entry.ToPoint, ct);
            else
                await convService.PreparePointAsync(entry.ToUbxPath, entry.ToPoint, entry.ToDataSourceType, entry.ToAnalysisStartTime, entry.ToAnalysisEndTime, ct);

            string rootDir  = convService.SessionRootDir;
            // Both ends are read under the fixed file name rover.obs in project/<point>. The From
            // point's files act as the base input, and only its nav file is passed to the solver.
            string baseObs  = Path.Combine(rootDir, "project", entry.FromPoint, "rover.obs");
            string baseNav  = Path.Combine(rootDir, "project", entry.FromPoint, "rover.nav");
            string roverObs = Path.Combine(rootDir, "project", entry.ToPoint,   "rover.obs");

            // ② rnx2rtkp 設定を構築
            var baseSettings = settings.Clone();
            // XYZ output is what ParsePosFile expects: it averages columns 2 to 4 as ECEF metres
            // and then subtracts a reference XYZ.
            baseSettings.OutSolFormat = "xyz";   // .pos を XYZ（ECEF直交座標）形式で出力

            // 基準局の既知座標（緯度・経度・楕円体高）を基線コンフへ注入
            if (entry.FromIsKnown
                && entry.FromLatitude is { } fLat
                && entry.FromLongitude is { } fLon
                && entry.FromEllipsoidalHeight is { } fH)
            {
                // The base is fixed only when the From point is known and all three coordinates
                // are set. Otherwise the base settings from the caller's settings object are left
                // as they are.
                baseSettings.BaseStationType = BaselineSolver.Enums.BaseStationType.Fixed;
                baseSettings.BasePosType     = BaselineSolver.Enums.BasePosType.LLH;
                baseSettings.BasePos1        = fLat;
                baseSettings.BasePos2        = fLon;
                baseSettings.BasePos3        = fH;
            }

            // アンテナ設定を基線コンフへ注入（入力がある場合のみ上書き）
            if (!string.IsNullOrWhiteSpace(entry.FromAntennaType))
            {
                // Antenna fields are overridden only when a type is given. A blank dome becomes
                // "NONE", and the antenna height goes into the up offset.
                baseSettings.BaseAntType  = entry.FromAntennaType;
                baseSettings.BaseDome     = string.IsNullOrWhiteSpace(entry.FromAntennaDome) ? "NONE" : entry.FromAntennaDome;
                baseSettings.BaseAntDeltaU = entry.FromAntennaHeight;
            }
            if (!string.IsNullOrWhiteSpace(entry.ToAntennaType))
            {
                // The To point follows the same rule, written into the rover antenna fields.
                baseSettings.RoverAntType  = entry.ToAntennaType;
                baseSettings.RoverDome     = string.IsNullOrWhiteSpace(entry.ToAntennaDome) ? "NONE" : entry.ToAntennaDome;
                baseSettings.RoverAntDeltaU = entry.ToAntennaHeight;
            }

            string confText = Rnx2RtkpConfBuilder.Build(baseSettings);
            // File names combine the session, From and To names, so each baseline in one root
            // directory gets its own config and output. Running the same pair again overwrites
            // them.
            string confPath = Path.Combine(rootDir, $"{entry.SessionName}_{entry.FromPoint}_{entry.ToPoint}.conf");
            await File.WriteAllTextAsync(confPath, confText, ct);

            // ③ rnx2rtkp 実行
            string outputPos = Path.Combine(rootDir, $"{entry.SessionName}_{entry.FromPoint}_{entry.ToPoint}.pos");
            // The rover observation is passed first, then the base observation, then the
            // navigation file; this order puts the To point as rover and the From point as base.
            await RunRnx2RtkpAsync(rnx2rtkpExe, confPath, roverObs, baseObs, baseNav, outputPos, ct);

            // ④ .pos ファイルから主要統計量を抜き出して BaselineEntry に書き戻す
            ParsePosFile(outputPos, entry);

            // ⑤ .stat ファイルから時系列データを読み込んで BaselineEntry に保存する
            ParseStatFile(outputPos + ".stat", entry);
        }
        finally
        {
            // This runs even when a step throws, so the error reaches RunAnalysisAsync only after
            // the service has been released.
            convService.Dispose();
        }
    }

    /// <summary>
    /// Runs the solver as a windowless child process and waits for it. Standard error is collected
    /// for the failure message, and standard output is read and thrown away.
    /// </summary>
    private static async Task RunRnx2RtkpAsync(
        string exePath,
        string confPath,
        string roverObs,
        string baseObs,
        string baseNav,
        string outputPos,
        CancellationToken ct)
    {
        var psi = new ProcessStartInfo
        {
            FileName        = exePath,
            UseShellExecute = false,
            CreateNoWindow  = true,
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
        };
        // Going through ArgumentList passes each path as one argument, spaces included, without
        // manual quoting.
        foreach (var arg in new[] { "-k", confPath, "-o", outputPos, roverObs, baseObs, baseNav })
            psi.ArgumentList.Add(arg);

        using var proc = new Process { StartInfo = psi };
        var sbErr = new StringBuilder();
        // Both redirected streams are read asynchronously, so the child process cannot stall on a
        // full output pipe.
        proc.OutputDataReceived += (_, e) => { };
        proc.ErrorDataReceived  += (_, e) => { if (e.Data != null) sbErr.AppendLine(e.Data); };

        // Start must come before BeginOutputReadLine and BeginErrorReadLine, which need a running
        // process.
        proc.Start();
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();

        // Cancellation ends this wait with an OperationCanceledException after killing the
        // process.
        try { await proc.WaitForExitAsync(ct); }
        catch (OperationCanceledException) { proc.Kill(entireProcessTree: true); throw; }

        // A non-zero exit becomes an exception labelled with the config name, which
        // RunAnalysisAsync stores as this entry's error status.
        if (proc.ExitCode != 0)
            throw new InvalidOperationException(
                $"rnx2rtkp失敗 [{EntryLabel(confPath)}]\n{sbErr}");
    }

    /// <summary>
    /// Strips the directory and the extension; for example, "S1_A_B.conf" gives "S1_A_B".
    /// </summary>
    private static string EntryLabel(string confPath) =>
        Path.GetFileNameWithoutExtension(confPath);

    // ── .pos ファイルパース ────────────────────────────────────────────────

    /// <summary>
    /// .pos ファイルを読み込んで基線ベクトル・標準偏差・Ratio を BaselineEntry に書き戻す。
    ///
    /// .pos 座標形式の取り扱い:
    ///   "xyz" 指定時 … ECEF（厳密な直交座標）X/Y/Z [m]
    ///
    /// 代表値の計算:
    ///   X/Y/Z 方向の符号付き平均をとり、固定基準点の XYZ を差し引くことで
    ///   設計図 DX=dX12=X2-X1 の符号定義に準拠した値を得る。
    ///   基準点が未設定の場合は .pos ヘッダの基準局座標（ref pos）を差し引く。
    /// </summary>
    private static void ParsePosFile(string posPath, BaselineEntry entry)
    {
        // When the .pos file is missing, DX/DY/DZ, the sigmas and Ratio keep their previous
        // values.
        if (!File.Exists(posPath)) return;

        // ── 基準点の既知 XYZ を事前計算（DX/DY/DZ のオフセット差し引き用）──
        double? refX = null, refY = null, refZ = null;
        // A known base's own coordinates take priority. Because refX is already set, the "% ref
        // pos" header below is then ignored.
        if (entry.FromIsKnown
            && entry.FromLatitude is { } bLat
            && entry.FromLongitude is { } bLon
            && entry.FromEllipsoidalHeight is { } bH)
        {
            var (bx, by, bz) = LlhToXyz(bLat, bLon, bH);
            refX = bx; refY = by; refZ = bz;
        }

        double sumX = 0, sumY = 0, sumZ = 0;
        double sumSigX = 0, sumSigY = 0, sumSigZ = 0;
        int fixCount = 0;
        double maxRatio = 0;

        foreach (var line in File.ReadLines(posPath))
        {
            // 基準点が未設定なら、rnx2rtkp が使った基準局座標（ヘッダの "% ref pos : x y z"）を差し引く
            if (refX == null && line.StartsWith("% ref pos"))
            {
                // Takes the text after the first colon, split on spaces; "% ref pos : 10.0 20.0
                // 30.0" gives refX=10, refY=20, refZ=30. A token that is not a number throws, and
                // RunAnalysisAsync records that as this entry's error.
                var v = line[(line.IndexOf(':') + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Select(t => double.Parse(t, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                if (v.Length >= 3) (refX, refY, refZ) = (v[0], v[1], v[2]);
            }
            // Header and blank lines are skipped only after the ref pos check, so that header line
            // is still read.
            if (line.StartsWith('%') || string.IsNullOrWhiteSpace(line)) continue;

            // .pos カラム（0始まり）:
            //  0=日付 1=時刻 2=X/Lat 3=Y/Lon 4=Z/H 5=Q 6=ns
            //  7=sdx/adct 8=sdy/bdct 9=sdz/cdct
            // 10=sdxy 11=sdyz 12=sdzx 13=age 14=ratio
            var cols = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // Rows with fewer than 10 columns have no sigma fields and are skipped.
            if (cols.Length < 10) continue;
            // Only epochs with Q=1 enter the means, sigmas and ratio. Rows with any other quality
            // are skipped entirely.
            if (!int.TryParse(cols[5], out int q) || q != 1) continue; // 固定解のみ

            if (!double.TryParse(cols[2], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double x)) continue;
            if (!double.TryParse(cols[3], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double y)) continue;
            if (!double.TryParse(cols[4], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double z)) continue;

            // A row counts only once all three coordinates parse. Sigma or ratio fields that fail
            // to parse add nothing, but the row still counts.
            sumX += x; sumY += y; sumZ += z;
            fixCount++;

            if (cols.Length > 9  && double.TryParse(cols[7], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double sx)) sumSigX += sx;
            if (cols.Length > 9  && double.TryParse(cols[8], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double sy)) sumSigY += sy;
            if (cols.Length > 9  && double.TryParse(cols[9], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double sz)) sumSigZ += sz;
            // The ratio is read only when there are at least 15 columns. It keeps the maximum over
            // fixed epochs and stays 0 if no such epoch has one.
            if (cols.Length > 14 && double.TryParse(cols[14], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double ratio) && ratio > maxRatio)
                maxRatio = ratio;
        }

        // With no fixed epoch the entry keeps its earlier DX/DY/DZ, and BuildNetworkGraph makes no
        // edge for an entry whose values were never set.
        if (fixCount == 0) return;

        // These are plain means over fixed epochs; X values of 10.0, 10.2 and 10.4 give meanX =
        // 10.2.
        double meanX = sumX / fixCount;
        double meanY = sumY / fixCount;
        double meanZ = sumZ / fixCount;

        // 基準点の既知 XYZ で符号付き差をとり、設計図の DX=X2-X1/DY/DZ 定義に合わせる
        // （基準点が未設定の場合は .pos ヘッダの基準局座標との差になる）
        if (refX.HasValue)
        {
            // Both places that set refX also set refY and refZ, so the null-forgiving reads below
            // always have values.
            entry.DX = meanX - refX.Value;
            entry.DY = meanY - refY!.Value;
            entry.DZ = meanZ - refZ!.Value;
        }
        else
        {
            // Neither a known base nor a "% ref pos" header line: these hold absolute ECEF
            // coordinates and not a vector.
            entry.DX = meanX;
            entry.DY = meanY;
            entry.DZ = meanZ;
        }

        // Each sigma is the mean per-epoch sd divided by the square root of the fixed count; 4
        // epochs with sdx 0.004 give 0.016/4/2 = 0.002 m.
        entry.SigmaX = sumSigX / fixCount / Math.Sqrt(fixCount);
        entry.SigmaY = sumSigY / fixCount / Math.Sqrt(fixCount);
        entry.SigmaZ = sumSigZ / fixCount / Math.Sqrt(fixCount);
        // Ratio is the maximum over fixed epochs; ParseStatFile separately writes MeanRatio and
        // MinRatioAtFix.
        entry.Ratio  = maxRatio;
    }

    /// <summary>
    /// rnx2rtkp の .stat ファイルと .pos ファイルを解析して
    /// BaselineEntry の統計プロパティ（固定率・平均 Ratio 等）とサブタブ用データを更新する。
    /// </summary>
    private static void ParseStatFile(string statPath, BaselineEntry entry)
    {
        // .pos から時刻付きエポックデータを読む（サブタブ①・④で使用）
        var posRecords  = ParsePosEpochs(statPath.Substring(0, statPath.Length - ".stat".Length));
        // .stat の $SAT レコードのみ読む（$POS は .pos に同時刻データがあるため省略）
        var satRecords  = new List<Analysis.SatStatRecord>();
        // The .pos path above comes from cutting ".stat" off the end of statPath, which
        // ProcessBaselineAsync builds as outputPos + ".stat". A missing .stat gives an empty
        // satellite list, while epoch statistics still come from .pos.
        if (File.Exists(statPath))
        {
            foreach (var line in File.ReadLines(statPath))
            {
                if (line.StartsWith("$SAT,"))
                {
                    // $SAT lines that fail to parse are dropped without a message.
                    var r = TryParseSatStat(line);
                    if (r != null) satRecords.Add(r);
                }
            }
        }

        // Both lists are assigned even when empty, replacing any earlier lists on the entry.
        entry.PosStatRecords = posRecords;
        entry.SatStatRecords = satRecords;

        // With no epochs, counts and rates keep their old values. Returning here also keeps the
        // division and Average below away from an empty sequence.
        if (posRecords.Count == 0) return;

        // Q=1 counts as fixed and Q=2 as float. Any other quality counts only toward TotalEpochs.
        var fixedRecs = posRecords.Where(r => r.Q == 1).ToList();
        var floatRecs = posRecords.Where(r => r.Q == 2).ToList();

        entry.TotalEpochs   = posRecords.Count;
        entry.FixEpochs     = fixedRecs.Count;
        entry.FloatEpochs   = floatRecs.Count;
        // 120 epochs with 90 fixed give FixRate 0.75. It stays a 0..1 fraction here, and
        // BuildNetworkGraph scales it to percent.
        entry.FixRate       = (double)fixedRecs.Count / posRecords.Count;
        // MeanRatio averages over every epoch, float ones included. MinRatioAtFix looks only at
        // fixed epochs and is 0 when there are none.
        entry.MeanRatio     = posRecords.Average(r => r.Ratio);
        entry.MinRatioAtFix = fixedRecs.Count > 0 ? fixedRecs.Min(r => r.Ratio) : 0.0;
    }

    /// <summary>
    /// .pos ファイルの全エポックを PosStatRecord のリストとして返す。
    /// </summary>
    private static List<Analysis.PosStatRecord> ParsePosEpochs(string posPath)
    {
        // Keeps rows of every quality, unlike ParsePosFile. A row is skipped on a bad timestamp,
        // quality or sd column; a bad satellite count, age or ratio becomes 0.
        var result = new List<Analysis.PosStatRecord>();
        if (!File.Exists(posPath)) return result;

        foreach (var line in File.ReadLines(posPath))
        {
            if (line.StartsWith('%') || string.IsNullOrWhiteSpace(line)) continue;

            // .pos カラム（0始まり）:
            //  0=日付 1=時刻 2=Lat 3=Lon 4=Alt [m] 5=Q 6=ns
            //  7=sdn 8=sde 9=sdu 10=sdne 11=sdeu 12=sdun 13=age 14=ratio
            var cols = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // Requiring 15 columns means rows without a ratio column never reach the epoch list.
            if (cols.Length < 15) continue;

            // The date and time columns are joined with a space and parsed with the invariant
            // culture.
            if (!DateTime.TryParse(cols[0] + " " + cols[1],
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None,
                    out DateTime ts)) continue;
            if (!int.TryParse(cols[5], out int q)) continue;
            int ns  = int.TryParse(cols[6],  out int nsv) ? nsv : 0;

            if (!double.TryParse(cols[7],  System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double sdn)) continue;
            if (!double.TryParse(cols[8],  System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double sde)) continue;
            if (!double.TryParse(cols[9],  System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double sdu)) continue;
            double age   = double.TryParse(cols[13], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double a)  ? a  : 0.0;
            double ratio = double.TryParse(cols[14], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double rv) ? rv : 0.0;

            // X/Y/Z are left at 0 because positions are not stored per epoch here.
            result.Add(new Analysis.PosStatRecord(
                Epoch: ts,
                X: 0, Y: 0, Z: 0,
                Q: q, NumSat: ns,
                SdN: sdn, SdE: sde, SdU: sdu,
                Age: age, Ratio: ratio));
        }
        return result;
    }

    /// <summary>
    /// Maps a comma-separated $SAT line to a SatStatRecord by fixed field positions. Fewer than 17
    /// fields, or any parse failure, returns null. Arguments are not passed in field order: field
    /// 11 comes before field 12, and field 10 after it.
    /// </summary>
    private static Analysis.SatStatRecord? TryParseSatStat(string line)
    {
        var parts = line.Split(',');
        if (parts.Length < 17) return null;
        try
        {
            return new Analysis.SatStatRecord(
                GpsTimeToUtc(int.Parse(parts[1]),
                             double.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture)),
                parts[3],
                int.Parse(parts[4]),
                double.Parse(parts[5], System.Globalization.CultureInfo.InvariantCulture),
                double.Parse(parts[6], System.Globalization.CultureInfo.InvariantCulture),
                double.Parse(parts[7], System.Globalization.CultureInfo.InvariantCulture),
                double.Parse(parts[8], System.Globalization.CultureInfo.InvariantCulture),
                parts[9]  == "1",
                int.Parse(parts[11]),
                parts[12] == "1",
                double.Parse(parts[10], System.Globalization.CultureInfo.InvariantCulture),
                int.Parse(parts[13]),
                int.Parse(parts[14]));
        }
        catch { return null; }
    }

    /// <summary>
    /// Maps a $POS line by the layout in the comment below. Fields 8 to 10 go into SdN/SdE/SdU, Age
    /// and Ratio come from fields 14 and 15, and fields 11 to 13 are not read. Fewer than 16
    /// fields, or any parse failure, returns null.
    /// </summary>
    private static Analysis.PosStatRecord? TryParsePosStat(string line)
    {
        // $POS,<week>,<tow>,<x>,<y>,<z>,<posflag>,<ns>,<sdx>,<sdy>,<sdz>,<sdxy>,<sdyz>,<sdzx>,<vr>,<age>
        var parts = line.Split(',');
        if (parts.Length < 16) return null;
        try
        {
            return new Analysis.PosStatRecord(
                Epoch: GpsTimeToUtc(int.Parse(parts[1]),
                                        double.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture)),
                X: double.Parse(parts[3], System.Globalization.CultureInfo.InvariantCulture),
                Y: double.Parse(parts[4], System.Globalization.CultureInfo.InvariantCulture),
                Z: double.Parse(parts[5], System.Globalization.CultureInfo.InvariantCulture),
                Q:  int.Parse(parts[6]),
                NumSat: int.Parse(parts[7]),
                SdN: double.Parse(parts[8],  System.Globalization.CultureInfo.InvariantCulture),
                SdE: double.Parse(parts[9],  System.Globalization.CultureInfo.InvariantCulture),
                SdU: double.Parse(parts[10], System.Globalization.CultureInfo.InvariantCulture),
                Age: double.Parse(parts[14], System.Globalization.CultureInfo.InvariantCulture),
                Ratio: double.Parse(parts[15], System.Globalization.CultureInfo.InvariantCulture));
        }
        catch { return null; }
    }

    /// <summary>GPS週（1980/1/6起算）とTOW（秒）をUTC DateTimeへ変換する（閏秒18秒補正）。</summary>
    private static DateTime GpsTimeToUtc(int week, double tow)
    {
        // The same 18-second offset is applied for every week, so week 0 with tow 18 maps exactly
        // to this epoch instant.
        var epoch = new DateTime(1980, 1, 6, 0, 0, 0, DateTimeKind.Utc);
        return epoch.AddDays(week * 7).AddSeconds(tow - 18.0); // 18 = GPS-UTC閏秒差
    }

    /// <summary>
    /// A, F and E2 are shared by LlhToXyz and EcefToLlh, so the two conversions use the same
    /// ellipsoid.
    /// </summary>
    private const double A = 6378137.0;              // WGS-84 長半径 [m]
    private const double F = 1.0 / 298.257223563;    // WGS-84 扁平率
    /// <summary>
    /// Equal to F(2-F), about 0.00669.
    /// </summary>
    private const double E2 = 2 * F - F * F;         // 第一離心率の二乗

    /// <summary>WGS-84 LLH（度・メートル）→ ECEF（メートル）に変換する。</summary>
    private static (double X, double Y, double Z) LlhToXyz(double latDeg, double lonDeg, double h)
    {
        // Closed-form conversion from geodetic to ECEF coordinates; latitude 0, longitude 0,
        // height 0 gives (6378137, 0, 0).
        double lat = latDeg * Math.PI / 180.0;
        double lon = lonDeg * Math.PI / 180.0;

        double sinLat = Math.Sin(lat);
        double cosLat = Math.Cos(lat);
        double n      = A / Math.Sqrt(1 - E2 * sinLat * sinLat);  // 卯酉線曲率半径

        return (
            (n + h) * cosLat * Math.Cos(lon),
            (n + h) * cosLat * Math.Sin(lon),
            (n * (1 - E2) + h) * sinLat
        );
    }

    // ── セッション設定バリデーション ─────────────────────────────────────

    /// <summary>セッション一覧の入力値を検証し、エラーメッセージのリストを返す（空 = 問題なし）。</summary>
    public List<string> Validate(IEnumerable<ObservationSession> sessions)
    {
        // Collects every problem rather than stopping at the first. An empty session list returns
        // a single message at once.
        var errors = new List<string>();
        var list = sessions.ToList();

        if (!list.Any())
        {
            errors.Add("セッションが1つも登録されていません。");
            return errors;
        }

        foreach (var s in list)
        {
            // A session with fewer than two points gets one message, and its points are not
            // checked any further.
            if (s.Points.Count < 2)
            {
                errors.Add($"{s.SessionName}: 観測点が2点以上必要です。");
                continue;
            }

            foreach (var p in s.Points)
            {
                if (string.IsNullOrWhiteSpace(p.PointName))
                    errors.Add($"{s.SessionName}: 点名が未入力の行があります。");
                // A RINEX point needs both files to exist; any other source type needs its UBX
                // file.
                if (p.DataSourceType == PointDataSourceType.Rinex)
                {
                    if (string.IsNullOrWhiteSpace(p.RinexObsPath) || !File.Exists(p.RinexObsPath))
                        errors.Add($"{s.SessionName} / {p.PointName}: RINEX観測ファイル（.obs）が見つかりません。");
                    if (string.IsNullOrWhiteSpace(p.RinexNavPath) || !File.Exists(p.RinexNavPath))
                        errors.Add($"{s.SessionName} / {p.PointName}: RINEX航法ファイル（.nav）が見つかりません。");
                }
                else if (string.IsNullOrWhiteSpace(p.UbxFilePath) || !File.Exists(p.UbxFilePath))
                    errors.Add($"{s.SessionName} / {p.PointName}: UBXファイルが見つかりません。");
                // A known point needs all three coordinates. This is the same condition
                // ProcessBaselineAsync and BuildNetworkGraph test before using them.
                if (p.IsKnown && (p.Latitude == null || p.Longitude == null || p.EllipsoidalHeight == null))
                    errors.Add($"{s.SessionName} / {p.PointName}: 既知点の座標が未入力です。");
            }

            // Each duplicated name is reported once, however many times it repeats.
            var names = s.Points.GroupBy(p => p.PointName)
                                .Where(g => g.Count() > 1)
                                .Select(g => g.Key);
            foreach (var n in names)
                errors.Add($"{s.SessionName}: 点名 \"{n}\" が重複しています。");
        }

        return errors;
    }

    // ── 網平均 ────────────────────────────────────────────────────────────

    /// <summary>基線解析結果から NetworkGraph を構築する。</summary>
    public NetworkGraph BuildNetworkGraph(IList<BaselineEntry> baselines)
    {
        // Each distinct point name becomes one SurveyPoint, with ids from 1 in first-seen order.
        // Each entry with DX, DY and DZ all set becomes one edge. Free points then get estimated
        // coordinates, and points get display positions.
        var graph = new NetworkGraph();
        int nextPtId = 1;
        int nextBlId = 1;

        // 全点を抽出（重複は FromPoint 優先）
        var ptMap = new Dictionary<string, SurveyPoint>();
        foreach (var b in baselines)
        {
            // Points are matched by name across all sessions, so a name that appears in two
            // sessions is one point. Its fixed flag and coordinates come from the first entry that
            // names it.
            if (!ptMap.ContainsKey(b.FromPoint))
            {
                var pt = new SurveyPoint { Id = nextPtId++, Name = b.FromPoint, IsFixed = b.FromIsKnown };
                if (b.FromIsKnown && b.FromLatitude is { } fLat && b.FromLongitude is { } fLon && b.FromEllipsoidalHeight is { } fH)
                {
                    var (px, py, pz) = LlhToXyz(fLat, fLon, fH);
                    pt.X = px; pt.Y = py; pt.Z = pz;
                    pt.Lat = fLat; pt.Lon = fLon; pt.Height = fH;
                }
                ptMap[b.FromPoint] = pt;
                graph.Points.Add(pt);
            }
            if (!ptMap.ContainsKey(b.ToPoint))
            {
                var pt = new SurveyPoint { Id = nextPtId++, Name = b.ToPoint, IsFixed = b.ToIsKnown };
                if (b.ToIsKnown && b.ToLatitude is { } tLat && b.ToLongitude is { } tLon && b.ToEllipsoidalHeight is { } tH)
                {
                    var (px, py, pz) = LlhToXyz(tLat, tLon, tH);
                    pt.X = px; pt.Y = py; pt.Z = pz;
                    pt.Lat = tLat; pt.Lon = tLon; pt.Height = tH;
                }
                ptMap[b.ToPoint] = pt;
                graph.Points.Add(pt);
            }

            // 基線エッジ
            if (b.DX is { } dx && b.DY is { } dy && b.DZ is { } dz)
            {
                // For a 10 km baseline, uc = 0.003 + 10000 × 1e-6 = 0.013 m and sxx = 0.000169 m²,
                // with the same variance on all three axes. Entries without DX/DY/DZ add their
                // points but no edge.
                double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                // 仮定: 精度 σ = 3mm + 1ppm × L
                const double A_mm = 3.0;
                const double B_ppm = 1.0;
                double uc = A_mm / 1000.0 + len * B_ppm * 1e-6;
                double sxx = uc * uc;

                graph.Baselines.Add(new Baseline
                {
                    Id = nextBlId++,
                    FromPointId = ptMap[b.FromPoint].Id,
                    ToPointId = ptMap[b.ToPoint].Id,
                    DX = b.DX.Value, DY = b.DY.Value, DZ = b.DZ.Value,
                    Length = len,
                    FixRate = (b.FixRate ?? 0) * 100.0,   // BaselineEntry は 0..1、Baseline は %
                    Sxx = sxx, Syy = sxx, Szz = sxx,
                    IsSelected = true
                });
            }
        }

        // These counts are taken before the free-point estimates below, which do not add points or
        // edges.
        graph.TotalPoints   = graph.Points.Count;
        graph.FixedPoints   = graph.Points.Count(p => p.IsFixed);
        graph.TotalBaselines = graph.Baselines.Count;

        // 未知点の初期座標を算出（基線から持っていけば分かる）
        foreach (var freePt in graph.Points.Where(p => !p.IsFixed).ToList())
        {
            // 隣接基線から推値
            var adjEntries = baselines.Where(b => b.HasResult && b.ToPoint == freePt.Name && b.FromIsKnown
                && b.FromLatitude is not null && b.FromLongitude is not null && b.FromEllipsoidalHeight is not null).ToList();
            // Only entries that end at this point, require HasResult, and start from a known point
            // with full coordinates are used. Each gives the base's ECEF plus the vector, and the
            // results are averaged; estimates of X = 100.0 and 100.2 give 100.1.
            if (adjEntries.Any())
            {
                double sumX = 0, sumY = 0, sumZ = 0;
                foreach (var ae in adjEntries)
                {
                    var (fx, fy, fz) = LlhToXyz(ae.FromLatitude!.Value, ae.FromLongitude!.Value, ae.FromEllipsoidalHeight!.Value);
                    sumX += fx + ae.DX!.Value;
                    sumY += fy + ae.DY!.Value;
                    sumZ += fz + ae.DZ!.Value;
                }
                freePt.X = sumX / adjEntries.Count;
                freePt.Y = sumY / adjEntries.Count;
                freePt.Z = sumZ / adjEntries.Count;
            }
            else
            {
                // 推値できない場合は近い固定点の平均とする
                var fixedNearby = graph.Points.Where(p => p.IsFixed && p.X != 0).OrderBy(p => Math.Sqrt(Math.Pow(p.Lat - 31.7, 2) + Math.Pow(p.Lon - 130.6, 2))).Take(3).ToList();
                // Otherwise up to three fixed points with nonzero X, ordered by the
                // latitude/longitude distance expression above, are averaged. With no such point,
                // X/Y/Z are left as they were.
                if (fixedNearby.Any())
                {
                    freePt.X = fixedNearby.Average(p => p.X);
                    freePt.Y = fixedNearby.Average(p => p.Y);
                    freePt.Z = fixedNearby.Average(p => p.Z);
                }
            }

            // 緯度経度を推値（ECEF逆変換）
            var (lat, lon, height) = EcefToLlh(freePt.X, freePt.Y, freePt.Z);
            // Latitude, longitude and height are derived from the estimated ECEF, so they follow
            // whichever branch set X/Y/Z.
            freePt.Lat = lat;
            freePt.Lon = lon;
            freePt.Height = height;
        }
        // Display positions use only fixed points with nonzero latitude. The larger of the
        // latitude and longitude spans maps to 600 units, offset by 150; spans of 0.02 and 0.01
        // give k = 30000. Without such points, no display position is set.
        var vis = graph.Points.Where(p => p.IsFixed && p.Lat != 0).ToList();
        if (vis.Any())
        {
            double minLat = vis.Min(p => p.Lat), maxLat = vis.Max(p => p.Lat);
            double minLon = vis.Min(p => p.Lon), maxLon = vis.Max(p => p.Lon);
            double spanLat = maxLat - minLat, spanLon = maxLon - minLon;
            double span = Math.Max(spanLat, spanLon);
            if (span < 1e-8) span = 0.001; // all points identical
            const double offsetX = 150, offsetY = 150;
            
            // Visualize: lat=max at top (y small), lon=min at left (x small)
            double k = 600.0 / span;
            
            foreach (var p in graph.Points)
            {
                if (p.IsFixed && p.Lat != 0)
                {
                    p.DisplayX = offsetX + (p.Lon - minLon) * k;
                    p.DisplayY = offsetY + (maxLat - p.Lat) * k;
                }
                else
                {
                    // Every non-displayed point is placed at the same centroid of the fixed
                    // points, whatever its estimated coordinates.
                    double cLat = vis.Average(v => v.Lat);
                    double cLon = vis.Average(v => v.Lon);
                    p.DisplayX = offsetX + (cLon - minLon) * k;
                    p.DisplayY = offsetY + (maxLat - cLat) * k;
                }
            }
        }
        return graph;
    }

    /// <summary>ECEF (m) → LLH (度・m) に変換する（WGS-84 反復法）。</summary>
    private static (double Lat, double Lon, double H) EcefToLlh(double x, double y, double z)
    {
        // Longitude comes directly from atan2. Latitude starts from a first guess and is refined
        // over a fixed 10 iterations, then height is p/cos(lat) minus n. The input (6378137, 0, 0)
        // returns latitude 0, longitude 0, height 0.
        double lon = Math.Atan2(y, x);
        double p   = Math.Sqrt(x * x + y * y);
        double lat = Math.Atan2(z, p * (1 - E2));
        for (int i = 0; i < 10; i++)
        {
            double sinLat = Math.Sin(lat);
            double n      = A / Math.Sqrt(1 - E2 * sinLat * sinLat);
            lat = Math.Atan2(z + E2 * n * sinLat, p);
        }
        double sinLat2 = Math.Sin(lat);
        double n2      = A / Math.Sqrt(1 - E2 * sinLat2 * sinLat2);
        double h       = p / Math.Cos(lat) - n2;
        return (lat * 180.0 / Math.PI, lon * 180.0 / Math.PI, h);
    }
}
