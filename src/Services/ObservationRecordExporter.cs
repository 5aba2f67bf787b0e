/*
 * Writes GNSS analysis results to a new Excel workbook with three sheets, using ClosedXML. Export
 * builds the workbook in memory, each private Create…Sheet method adds and fills one worksheet in
 * turn, and the file is saved only after all three are done. The sheets share ParseDouble and
 * GetGeoidHeight to turn latitude, longitude and ellipsoidal height strings into numbers. Each
 * sheet computes orthometric height as ellipsoidal height minus antenna height minus geoid height,
 * shown to four decimals, or as "-" when any input is missing.
 */
using System.Collections.Generic;
using System.Linq;
using BaselineSolver.Models;
using ClosedXML.Excel;

namespace BaselineSolver.Services
{
    public class ObservationRecordExporter
    {
        /// <summary>
        /// Sheets are added in call order, so the tabs appear as averaged results, then sessions,
        /// then antenna heights. The using declaration disposes the workbook when the method
        /// returns, after SaveAs has written it; an exception in any earlier step means SaveAs is
        /// never reached.
        /// </summary>
        public void Export(string filePath, IEnumerable<MainWindow.AnalysisResult> results, IEnumerable<SessionResult> sessions)
        {
            using var wb = new XLWorkbook();

            // ① 平均化結果シート
            CreateSummarySheet(wb, results.ToList());

            // ② セッション別結果シート
            CreateSessionSheet(wb, sessions.ToList());

            // ③ アンテナ高・地盤高シート
            CreateAntennaSheet(wb, results.ToList());

            wb.SaveAs(filePath);
        }

        /// <summary>① 平均化結果シート（座標列を正標高に変更）</summary>
        private void CreateSummarySheet(XLWorkbook wb, List<MainWindow.AnalysisResult> results)
        {
            var ws = wb.Worksheets.Add("平均化結果");

            // 見出し行
            var headerRange = ws.Range("A1:I1");
            headerRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#1F4E79");
            headerRange.Style.Font.FontColor = XLColor.White;
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            var headers = new[] { "ファイル名", "Fix率(%)", "状態", "緯度(°)", "経度(°)", "楕円体高(m)", "アンテナ高(m)", "ジオイド高(m)", "正標高(m) ★" };
            for (int i = 0; i < headers.Length; i++)
                ws.Cell(1, i + 1).Value = headers[i];

            int row = 2;
            foreach (var r in results)
            {
                // Coordinates arrive as strings; ParseDouble turns blank, "-" or unparsable values
                // into NaN, and a NaN latitude or longitude makes the geoid height NaN as well.
                double lat = ParseDouble(r.Lat);
                double lon = ParseDouble(r.Lon);
                double hgt = ParseDouble(r.Hgt);
                double geoid = GetGeoidHeight(lat, lon);
                // A NaN geoid height also gives NaN through the subtraction, so the cell shows "-"
                // whenever either value is missing. Example: ellipsoidal height 45.1234, antenna
                // height 1.5000 and geoid height 36.7000 give 45.1234 − 1.5 − 36.7 = 6.9234.
                double orthoHeight = !double.IsNaN(hgt) ? hgt - r.AntennaHeight - geoid : double.NaN;

                ws.Cell(row, 1).Value = r.FileName;
                ws.Cell(row, 2).Value = r.FixRate;
                ws.Cell(row, 3).Value = r.Status;
                // The original strings are written back to the sheet; the parsed numbers are used
                // only for the geoid and orthometric height.
                ws.Cell(row, 4).Value = r.Lat;
                ws.Cell(row, 5).Value = r.Lon;
                ws.Cell(row, 6).Value = r.Hgt;
                ws.Cell(row, 7).Value = r.AntennaHeight.ToString("F4");
                ws.Cell(row, 8).Value = double.IsNaN(geoid) ? "-" : geoid.ToString("F4");
                ws.Cell(row, 9).Value = double.IsNaN(orthoHeight) ? "-" : orthoHeight.ToString("F4");

                // 偶数行を淡色で塗り分け
                if (row % 2 == 0)
                    ws.Row(row).Style.Fill.BackgroundColor = XLColor.FromHtml("#DDEEFF");
                
                // 正標高列のみ強調
                ws.Cell(row, 9).Style.Fill.BackgroundColor = XLColor.FromHtml("#FFFACD");
                ws.Cell(row, 9).Style.Font.Bold = true;
                ws.Cell(row, 9).Style.Font.FontColor = XLColor.FromHtml("#1565C0");
                row++;
            }

            // Widths are fitted while the sheet holds only the header and data, before the title
            // rows exist, so the long title in A1 does not widen column A.
            ws.Columns().AdjustToContents();

            // 最上部にタイトルと作成日時を追加
            ws.Row(1).InsertRowsAbove(2);
            // Inserting two rows above shifts the header to row 3 and every data row down by two.
            // The even-row shading keeps its parity: a row shaded at 2 ends up at 4.
            ws.Cell("A1").Value = "GNSS観測記録　平均化結果";
            ws.Cell("A1").Style.Font.Bold = true;
            ws.Cell("A1").Style.Font.FontSize = 14;
            // DateTime.Now gives the local time of the machine writing the file.
            ws.Cell("A2").Value = $"作成日時: {System.DateTime.Now:yyyy年MM月dd日 HH:mm:ss}";
            ws.Cell("A2").Style.Font.FontColor = XLColor.Gray;
        }

