/*
 * Produces baseline solution files by running the rnx2rtkp tool on observation and navigation
 * files found under one or more session directories. It returns a dictionary that maps a key
 * "from→to" to a .pos path. RunInterFreepointBaselinesAsync pairs each free point with the next
 * one in the list, tries every session and keeps the .pos with the highest fix rate from
 * CalcFixRate. RunFixedToFreeBaselinesAsync pairs every fixed point with every free point, using
 * the first session that holds both points' rover.obs. Both start from a case-insensitive copy of
 * the existing dictionary, skip keys already in it and run one process at a time through
 * RunProcessAsync.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace BaselineSolver.Services
{
    /// <summary>
    /// エポックデータから全隣接基線を自動的に解析して pos ファイルを生成するサービス
    /// 
    /// 各セッションの rover.obs / rover.nav を対象に
    /// 総当たりで rnx2rtkp を実行し、Fix率最良の結果を自動選択する。
    /// </summary>
    public static class BaselineAutoRunnerService
    {
        /// <summary>
        /// 自由点（free）の隣接ペアに対して rnx2rtkp CLI を実行し
        /// .pos ファイルを事前計算する。
        /// すべてのセッションを総当たりで実行し、
        /// Fix率が最も高い pos を選択する。
        /// </summary>
        /// <param name="freePointNames">自由点名のリスト（設定された順序）</param>
        /// <param name="rawDirs">rawディレクトリのリスト（複数セッション対応）</param>
        /// <param name="confPath">設定ファイルのフルパス</param>
        /// <param name="rnx2rtkpExe">rnx2rtkp.exeのフルパス</param>
        /// <param name="existingPosFilePaths">既存のpos（登録済みのキーはスキップ）</param>
        /// <param name="progress">進捗報告</param>
        /// <returns>
        /// 追加分を含んだ posFilePaths 辞書。キーは "XXXXXX→YYYYYY"。
        /// </returns>
        public static async Task<Dictionary<string, string>> RunInterFreepointBaselinesAsync(
            IReadOnlyList<string> freePointNames,
            IReadOnlyList<string> rawDirs,
            string confPath,
            string rnx2rtkpExe,
            Dictionary<string, string> existingPosFilePaths,
            IProgress<string>? progress = null)
        {
            // 既存の辞書をコピーし、登録済みのキーはスキップ対象にする
            var result = new Dictionary<string, string>(existingPosFilePaths, StringComparer.OrdinalIgnoreCase);

            // With fewer than two names there is no adjacent pair, so the copy is returned
            // unchanged.
            if (freePointNames.Count < 2)
                return result;

            // 隣接ペアのリストを作成
            var adjacentPairs = BuildAdjacentPairs(freePointNames);

            // Pairs are consecutive and one-way: names A, B, C yield A→B and B→C, never A→C or
            // B→A.
            foreach (var (fromName, toName) in adjacentPairs)
            {
                // The case-insensitive comparer means a key differing only in letter case counts
                // as already present.
                string pairKey = fromName + "→" + toName;

                // 既存キーがあればスキップ
                if (result.ContainsKey(pairKey))
                {
                    progress?.Report($"[スキップ] {pairKey} (既存)");
                    continue;
                }

                progress?.Report($"[基線解析] {pairKey} ...");

                // 総当たり解析 → 最良Fix率の .pos パスを返す
                string? bestPosPath = await RunOneBestSessionAsync(
                    fromName, toName,
                    rawDirs, confPath, rnx2rtkpExe,
                    progress);

                // A null path leaves the key absent, so a later call given this result tries the
                // pair again.
                if (bestPosPath != null)
                {
                    result[pairKey] = bestPosPath;
                    progress?.Report($"[完了] {pairKey} → {Path.GetFileName(bestPosPath)}");
                } else
                {
                    progress?.Report($"[警告] {pairKey} の解析に失敗しました");
                }
            }

            return result;
        }

        /// <summary>
        /// 1ペア分の総当たり解析を実行し、Fix率最良の .pos パスを返す
        /// </summary>
        private static async Task<string?> RunOneBestSessionAsync(
            string fromName, string toName,
            IReadOnlyList<string> rawDirs,
            string confPath, string rnx2rtkpExe,
            IProgress<string>? progress)
        {
            // Starting below 0 lets a file scoring 0% still be chosen, so any .pos that was
            // produced beats none.
            string? bestPosPath = null;
            double bestFixRate = -1.0;

            // Sessions run in rawDirs order, and only a strictly higher rate replaces the best, so
            // the earliest session wins a tie.
            for (int sessionIdx = 0; sessionIdx < rawDirs.Count; sessionIdx++)
            {
                string rawDir = rawDirs[sessionIdx];
                // Each session keeps per-point files under {rawDir}/project/{pointName}/.
                string projectDir = Path.Combine(rawDir, "project");

                // 各セッションディレクトリから obs / nav 検索
                string? fromObs = FindObsFile(projectDir, fromName);
                string? fromNav = FindNavFile(projectDir, fromName);
                string? toObs = FindObsFile(projectDir, toName);

                // Only the from point's navigation file is needed; the to point's is never looked
                // up.
                if (fromObs == null || fromNav == null || toObs == null)
                {
                    progress?.Report($"  Session{sessionIdx + 1}: ファイル不足" +
                        $" (fromObs={fromObs != null}, fromNav={fromNav != null}, toObs={toObs != null})");
                    continue;
                }

                // 出力フォルダ：{rawDirの親}/baseline_auto/{fromName}_to_{toName}/
                string outDir = Path.Combine(
                    Path.GetDirectoryName(rawDir)!,   // rawDir の親ディレクトリ
                    "baseline_auto",
                    $"{fromName}_to_{toName}");

                // One folder per pair, shared by all sessions; CreateDirectory does nothing when
                // it already exists.
                Directory.CreateDirectory(outDir);

                // Sessions are told apart by a 1-based number: session 2 of P1→P2 writes
                // session2_P1_to_P2.pos.
                string posPath = Path.Combine(outDir, 
                    $"session{sessionIdx + 1}_{fromName}_to_{toName}.pos");

                try
                {
                    // rnx2rtkp の引数
                    // from の obs、to の obs、from の nav の順に渡す
                    var args = new List<string>
                    {
                        "-k", confPath,
                        fromObs, toObs, fromNav,
                        "-o", posPath
                    };

                    // A nonzero exit code throws, and the catch below reports it so the next
                    // session is still tried.
                    await RunProcessAsync(rnx2rtkpExe, args);

                    // Only a file that exists after the run is scored.
                    if (File.Exists(posPath))
                    {
                        double fixRate = CalcFixRate(posPath);
                        progress?.Report($"  Session{sessionIdx + 1}: Fix率={fixRate:F1}%");

                        // Fix率が最良の場合は更新
                        if (fixRate > bestFixRate)
                        {
                            bestFixRate = fixRate;
                            bestPosPath = posPath;
                        }
                    }
                } catch (Exception ex)
                {
                    progress?.Report($"  Session{sessionIdx + 1}: 実行エラー - {ex.Message}");
                }
            }

            return bestPosPath;
        }

        /// <summary>
        /// freePointNames を元に隣接ペアのリストを作成
        /// </summary>
        private static List<(string from, string to)> BuildAdjacentPairs(IReadOnlyList<string> names)
        {
            var pairs = new List<(string from, string to)>();
            // Count - 1 iterations, so an empty or one-name list gives no pairs.
            for (int i = 0; i < names.Count - 1; i++)
                pairs.Add((names[i], names[i + 1]));
            return pairs;
        }

        /// <summary>
        /// {projectDir}/{pointName}/rover.obs を検索
        /// </summary>
        private static string? FindObsFile(string projectDir, string pointName)
        {
            string ptDir = Path.Combine(projectDir, pointName);
            // A missing point folder means the point has no data in this session.
            if (!Directory.Exists(ptDir)) return null;

            string roverObs = Path.Combine(ptDir, "rover.obs");
            if (File.Exists(roverObs)) return roverObs;

            // Without rover.obs, the first *.obs that Directory.GetFiles returns is used; that
            // order is not guaranteed, so with several files the choice is not fixed.
            string[] any = Directory.GetFiles(ptDir, "*.obs");
            return any.Length > 0 ? any[0] : null;
        }

        /// <summary>
        /// {projectDir}/{pointName}/rover.nav を検索
        /// </summary>
        private static string? FindNavFile(string projectDir, string pointName)
        {
            string ptDir = Path.Combine(projectDir, pointName);
            if (!Directory.Exists(ptDir)) return null;

            string roverNav = Path.Combine(ptDir, "rover.nav");
            if (File.Exists(roverNav)) return roverNav;

            // Same fallback rule as FindObsFile, applied to *.nav files.
            string[] any = Directory.GetFiles(ptDir, "*.nav");
            return any.Length > 0 ? any[0] : null;
        }

        /// <summary>
        /// .pos ファイルの Fix 率（%）を算出
        /// </summary>
        internal static double CalcFixRate(string posPath)
        {
            int total = 0, fixCount = 0;
            try
            {
                foreach (string line in File.ReadLines(posPath))
                {
                    // Lines starting with % are header comments and blank lines hold no epoch, so
                    // neither counts toward the total.
                    if (line.StartsWith("%") || string.IsNullOrWhiteSpace(line)) continue;
                    
                    // 空白区切り形式に対応（Q列は6番目、0始まりで5）
                    var fields = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // Only lines with six or more fields count as epochs, and a value of 1 in
                    // field 5 counts as a fix: 150 fixed of 200 counted lines gives 75.0.
                    if (fields.Length >= 6)  // Q列まで最低6フィールド必要
                    {
                        total++;
                        if (int.TryParse(fields[5], out int q) && q == 1) fixCount++;
                    }
                }
            } catch { }

            // Read errors are swallowed, so a missing or unreadable file, or one with no counted
            // lines, yields 0; lines counted before an error still count.
            return total > 0 ? (100.0 * fixCount / total) : 0.0;
        }

        /// <summary>
        /// プロセスを実行して完了を待つ
        /// </summary>
        private static async Task RunProcessAsync(string exe, IReadOnlyList<string> args)
        {
            var psi = new ProcessStartInfo
            {
                FileName = exe,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                // rnx2rtkp.exe の DLL 依存先も確実に解決される
                WorkingDirectory = Path.GetDirectoryName(exe)!
            };
            // ArgumentList passes each path as its own argument, so paths containing spaces need
            // no manual quoting.
            foreach (var arg in args)
                psi.ArgumentList.Add(arg);

            using var p = new Process { StartInfo = psi };
            p.Start();

            // 非同期で stdout / stderr を消費（パイプが詰まるのを防ぐ）
            var stdoutTask = p.StandardOutput.ReadToEndAsync();
            var stderrTask = p.StandardError.ReadToEndAsync();

            // Exit is awaited first and the reads afterwards; stdout is drained but its text is
            // discarded.
            await p.WaitForExitAsync();

            string stderr = await stderrTask;
            await stdoutTask;

            // Callers catch this per session or per pair and turn it into a progress message.
            if (p.ExitCode != 0)
                throw new Exception($"rnx2rtkp 失敗 (exit={p.ExitCode})\n{stderr}");
        }
        /// <summary>
        /// 固定点→自由点の基線を自動計算する
        /// 
        /// pairKey = fixedPointName + "→" + freePointName
        /// </summary>
        public static async Task<Dictionary<string, string>> RunFixedToFreeBaselinesAsync(
            IReadOnlyList<string> fixedPointNames,
            IReadOnlyList<string> freePointNames,
            IReadOnlyList<string> rawDirs,
            string confPath,
            string rnx2rtkpExe,
            Dictionary<string, string> existingPosFilePaths,
            IProgress<string> progress = null)
        {
            // Same copy-and-skip rule as the free-point method, but with no early return: empty
            // name lists simply return the copy.
            var result = new Dictionary<string, string>(existingPosFilePaths, StringComparer.OrdinalIgnoreCase);

            foreach (var freeName in freePointNames)
            {
                // 自由点の obs / nav を検索
                string freeObs = FindObs(freeName);
                // These lookups only confirm that the free point has files in some session;
                // freeObs serves only this check, and freeNav serves only as a later fallback.
                string freeNav = FindNav(freeName);
                
                if (freeObs == null || freeNav == null)
                {
                    progress?.Report($"[スキップ] {freeName}: obs/navが見つかりません");
                    continue;
                }

                // すべての固定点に対して基線を計算
                foreach (var fixedName in fixedPointNames)
                {
                    // The fixed point comes first in the key, as in F1→P3.
                    string posKey = fixedName + "→" + freeName;
                    
                    // 既に登録されている場合はスキップ
                    if (result.ContainsKey(posKey))
                    {
                        progress?.Report($"[スキップ] {posKey}: 既に登録済み");
                        continue;
                    }

                    // Both points' files come from a session that observed both, so they share epochs.
                    string fixedObs = FindObs(fixedName, freeName);
                    // Taken from the first session where the fixed point has rover.nav and the
                    // free point has rover.obs, which can differ from the observation session; it
                    // may be null.
                    string fixedNav = FindNav(fixedName, freeName);

                    if (fixedObs == null)
                    {
                        progress?.Report($"[スキップ] {posKey}: {fixedName}のobsが見つかりません");
                        continue;
                    }

                    progress?.Report($"基線解析中: {posKey}");
                    // This tests the same pair of rover.obs files as the fixedObs lookup and scans
                    // rawDirs in the same order, so it finds the same session and is non-null
                    // here.
                    string sessionFreeObs = FindObs(freeName, fixedName);
                    // Navigation from that same session when present, otherwise the free point's
                    // first rover.nav from any session.
                    string sessionFreeNav = FindNav(freeName, fixedName) ?? freeNav;

                    // 出力パス生成
                    string outDir = Path.Combine(
                        Path.GetDirectoryName(Path.GetDirectoryName(sessionFreeObs))!, 
                        "..", "baseline_fixed_to_free",
                        fixedName + "_to_" + freeName);
                    // From {rawDir}/project/{free}/rover.obs, two parent steps give
                    // {rawDir}/project and ".." leads back to rawDir, so output goes to
                    // {rawDir}/baseline_fixed_to_free/{fixed}_to_{free}/, inside the session
                    // folder rather than beside it.
                    Directory.CreateDirectory(outDir);
                    
                    // No session number in the name, so a rerun for the same pair writes to the
                    // same path.
                    string posPath = Path.Combine(outDir, $"{fixedName}_to_{freeName}.pos");

                    // freeNav を使用し、fixedNav があれば追加
                    var navFiles = new List<string> { sessionFreeNav };
                    if (fixedNav != null)
                    {
                        navFiles.Add(fixedNav);
                    }

                    // freeObs、fixedObs、nav の順に渡す
                    var args = new List<string> { "-k", confPath, sessionFreeObs, fixedObs };
                    args.AddRange(navFiles);
                    args.Add("-o");
                    args.Add(posPath);

                    try
                    {
                        await RunProcessAsync(rnx2rtkpExe, args);
                        
                        // Any file that was produced is registered; unlike the free-point method,
                        // no fix rate is checked.
                        if (File.Exists(posPath))
                        {
                            result[posKey] = posPath;
                            progress?.Report($"[完了] {posKey}");
                        }
                        else
                        {
                            progress?.Report($"[失敗] {posKey}: posファイルが生成されませんでした");
                        }
                    }
                    catch (Exception ex)
                    {
                        progress?.Report($"[エラー] {posKey}: {ex.Message}");
                    }
                }
            }

            // The local functions below capture rawDirs; C# allows them after the return
            // statement.
            return result;

            // 各点名に対して最初に見つかったobsファイルを返す（withPoint があればその点も観測したセッションから）
            string FindObs(string pointName, string withPoint = null)
            {
                foreach (var rawDir in rawDirs)
                {
                    string candidate = Path.Combine(rawDir, "project", pointName, "rover.obs");

                    // With withPoint given, a session qualifies only if both points have
                    // rover.obs; there is no *.obs fallback as in FindObsFile.
                    if (File.Exists(candidate) && (withPoint == null || File.Exists(Path.Combine(rawDir, "project", withPoint, "rover.obs"))))
                        return candidate;
                }
                return null;
            }

            // 各点名に対して最初に見つかったnavファイルを返す
            string FindNav(string pointName, string withPoint = null)
            {
                foreach (var rawDir in rawDirs)
                {
                    string candidate = Path.Combine(rawDir, "project", pointName, "rover.nav");
                    // The partner test checks the other point's rover.obs, not its rover.nav.
                    if (File.Exists(candidate) && (withPoint == null || File.Exists(Path.Combine(rawDir, "project", withPoint, "rover.obs"))))
                        return candidate;
                }
                return null;
            }
        }
    }
}
