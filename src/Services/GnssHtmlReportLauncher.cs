/*
 * Reads an HTML form template, generates a JavaScript window.onload block that fills the form's
 * fields and calls row-adding functions with project, session, point, baseline and residual data,
 * splices that block over the template's own onload block, writes the result to a temporary .html
 * file, and opens it with the shell. OpenInBrowser runs BuildWindowOnLoad under the invariant
 * culture and passes the script to ReplaceWindowOnLoad. BuildWindowOnLoad uses Js to quote text
 * and TryParseDate to reformat dates. It also runs a chi-square check on the adjustment, whose
 * critical value comes from ChiSquareCritical and NormalQuantile.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using BaselineSolver.Models;

namespace BaselineSolver.Services
{
    /// <summary>
    /// GNSS観測記録HTMLフォームに検算データを注入してブラウザで開く
    /// </summary>
    public static class GnssHtmlReportLauncher
    {
        /// <param name="data">検算済みデータ</param>
        /// <param name="templateHtmlPath">HTMLテンプレートの絶対パス</param>
        /// <param name="sessions">セッション結果の行データ（帳票用）</param>
        public static void OpenInBrowser(
            GnssReportData data,
            string templateHtmlPath,
            List<SessionResult> sessions = null)
        {
            if (!File.Exists(templateHtmlPath))
                throw new FileNotFoundException(
                    $"HTMLテンプレートが見つかりません:\n{templateHtmlPath}");

            // The template is read whole as UTF-8. If it lacks the onload block,
            // ReplaceWindowOnLoad returns it unchanged and the page opens with no data injected.
            var html     = File.ReadAllText(templateHtmlPath, Encoding.UTF8);
            // A null session list is replaced with an empty one so the fallback rows built from
            // SessionCount are used.
            // The script is built under the invariant culture: JavaScript numbers need a decimal point.
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            string injected;
            // The culture swap affects only the current thread. The finally block restores the
            // caller's culture even when building the script throws.
            try { injected = BuildWindowOnLoad(data, sessions ?? new List<SessionResult>()); }
            finally { CultureInfo.CurrentCulture = culture; }
            html         = ReplaceWindowOnLoad(html, injected);

            // 一時ファイルに書いてブラウザで開く
            var tempPath = Path.Combine(Path.GetTempPath(),
                $"GNSS帳票_{DateTime.Now:yyyyMMdd_HHmmss}.html");
            // The file name has one-second resolution, so two calls within the same second write
            // to the same path and the later one overwrites it.
            File.WriteAllText(tempPath, html, Encoding.UTF8);

            // UseShellExecute hands the .html path to the operating system, which opens it in the
            // application associated with that extension.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo
                {
                    FileName        = tempPath,
                    UseShellExecute = true
                });
        }

        // ── window.onload ブロックを生成する ────────────────────────────

        static string BuildWindowOnLoad(GnssReportData data,
                                        List<SessionResult> sessions)
        {
            // Text values are emitted through Js as quoted literals, while numeric values are
            // printed as bare JavaScript number literals. The script calls addEquipRow,
            // addSessRow, addPtRow, addBlRow, addResRow, switchTab and setStatus, so the template
            // page must define them.
            var sb = new StringBuilder();
            sb.AppendLine("window.onload = () => {");

            // ── 業務フォーム データ1-5 ──
            sb.AppendLine($"  document.getElementById('proj_name').value = {Js(data.ProjectName)};");
            sb.AppendLine($"  document.getElementById('proj_area').value = {Js(data.AreaName)};");
            sb.AppendLine($"  document.getElementById('proj_client').value = {Js(data.PlanOrg)};");
            sb.AppendLine($"  document.getElementById('proj_company').value = {Js(data.WorkOrg)};");
            sb.AppendLine($"  document.getElementById('proj_rule').value = '公共測量作業規程準則';");
            sb.AppendLine($"  document.getElementById('net_software').value = {Js(data.Software)};");

            // 作業規程の種類
            string procedureType = data.Grade switch
            {
                "1級" => "基準点測量（1級）",
                "2級" => "基準点測量（2級）",
                "3級" => "基準点測量（3級）",
                "4級" => "基準点測量（4級）",
                _     => "基準点測量（3級）"
            };
            // The grade must match one of the four strings exactly; any other value, null
            // included, is shown as grade 3.
            sb.AppendLine($"  document.getElementById('proj_type').value = {Js(procedureType)};");

            // 座標系（英字のローマ数字→ローマ数字記号）
            data.CoordSys = data.CoordSys switch
            {
                "I"    => "Ⅰ",   "II"   => "Ⅱ",   "III"  => "Ⅲ",
                "IV"   => "Ⅳ",   "V"    => "Ⅴ",   "VI"   => "Ⅵ",
                "VII"  => "Ⅶ",   "VIII" => "Ⅷ",   "IX"   => "Ⅸ",
                "X"    => "Ⅹ",   "XI"   => "Ⅺ",   "XII"  => "Ⅻ",
                _      => data.CoordSys
            };
            // The converted symbol is written back to data.CoordSys, so the caller's object keeps
            // the symbol form after this call. Values outside I–XII pass through untouched.
            sb.AppendLine($"  document.getElementById('proj_coord_sys').value = {Js(data.CoordSys)};");
            sb.AppendLine($"  document.getElementById('proj_datum').value = '世界測地系（JGD2024）';");

            // 作業日（「yyyy年M月d日」形式のテキストを変換）
            var startDate  = TryParseDate(data.Period);
            // An empty result means the date could not be parsed; in that case no assignment is
            // emitted and the form field keeps whatever the template gives it.
            var submitDate = TryParseDate(data.AdjDate);
            if (!string.IsNullOrEmpty(startDate))
                sb.AppendLine($"  document.getElementById('proj_start').value = {Js(startDate)};");
            if (!string.IsNullOrEmpty(submitDate))
                sb.AppendLine($"  document.getElementById('proj_submit').value = {Js(submitDate)};");

            // ── データ6-10（参考情報・従事者・使用機器）──
            sb.AppendLine($"  document.getElementById('staff_manager').value = {Js(data.ChiefEngineer)};");
            sb.AppendLine($"  document.getElementById('staff_author').value = {Js(data.Operator)};");
            sb.AppendLine($"  document.getElementById('qa_inspector').value = {Js(data.Inspector)};");

            // 使用機器
            sb.AppendLine("  addEquipRow({");
            // The maker, the signal type and the equipment row itself are fixed; only the model
            // and serial come from the data.
            sb.AppendLine("    maker: 'u-blox',");
            sb.AppendLine($"    model: {Js(data.ReceiverModel)},");
            sb.AppendLine($"    serial: {Js(data.ReceiverSN)},");
            sb.AppendLine("    type: '2周波'");
            sb.AppendLine("  });");

            // ── セッション行 ──
            // SessionResult（観測開始/終了時刻・平均衛星数）を優先して使用する。
            // 行が空の場合のみ SessionCount から代替生成する。
            if (sessions != null && sessions.Count > 0)
            {
                foreach (var s in sessions)
                {
                    var sesLabel  = $"SES-{s.SessionNo:D3}";
                    // ToLocalTime converts from UTC, and a DateTime of unspecified kind is treated
                    // as UTC. The custom format keeps the T as a literal, giving a value such as
                    // 2021-05-16T09:00.
                    var startStr  = s.StartTime == default ? "" : s.StartTime.ToLocalTime().ToString("yyyy-MM-ddTHH:mm");
                    var endStr    = s.EndTime   == default ? "" : s.EndTime.ToLocalTime().ToString("yyyy-MM-ddTHH:mm");
                    // When either time is unset the duration is left empty too.
                    var durHours  = s.StartTime == default || s.EndTime == default ? "" : (s.EndTime - s.StartTime).TotalHours.ToString("F1");
                    // A non-positive average falls back to 8. The value is printed with F0, so an
                    // average of 7.6 appears as "8".
                    var sv        = s.AverageSatelliteCount > 0 ? s.AverageSatelliteCount : 8.0;
                    // Every session row reports the number of points as its receiver count, or 0
                    // when Points is null.
                    var rx        = data.Points?.Count ?? 0;

                    sb.AppendLine("  addSessRow({");
                    sb.AppendLine($"    sesid:    {Js(sesLabel)},");
                    sb.AppendLine($"    start:    {Js(startStr)},");
                    sb.AppendLine($"    end:      {Js(endStr)},");
                    sb.AppendLine($"    dur:      '{durHours}',");
                    sb.AppendLine($"    sv:       '{sv:F0}',");
                    sb.AppendLine($"    rx: '{rx}',");
                    sb.AppendLine("    pdop:     '2.0',");
                    sb.AppendLine("    interval: '1',");
                    sb.AppendLine("    cutoff:   '15'");
                    sb.AppendLine("  });");
                }
            }
            else
            {
                // sessions が空のとき SessionCount から代替生成（後方互換）
                int sesCount = Math.Max(1, data.SessionCount);
                // Math.Max guarantees at least one row even when SessionCount is 0 or negative.
                // These rows carry no start or end time and use the baseline count as the receiver
                // count.
                for (int i = 1; i <= sesCount; i++)
                {
                    sb.AppendLine("  addSessRow({");
                    sb.AppendLine($"    sesid: 'SES-{i:D3}',");
                    sb.AppendLine($"    dur: '1.0', sv: '8', rx: '{data.BaselineCount}',");
                    sb.AppendLine("    pdop: '2.0', interval: '1', cutoff: '15'");
                    sb.AppendLine("  });");
                }
            }


            // ── 観測統計 ──
            sb.AppendLine($"  document.getElementById('net_n').value = {data.ObservationCount};");
            sb.AppendLine($"  document.getElementById('net_u').value = {data.UnknownCount};");
            sb.AppendLine($"  document.getElementById('net_f').value = {data.DegreesOfFreedom};");
            // Sigma0 is printed to six decimals as a bare number, which needs the invariant
            // culture to produce a decimal point.
            sb.AppendLine($"  document.getElementById('net_sigma0').value = {data.Sigma0:F6};");
            // The test statistic is σ0² × f. Example: σ0 = 1.1 and f = 10 give 12.1; the 5% limit
            // for f = 10 comes out near 18.29, so the result is 合格. With f ≤ 0 the limit is NaN,
            // any comparison with NaN is false, and the result reads 不合格.
            double netChi2  = data.Sigma0 * data.Sigma0 * data.DegreesOfFreedom;
            double netLimit = ChiSquareCritical(data.DegreesOfFreedom, alpha: 0.05);
            string netResult = netChi2 <= netLimit ? "合格" : "不合格";
            sb.AppendLine($"  document.getElementById('net_chi2').value = {netChi2:F3};");
            sb.AppendLine($"  document.getElementById('net_chi2_lim').value = {netLimit:F3};");
            sb.AppendLine($"  document.getElementById('net_chi2_result').value = {Js(netResult)};");
            sb.AppendLine($"  setStatus('χ²検定: 統計量({netChi2:F3}) {(netChi2 <= netLimit ? "≦" : "＞")} " +
                          $"限界値({netLimit:F3}) → {netResult}  " +
                          $"（自由度{data.DegreesOfFreedom}、有意水準5%）');");
            sb.AppendLine($"  document.getElementById('net_chi2_result').value = '{(netChi2 <= netLimit ? "合格" : "不合格")}';");

            // ── 点成果 ──
            foreach (var pt in data.Points)
            {
                var kind  = pt.IsFixed ? "既知点" : "新点";
                // Fixed points are always labelled grade 3; only new points take the project
                // grade.
                var grade = pt.IsFixed ? "3級" : data.Grade;
                sb.AppendLine("  addPtRow({");
                sb.AppendLine($"    name: {Js(pt.Name)},");
                sb.AppendLine($"    kind: {Js(kind)},");
                sb.AppendLine($"    grade: {Js(grade)},");
                sb.AppendLine($"    lat:  {pt.Lat:F9},");
                sb.AppendLine($"    lon:  {pt.Lon:F9},");
                sb.AppendLine($"    h:    {pt.EllipsoidalH:F4},");
                sb.AppendLine($"    x:    {pt.X:F3},");
                sb.AppendLine($"    y:    {pt.Y:F3},");
                // The standard deviations are scaled by 1000 before printing, so 0.0023 becomes
                // 2.30.
                sb.AppendLine($"    sx:   {pt.SigmaX * 1000:F2},");
                sb.AppendLine($"    sy:   {pt.SigmaY * 1000:F2},");
                sb.AppendLine($"    sh:   {pt.SigmaHeight * 1000:F2},");
                sb.AppendLine($"    loc:  {Js(pt.Location)},");
                sb.AppendLine($"    note: {Js(pt.Remarks)}");
                sb.AppendLine("  });");
            }

            // ── 受渡成果（座標差一覧） ──
            // avgSV はセッション全体の平均を使用（フォールバック: 8衛星）
            var svList = sessions ?? new List<SessionResult>();
            foreach (var bl in data.Baselines)
            {
                // Non-positive session averages count as 8 before averaging. Example: sessions
                // averaging 6, 0 and 10 give (6 + 8 + 10) / 3 = 8. Every baseline row gets this
                // same value and the first session's id.
                double avgSV = svList.Count > 0
                    ? svList.Average(s => s.AverageSatelliteCount > 0 ? s.AverageSatelliteCount : 8.0)
                    : 8;
                string sesId = svList.Count > 0
                    ? $"SES-{svList[0].SessionNo:D3}" : "SES-001";

                sb.AppendLine("  addBlRow({");
                sb.AppendLine($"    ses:  {Js(sesId)},");
                sb.AppendLine($"    from: {Js(bl.FromName)},");
                sb.AppendLine($"    to:   {Js(bl.ToName)},");
                sb.AppendLine($"    dx:   {bl.DX:F4},");
                sb.AppendLine($"    dy:   {bl.DY:F4},");
                sb.AppendLine($"    dz:   {bl.DZ:F4},");
                sb.AppendLine($"    dist: {bl.Length:F3},");
                sb.AppendLine($"    sdx:  {bl.SigmaDX * 1000:F3},");
                sb.AppendLine($"    sdy:  {bl.SigmaDY * 1000:F3},");
                sb.AppendLine($"    sdz:  {bl.SigmaDZ * 1000:F3},");
                sb.AppendLine($"    sv:   '{avgSV:F0}',");
                sb.AppendLine( "    note: ''");
                sb.AppendLine("  });");
            }

            // ── 残差 ──
            foreach (var bl in data.Baselines)
            {
                // Every residual row gets the same limit string; the residuals themselves are
                // scaled by 1000 like the sigmas above.
                var spec   = "20"; // 上限 20 mm の暫定値

                sb.AppendLine("  addResRow({");
                sb.AppendLine($"    id:   {Js(bl.FromName + "→" + bl.ToName)},");
                sb.AppendLine($"    vx:   {bl.ResidualVX * 1000:F2},");
                sb.AppendLine($"    vy:   {bl.ResidualVY * 1000:F2},");
                sb.AppendLine($"    vz:   {bl.ResidualVZ * 1000:F2},");
                sb.AppendLine($"    spec: {Js(spec)}");
                sb.AppendLine("  });");
            }

            // ── 業務情報タブから開く（既知・新点・衛星数などは後段で補記してもらう設計） ──
            sb.AppendLine("  // 出力タブではなく業務情報タブから開始");
            // The emitted script ends by switching the page to the 'proj' tab and posting a status
            // line.
            sb.AppendLine("  switchTab('proj');");
            sb.AppendLine("  setStatus('NormeTro Sigmaからデータを読み込みました — 不足情報を補記してから出力してください');");
            sb.AppendLine("};");

            return sb.ToString();
        }

        /// <summary>
        /// HTML内の window.onload ブロックを置換する
        /// ブラケットのネスト深度をカウントして正確に置換する
        /// </summary>
        static string ReplaceWindowOnLoad(string html, string newOnLoad)
        {
            // 先頭から検索
            var startPattern = "window.onload = () => {";
            // Only the first occurrence of the exact pattern text is replaced, so spacing in the
            // template must match it character for character.
            int start = html.IndexOf(startPattern);
            if (start < 0) return html; // 見つからなければそのまま返す

            // The scan starts at the pattern itself, so the pattern's own opening brace raises the
            // depth to 1, and the loop stops at the brace that brings it back to 0. Every brace
            // character counts, including any inside string literals or comments. If the braces
            // never balance, end stays at start and nothing is removed: the new block is inserted
            // ahead of the old text.
            int depth = 0;
            int end   = start;
            for (int i = start; i < html.Length; i++)
            {
                if (html[i] == '{') depth++;
                else if (html[i] == '}')
                {
                    depth--;
                    if (depth == 0) { end = i + 1; break; }
                }
            }
            // 末尾の ";" もスキップ
            if (end < html.Length && html[end] == ';') end++;

            // The text before the block, the generated script, and everything after the closing
            // brace (and optional semicolon) are joined.
            return html[..start] + newOnLoad + html[end..];
        }

        // ── ヘルパー ────────────────────────────────────────────────────

        static string Js(string s)
        {
            // Null becomes an empty JavaScript string literal.
            if (s == null) return "''";
            // バックスラッシュ・シングルクォート・改行をエスケープしてシングルクォートで囲む
            s = s.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "").Replace("\n", "\\n");
            return $"'{s}'";
        }

        /// <summary>
        /// 日本語日付文字列を yyyy-MM-dd 形式に変換する（失敗したら空文字）
        /// </summary>
        static string TryParseDate(string japaneseDate)
        {
            // The regex may match anywhere in the text and only its first match is used. For a
            // range such as 2021年5月16日～2021年6月1日, the start date 2021-05-16 is returned.
            if (string.IsNullOrEmpty(japaneseDate)) return "";
            try
            {
                // 例: 2021年5月16日 → 2021-05-16
                var m = Regex.Match(japaneseDate, @"(\d{4})年(\d{1,2})月(\d{1,2})日");
                if (m.Success)
                    return $"{m.Groups[1].Value}-{int.Parse(m.Groups[2].Value):D2}-{int.Parse(m.Groups[3].Value):D2}";
            }
            catch { }
            return "";
        }

        // χ²分布の上側臨界値（Wilson–Hilferty 近似）
        static double ChiSquareCritical(int f, double alpha = 0.05)
        {
            // A non-positive degree of freedom has no defined limit, so NaN is returned.
            if (f <= 0) return double.NaN;
            double z = NormalQuantile(1.0 - alpha);
            // The Wilson–Hilferty form is χ² ≈ f·(1 − 2/(9f) + z·√(2/(9f)))³. For f = 10 and z ≈
            // 1.6449, h ≈ 0.97778 + 0.24521 = 1.22299, and 10·h³ ≈ 18.29.
            double h = 1.0 - 2.0 / (9.0 * f) + z * Math.Sqrt(2.0 / (9.0 * f));
            return f * Math.Pow(h, 3.0);
        }

        /// <summary>
        /// Returns the standard normal quantile for p by a rational approximation with three
        /// regions: a lower tail below 0.02425, a central band, and an upper tail mirrored from the
        /// lower one.
        /// </summary>
        static double NormalQuantile(double p)
        {
            const double a1 = -3.969683028665376e+01, a2 = 2.209460984245205e+02,
                         a3 = -2.759285104469687e+02, a4 = 1.383577518672690e+02,
                         a5 = -3.066479806614716e+01, a6 = 2.506628277459239e+00;
            const double b1 = -5.447609879822406e+01, b2 = 1.615858368580409e+02,
                         b3 = -1.556989798598866e+02, b4 = 6.680131188771972e+01,
                         b5 = -1.328068155288572e+01;
            const double c1 = -7.784894002430293e-03, c2 = -3.223964580411365e-01,
                         c3 = -2.400758277161838e+00, c4 = -2.549732539343734e+00,
                         c5 =  4.374664141464968e+00, c6 =  2.938163982698783e+00;
            const double d1 =  7.784695709041462e-03, d2 =  3.224671290700398e-01,
                         d3 =  2.445134137142996e+00, d4 =  3.754408661907416e+00;
            double low = 0.02425;
            if (p < low)
            {
                double q = Math.Sqrt(-2 * Math.Log(p));
                return (((((c1 * q + c2) * q + c3) * q + c4) * q + c5) * q + c6) /
                       ((((d1 * q + d2) * q + d3) * q + d4) * q + 1);
            }
            // ChiSquareCritical calls this with p = 0.95, which falls in the central band: q =
            // 0.45, and the result is about 1.6449.
            if (p <= 1 - low)
            {
                double q = p - 0.5, r = q * q;
                return (((((a1 * r + a2) * r + a3) * r + a4) * r + a5) * r + a6) * q /
                       (((((b1 * r + b2) * r + b3) * r + b4) * r + b5) * r + 1);
            }
            {
                // The upper tail uses 1 − p in place of p and negates the lower-tail formula,
                // relying on the symmetry of the normal distribution.
                double q = Math.Sqrt(-2 * Math.Log(1 - p));
                return -(((((c1 * q + c2) * q + c3) * q + c4) * q + c5) * q + c6) /
                        ((((d1 * q + d2) * q + d3) * q + d4) * q + 1);
            }
        }
    }
}