        /// <summary>② セッション別結果シート</summary>
        private void CreateSessionSheet(XLWorkbook wb, List<SessionResult> sessions)
        {
            var ws = wb.Worksheets.Add("セッション別結果");

            // 見出し行
            var headers = new[] { "セッションNo", "RAWフォルダ", "観測点数", "posファイル数", "開始時刻", "終了時刻", "有効フラグ", "エラーメッセージ" };
            // The header range spans exactly headers.Length columns, so adding a header widens the
            // styling with it.
            var headerRange = ws.Range(1, 1, 1, headers.Length);
            headerRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#1F4E79");
            headerRange.Style.Font.FontColor = XLColor.White;
            headerRange.Style.Font.Bold = true;

            for (int i = 0; i < headers.Length; i++)
                ws.Cell(1, i + 1).Value = headers[i];

            int row = 2;
            foreach (var s in sessions)
            {
                ws.Cell(row, 1).Value = s.SessionNo;
                ws.Cell(row, 2).Value = s.RawDir;
                // A null Results or PosFilePaths list is written as a count of 0.
                ws.Cell(row, 3).Value = s.Results?.Count ?? 0;
                ws.Cell(row, 4).Value = s.PosFilePaths?.Count ?? 0;
                // A StartTime or EndTime equal to its default value is treated as unset and shown
                // as "-".
                ws.Cell(row, 5).Value = s.StartTime != default ? s.StartTime.ToString("yyyy/MM/dd HH:mm:ss") : "-";
                ws.Cell(row, 6).Value = s.EndTime != default ? s.EndTime.ToString("yyyy/MM/dd HH:mm:ss") : "-";
                ws.Cell(row, 7).Value = s.IsValid ? "OK" : "エラー";
                ws.Cell(row, 8).Value = s.ErrorMessage ?? "";

                // Valid sessions get a blue fill and invalid ones a pale yellow fill, across the
                // whole row.
                ws.Row(row).Style.Fill.BackgroundColor = s.IsValid
                    ? XLColor.FromHtml("#E8F4FD")
                    : XLColor.FromHtml("#FFF3CD");

                row++;
            }

            // セッションごとの観測点別結果を下に追加
            if (sessions.Any(s => s.Results?.Count > 0))
            {
                // The detail block is written only when some session has at least one result; a
                // null Results gives a null count, which compares as false. Adding 2 leaves two
                // blank rows: with three sessions in rows 2–4, row is 5 after the loop and the
                // caption lands on row 7.
                row += 2;
                ws.Cell(row, 1).Value = "▼ 各セッションの観測点別結果";
                ws.Cell(row, 1).Style.Font.Bold = true;
                ws.Cell(row, 1).Style.Font.FontSize = 11;
                ws.Cell(row, 1).Style.Font.FontColor = XLColor.FromHtml("#1F4E79");
                row++;

                // This table has no antenna or geoid columns, so the orthometric height sits in
                // column 8 rather than 9.
                var siteHeaders = new[] { "セッションNo", "観測点名", "Fix率(%)", "状態", "緯度(°)", "経度(°)", "楕円体高(m)", "正標高(m) ★" };
                var siteHeaderRange = ws.Range(row, 1, row, siteHeaders.Length);
                siteHeaderRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#2E75B6");
                siteHeaderRange.Style.Font.FontColor = XLColor.White;
                siteHeaderRange.Style.Font.Bold = true;

                for (int i = 0; i < siteHeaders.Length; i++)
                    ws.Cell(row, i + 1).Value = siteHeaders[i];
                row++;

                foreach (var s in sessions)
                {
                    // Sessions with null Results are skipped; sessions with an empty list add no
                    // rows.
                    if (s.Results != null)
                    {
                        foreach (var r in s.Results)
                        {
                            double lat = ParseDouble(r.Lat);
                            double lon = ParseDouble(r.Lon);
                            double hgt = ParseDouble(r.Hgt);
                            double geoid = GetGeoidHeight(lat, lon);
                            // Same formula as the summary sheet, using each result's own
                            // AntennaHeight; NaN from parsing or from the geoid lookup prints as
                            // "-".
                            double orthoHeight = (!double.IsNaN(hgt) && !double.IsNaN(geoid)) ? hgt - r.AntennaHeight - geoid : double.NaN;

                            // SessionNo is repeated on every result row so each row can be matched
                            // to the session table above.
                            ws.Cell(row, 1).Value = s.SessionNo;
                            ws.Cell(row, 2).Value = r.FileName;
                            ws.Cell(row, 3).Value = r.FixRate;
                            ws.Cell(row, 4).Value = r.Status;
                            ws.Cell(row, 5).Value = r.Lat;
                            ws.Cell(row, 6).Value = r.Lon;
                            ws.Cell(row, 7).Value = r.Hgt;
                            ws.Cell(row, 8).Value = double.IsNaN(orthoHeight) ? "-" : orthoHeight.ToString("F4");

                            // 行背景色（Fix解とそれ以外）
                            bool isFix = r.Status?.Contains("Fix") ?? false;
                            // Status counts as Fix when it contains "Fix" anywhere,
                            // case-sensitively; a null Status counts as not Fix. The whole row,
                            // column 8 included, gets this fill.
                            ws.Row(row).Style.Fill.BackgroundColor = isFix
                                ? XLColor.FromHtml("#E8F5E9") // 緑
                                : XLColor.FromHtml("#FFF8E1"); // 黄色

                            // 正標高列のみ強調
                            ws.Cell(row, 8).Style.Font.Bold = true;
                            ws.Cell(row, 8).Style.Font.FontColor = XLColor.FromHtml("#1565C0");
                            row++;
                        }
                    }
                }
            }

            // Widths are fitted after both tables and the caption exist, so the widest content of
            // either table sets each column.
            ws.Columns().AdjustToContents();
        }

        /// <summary>③ アンテナ高・地盤高シート</summary>
        private void CreateAntennaSheet(XLWorkbook wb, List<MainWindow.AnalysisResult> results)
        {
            var ws = wb.Worksheets.Add("アンテナ高・地盤高");

            // 見出し行
            var headers = new[] { "点名", "楕円体高(m)", "アンテナ高(m)", "ジオイド高(m)", "正標高(m) ★", "備考" };
            var headerRange = ws.Range(1, 1, 1, headers.Length);
            headerRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#1F4E79");
            headerRange.Style.Font.FontColor = XLColor.White;
            headerRange.Style.Font.Bold = true;

            for (int i = 0; i < headers.Length; i++)
                ws.Cell(1, i + 1).Value = headers[i];

            int row = 2;
            foreach (var r in results)
            {
                double lat = ParseDouble(r.Lat);
                double lon = ParseDouble(r.Lon);
                double hgt = ParseDouble(r.Hgt);
                double geoid = GetGeoidHeight(lat, lon);
                // Same computation as the other sheets. Here the geoid height also gets its own
                // column, so each orthometric height can be checked by hand from columns 2 to 4.
                double orthoHeight = (!double.IsNaN(hgt) && !double.IsNaN(geoid)) ? hgt - r.AntennaHeight - geoid : double.NaN;

                ws.Cell(row, 1).Value = r.FileName;
                ws.Cell(row, 2).Value = r.Hgt;
                ws.Cell(row, 3).Value = r.AntennaHeight.ToString("F4");
                ws.Cell(row, 4).Value = double.IsNaN(geoid) ? "-" : geoid.ToString("F4");
                ws.Cell(row, 5).Value = double.IsNaN(orthoHeight) ? "-" : orthoHeight.ToString("F4");
                // The remarks column is left blank in every row.
                ws.Cell(row, 6).Value = "";

                // 正標高列のみ色付きで強調
                ws.Cell(row, 5).Style.Fill.BackgroundColor = XLColor.FromHtml("#FFFACD");
                ws.Cell(row, 5).Style.Font.Bold = true;
                ws.Cell(row, 5).Style.Font.FontColor = XLColor.FromHtml("#1565C0");
                row++;
            }

            // 注記
            row++;
            // Row was advanced once past the last data row, so one blank row separates the table
            // from this note.
            ws.Cell(row, 1).Value = "※ 正標高 = 楕円体高 − アンテナ高 − ジオイド高（GSI gravimetric geoid model）";
            ws.Cell(row, 1).Style.Font.FontColor = XLColor.Gray;
            ws.Cell(row, 1).Style.Font.Italic = true;
            ws.Cell(row, 1).Style.Font.FontSize = 9;
            // The note is merged across all six header columns, A to F.
            ws.Range(row, 1, row, headers.Length).Merge();

            ws.Columns().AdjustToContents();
        }

        /// <summary>
        /// Returns NaN for NaN input, and when the geoid calculation gives no value (e.g. outside
        /// the model) or throws, so the orthometric height shows "-" rather than a wrong number.
        /// </summary>
        private static double GetGeoidHeight(double lat, double lon)
        {
            try
            {
                if (double.IsNaN(lat) || double.IsNaN(lon)) return double.NaN;
                return GeoidCorrection.CalculateGeoidHeight(lat, lon) ?? double.NaN;
            }
            catch { return double.NaN; }
        }

        /// <summary>
        /// Parsing uses the invariant culture with NumberStyles.Float, so "35.6812" parses with a
        /// dot on any system locale, while "35,6812" yields NaN. Blank text and the "-" placeholder
        /// used for missing values return NaN without a parse attempt.
        /// </summary>
        private static double ParseDouble(string s)
        {
            if (string.IsNullOrWhiteSpace(s) || s == "-") return double.NaN;
            return double.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : double.NaN;
        }
    }
}
