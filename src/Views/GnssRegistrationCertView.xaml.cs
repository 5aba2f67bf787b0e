/*
 * Backs a WPF window that checks a GNSS receiver against three known baselines and writes the
 * results into a Word form. Both the calculate and export buttons read the selected tab, build
 * three BaselineResult rows through Calculate1Grade or Calculate2Grade and Calc, and then show
 * them in a message box or pass them to ExportWord. For the first tab only, CalculateClosureDiff
 * adds a closure check: it shifts the stations' epoch coordinates to the current period, sums two
 * observed baselines per route and compares the estimated endpoint with the station. Every click
 * reads its inputs fresh from the text boxes, so nothing carries over between clicks and the
 * buttons can be used in any order.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace BaselineSolver.Views
{
    public partial class GnssRegistrationCertView : Window
    {
        public GnssRegistrationCertView() { InitializeComponent(); }

        // ================================================================
        // 計算処理
        // ================================================================
        private void BtnCalculate_Click(object sender, RoutedEventArgs e)
        {
            // Any exception from the calculation or formatting lands in the catch below, so a
            // failed run leaves the status text unchanged.
            try
            {
                // Tab index 0 selects the grade-1 set of text boxes, and every other index falls
                // through to grade 2.
                bool is1Grade = TabGrade.SelectedIndex == 0;
                var results = is1Grade ? Calculate1Grade() : Calculate2Grade();

                // 結果サマリーをポップアップ表示
                var sb = new System.Text.StringBuilder();
                sb.AppendLine(is1Grade ? "【1級 2周波スタティック法（長距離基線 10km）】" : "【2級 1周波スタティック法（短距離基線 1km）】");
                sb.AppendLine();
                sb.AppendLine($"{"基線",-12} {"Δx(mm)",7} {"Δy(mm)",7} {"Δz(mm)",7}  {"Δn(mm)",7} {"Δe(mm)",7} {"Δu(mm)",7}  {"水平",6} {"高さ",6}");
                sb.AppendLine(new string('─', 80));
                foreach (var r in results)
                {
                    // Deltas are stored in metres and multiplied by 1000 to print millimetres with
                    // one decimal; for example DeltaX = -0.0123 prints as -12.3.
                    sb.AppendLine($"{r.BaselineName,-12} {r.DeltaX*1000,7:F1} {r.DeltaY*1000,7:F1} {r.DeltaZ*1000,7:F1}  " +
                                  $"{r.DeltaN*1000,7:F1} {r.DeltaE*1000,7:F1} {r.DeltaU*1000,7:F1}  " +
                                  $"{(r.HorizPass ? "OK" : "NG"),6} {(r.VertPass ? "OK" : "NG"),6}");
                }
                // The closure section is appended only for grade 1, and only when
                // BuildClosureDiffText returns non-empty text. It returns empty text when the SD13
                // X baseline box or the No.13 latitude box is blank.
                if (is1Grade)
                {
                    string closureDiffText = BuildClosureDiffText();
                    if (!string.IsNullOrEmpty(closureDiffText))
                        sb.Append(closureDiffText);
                }
                TbStatus.Text = "計算完了";
                // The status text is set before the modal box opens, so it already reads complete
                // while the results are on screen.
                MessageBox.Show(sb.ToString(), "較差・判定結果", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("計算エラー:\n" + ex.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ================================================================
        // Word出力 (OpenXML)
        // ================================================================
        private void BtnExportWord_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Results are computed before the save dialog opens, so a calculation exception is
                // reported before any file is created.
                bool is1Grade = TabGrade.SelectedIndex == 0;
                var results = is1Grade ? Calculate1Grade() : Calculate2Grade();

                var dlg = new SaveFileDialog
                {
                    Title = "別紙６ Wordファイルを保存",
                    Filter = "Wordファイル (*.docx)|*.docx",
                    FileName = $"別紙6_{(is1Grade ? "1級" : "2級")}_{DateTime.Now:yyyyMMdd}.docx",
                    DefaultExt = ".docx"
                };
                // ShowDialog returns a nullable bool. Anything but true, such as cancel or closing
                // the dialog, leaves without writing a file.
                if (dlg.ShowDialog() != true) return;

                // The status update and the open prompt run only if ExportWord returned without
                // throwing.
                ExportWord(dlg.FileName, results, is1Grade);
                TbStatus.Text = "保存完了: " + Path.GetFileName(dlg.FileName);
                if (MessageBox.Show("別紙６を保存しました。\n" + dlg.FileName + "\n\nWordで開きますか？", "保存完了",
                    MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Word出力エラー:\n" + ex.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) { Close(); }

        // ================================================================
        // 基線計算ロジック
        // ================================================================
        private class BaselineResult
        {
            public string BaselineName { get; set; } = "";
            public double ObsX { get; set; }
            public double ObsY { get; set; }
            public double ObsZ { get; set; }
            public double RefX { get; set; }
            public double RefY { get; set; }
            public double RefZ { get; set; }
            /// <summary>
            /// Delta fields hold observed minus reference in metres. DeltaN, DeltaE and DeltaU hold
            /// the same vector as returned by EcefDeltaToNeu at the grade's origin latitude and
            /// longitude.
            /// </summary>
            public double DeltaX { get; set; }
            public double DeltaY { get; set; }
            public double DeltaZ { get; set; }
            public double DeltaN { get; set; }
            public double DeltaE { get; set; }
            public double DeltaU { get; set; }
            /// <summary>
            /// The pass flags come from CheckPerformanceCriteria on the north, east and up values;
            /// this class applies no threshold of its own.
            /// </summary>
            public bool HorizPass { get; set; }
            public bool VertPass { get; set; }
            /// <summary>
            /// DataTime is copied verbatim from the time box and is never parsed.
            /// </summary>
            public string DataTime { get; set; } = "";
            public string Method { get; set; } = "";
        }

        /// <summary>
        /// Builds the three grade-1 rows, each from its own six coordinate boxes and a time box.
        /// All rows are converted at one shared origin read from the grade-1 origin boxes, and an
        /// unparseable origin becomes 0 through ParseDouble.
        /// </summary>
        private List<BaselineResult> Calculate1Grade()
        {
            double originLat = ParseDouble(TbOriginLat1.Text);
            double originLon = ParseDouble(TbOriginLon1.Text);

            var list = new List<BaselineResult>();
            list.Add(Calc("No.1→No.13", originLat, originLon, Tb1_13_ObsX, Tb1_13_ObsY, Tb1_13_ObsZ, Tb1_13_RefX, Tb1_13_RefY, Tb1_13_RefZ, Tb1_13_Time, "2周波スタティック法"));
            list.Add(Calc("No.2→No.13", originLat, originLon, Tb2_13_ObsX, Tb2_13_ObsY, Tb2_13_ObsZ, Tb2_13_RefX, Tb2_13_RefY, Tb2_13_RefZ, Tb2_13_Time, "2周波スタティック法"));
            list.Add(Calc("No.3→No.13", originLat, originLon, Tb3_13_ObsX, Tb3_13_ObsY, Tb3_13_ObsZ, Tb3_13_RefX, Tb3_13_RefY, Tb3_13_RefZ, Tb3_13_Time, "2周波スタティック法"));
            return list;
        }

        /// <summary>
        /// Has the same shape as Calculate1Grade but uses the grade-2 boxes, the No.10 baselines
        /// and the single-frequency method label. The list order sets the row order in both the
        /// popup and the Word table.
        /// </summary>
        private List<BaselineResult> Calculate2Grade()
        {
            double originLat = ParseDouble(TbOriginLat2.Text);
            double originLon = ParseDouble(TbOriginLon2.Text);

            var list = new List<BaselineResult>();
            list.Add(Calc("No.1→No.10", originLat, originLon, Tb1_10_ObsX, Tb1_10_ObsY, Tb1_10_ObsZ, Tb1_10_RefX, Tb1_10_RefY, Tb1_10_RefZ, Tb1_10_Time, "1周波スタティック法"));
            list.Add(Calc("No.2→No.10", originLat, originLon, Tb2_10_ObsX, Tb2_10_ObsY, Tb2_10_ObsZ, Tb2_10_RefX, Tb2_10_RefY, Tb2_10_RefZ, Tb2_10_Time, "1周波スタティック法"));
            list.Add(Calc("No.3→No.10", originLat, originLon, Tb3_10_ObsX, Tb3_10_ObsY, Tb3_10_ObsZ, Tb3_10_RefX, Tb3_10_RefY, Tb3_10_RefZ, Tb3_10_Time, "1周波スタティック法"));
            return list;
        }

        /// <summary>
        /// Static, so all form state arrives through parameters. Each box is parsed with
        /// ParseDouble, so blank or malformed fields become 0 instead of throwing.
        /// </summary>
        private static BaselineResult Calc(string name, double originLat, double originLon,
            TextBox obsX, TextBox obsY, TextBox obsZ,
            TextBox refX, TextBox refY, TextBox refZ, TextBox timeBox, string method)
        {
            double x1 = ParseDouble(obsX.Text), y1 = ParseDouble(obsY.Text), z1 = ParseDouble(obsZ.Text);
            double x2 = ParseDouble(refX.Text), y2 = ParseDouble(refY.Text), z2 = ParseDouble(refZ.Text);

            // The difference is taken per axis as observed minus reference; for example x1 =
            // 10.0123 and x2 = 10.0000 give dx = 0.0123 m.
            double dx = x1 - x2, dy = y1 - y2, dz = z1 - z2;
            // The ECEF difference is turned into north, east and up components at the origin
            // latitude and longitude, so all three rows of one grade share the same origin.
            var (dn, de, du) = MainWindow.GeoConverter.EcefDeltaToNeu(originLat, originLon, dx, dy, dz);
            var (horizOk, vertOk) = MainWindow.GeoConverter.CheckPerformanceCriteria(dn, de, du);

            return new BaselineResult
            {
                BaselineName = name,
                ObsX = x1, ObsY = y1, ObsZ = z1,
                RefX = x2, RefY = y2, RefZ = z2,
                DeltaX = dx, DeltaY = dy, DeltaZ = dz,
                DeltaN = dn, DeltaE = de, DeltaU = du,
                HorizPass = horizOk, VertPass = vertOk,
                DataTime = timeBox.Text,
                Method = method
            };
        }

        // ================================================================
        // Word出力本体
        // ================================================================
        private void ExportWord(string filePath, List<BaselineResult> results, bool is1Grade)
        {
            // Creates the package at the chosen path. 'using var' disposes it when the method
            // ends, including when an exception escapes to BtnExportWord.
            using var doc = WordprocessingDocument.Create(filePath, WordprocessingDocumentType.Document);
            var mainPart = doc.AddMainDocumentPart();
            // A4 横
            var sectPr = new SectionProperties(
                new PageSize { Width = 16838U, Height = 11906U, Orient = PageOrientationValues.Landscape },
                new PageMargin { Top = 851, Bottom = 851, Left = 1134U, Right = 1134U });
            // Page size and margins are in twentieths of a point: 16838 × 11906 is A4 with the
            // long side across, the top and bottom margins of 851 are about 15 mm, and the side
            // margins of 1134 are about 20 mm. The section properties must stay the last child of
            // the body, so every later block is inserted before sectPr instead of appended.
            var body = new Body(sectPr);
            mainPart.Document = new Document(body);

            // This local helper adds a single-run paragraph ahead of sectPr. The size is in
            // half-points, so "28" is 14 pt and "16" is 8 pt.
            void Paragraph(string text, string size, bool bold = false)
            {
                var rPr = new RunProperties(new FontSize { Val = size });
                if (bold) rPr.AppendChild(new Bold());
                body.InsertBefore(new Paragraph(new Run(rPr, new Text(text) { Space = SpaceProcessingModeValues.Preserve })), sectPr);
            }

            Paragraph("別紙６　GNSS測量機 性能確認結果（" +
                (is1Grade ? "1級 2周波スタティック法・10km" : "2級 1周波スタティック法・1km") + "）", "28", true);

            // The info table has four columns totalling 10800 twips (7.5 inches), laid out as
            // label, value, label, value. The values are raw text box contents, and the creation
            // date is today's date.
            var header = MakeTable(new uint[] { 1800, 3600, 1800, 3600 });
            header.Append(MakeTR(new[] { MakeTH("受信機名", 1800u), MakeTC(TbReceiverName.Text, 3600u),
                                         MakeTH("アンテナ名", 1800u), MakeTC(TbAntennaName.Text, 3600u) }));
            header.Append(MakeTR(new[] { MakeTH("衛星システム", 1800u), MakeTC(TbSatSystem.Text, 3600u),
                                         MakeTH("作成日", 1800u), MakeTC(DateTime.Now.ToString("yyyy/MM/dd"), 3600u) }));
            header.Append(MakeTR(new[] { MakeTH("証明者", 1800u), MakeTC(TbCertifier.Text, 3600u),
                                         MakeTH("確認者", 1800u), MakeTC(TbChecker.Text, 3600u) }));
            body.InsertBefore(header, sectPr);
            // An empty paragraph keeps the info table and the results table from touching, so Word
            // does not merge them into one table.
            body.InsertBefore(new Paragraph(), sectPr);

            // 基線ベクトルの比較（較差は観測 − 基準、mm）
            var widths = new uint[] { 1600, 1000, 1000, 1000, 1000, 1000, 1000, 900, 900, 2100, 2000 };
            // Eleven columns sum to 13500 twips, which fits in the 14570 left between the side
            // margins (16838 − 2 × 1134). The same widths array feeds the header row and every
            // data row, so the cells stay on the grid.
            var table = MakeTable(widths);
            table.Append(MakeTRHeader(new[] {
                ("基線", widths[0]), ("Δx (mm)", widths[1]), ("Δy (mm)", widths[2]), ("Δz (mm)", widths[3]),
                ("Δn (mm)", widths[4]), ("Δe (mm)", widths[5]), ("Δu (mm)", widths[6]),
                ("水平", widths[7]), ("高さ", widths[8]), ("観測日時", widths[9]), ("観測方法", widths[10]) }));
            foreach (var r in results)
            {
                // Values are printed in millimetres with one decimal, and each pass cell gets one
                // of two shading colours chosen by its flag.
                table.Append(MakeTR(new[] {
                    MakeTC(r.BaselineName, widths[0]),
                    MakeTC($"{r.DeltaX * 1000:F1}", widths[1]), MakeTC($"{r.DeltaY * 1000:F1}", widths[2]),
                    MakeTC($"{r.DeltaZ * 1000:F1}", widths[3]), MakeTC($"{r.DeltaN * 1000:F1}", widths[4]),
                    MakeTC($"{r.DeltaE * 1000:F1}", widths[5]), MakeTC($"{r.DeltaU * 1000:F1}", widths[6]),
                    MakeTC(r.HorizPass ? "良好" : "不良", widths[7], r.HorizPass ? "E8F5E9" : "FFEBEE"),
                    MakeTC(r.VertPass ? "良好" : "不良", widths[8], r.VertPass ? "E8F5E9" : "FFEBEE"),
                    MakeTC(r.DataTime, widths[9]), MakeTC(r.Method, widths[10]) }));
            }
            body.InsertBefore(table, sectPr);
            // This is fixed text and is written the same way whatever the computed results are.
            Paragraph("判定基準: 水平 |Δn|,|Δe| ≤ 15mm、高さ |Δu| ≤ 50mm", "16");
            body.InsertBefore(new Paragraph(), sectPr);

            // Grade 1 adds the station coordinate table and the closure section; grade 2 ends
            // after the criteria note.
            if (is1Grade)
            {
                Paragraph("電子基準点・既知点の座標（元期）", "20", true);
                var pts = MakeTable(new uint[] { 1600, 2600, 2600, 1800, 3000 });
                pts.Append(MakeTRHeader(new[] { ("点名", 1600u), ("緯度 (°)", 2600u), ("経度 (°)", 2600u), ("楕円体高 (m)", 1800u), ("備考", 3000u) }));
                // The four points are listed in a fixed order, and their cells copy the typed text
                // unparsed, so the table shows exactly what was entered, including blanks.
                foreach (var (name, lat, lon, h, note) in new[]
                {
                    ("下館", TbShimodate_Lat, TbShimodate_Lon, TbShimodate_H, TbShimodate_Note),
                    ("No.13", TbNo13_Lat, TbNo13_Lon, TbNo13_H, TbNo13_Note),
                    ("守谷", TbMoriya_Lat, TbMoriya_Lon, TbMoriya_H, TbMoriya_Note),
                    ("出島", TbDejima_Lat, TbDejima_Lon, TbDejima_H, TbDejima_Note)
                })
                {
                    pts.Append(MakeTR(new[] { MakeTC(name, 1600u), MakeTC(lat.Text, 2600u), MakeTC(lon.Text, 2600u),
                                              MakeTC(h.Text, 1800u), MakeTC(note.Text, 3000u) }));
                }
                body.InsertBefore(pts, sectPr);
                body.InsertBefore(new Paragraph(), sectPr);
                // The closure section is inserted last, still before sectPr. It returns without
                // adding anything when its required boxes are blank.
                AppendClosureDiffToWord(body, sectPr);
            }

            // Saves the main part explicitly; the package itself is closed when doc is disposed at
            // the end of the method.
            mainPart.Document.Save();
        }

        // ================================================================
        // OpenXML ヘルパーメソッド
        // ================================================================
        private static Table MakeTable(uint[] colWidths)
        {
            // Sums the column widths to get the table width; for example {1800, 3600, 1800, 3600}
            // gives 10800 twips.
            uint totalW = 0;
            foreach (uint w in colWidths) totalW += w;

            // Border sizes are in eighths of a point, so 6 gives a 0.75 pt outer frame and 4 a 0.5
            // pt inner grid. The fixed layout makes Word keep the given widths instead of
            // auto-fitting them to the content.
            var tblProp = new TableProperties(
                new TableWidth { Width = totalW.ToString(), Type = TableWidthUnitValues.Dxa },
                new TableBorders(
                    new TopBorder { Val = BorderValues.Single, Size = 6, Color = "000000" },
                    new BottomBorder { Val = BorderValues.Single, Size = 6, Color = "000000" },
                    new LeftBorder { Val = BorderValues.Single, Size = 6, Color = "000000" },
                    new RightBorder { Val = BorderValues.Single, Size = 6, Color = "000000" },
                    new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4, Color = "000000" },
                    new InsideVerticalBorder { Val = BorderValues.Single, Size = 4, Color = "000000" }),
                new TableLayout { Type = TableLayoutValues.Fixed }
            );

            var table = new Table(tblProp);
            // The grid must follow the table properties and come before any rows. Callers append
            // rows only after this method returns, which keeps that order.
            var tblGrid = new TableGrid();
            foreach (uint w in colWidths)
                tblGrid.AppendChild(new GridColumn { Width = w.ToString() });
            table.AppendChild(tblGrid);
            return table;
        }

        /// <summary>
        /// Builds a header row from (text, width) pairs, so each caption stays next to its width at
        /// the call site.
        /// </summary>
        private static TableRow MakeTRHeader(IEnumerable<(string text, uint width)> cols)
        {
            var row = new TableRow();
            foreach (var (text, width) in cols)
                row.AppendChild(MakeTH(text, width));
            return row;
        }

        /// <summary>
        /// Cells are appended in the order given, and that order is the column order.
        /// </summary>
        private static TableRow MakeTR(IEnumerable<TableCell> cells)
        {
            var row = new TableRow();
            foreach (var c in cells) row.AppendChild(c);
            return row;
        }

        /// <summary>
        /// Header cells share one shading colour and are bold; data cells go through MakeTC with
        /// optional shading.
        /// </summary>
        private static TableCell MakeTH(string text, uint width)
        {
            return MakeCell(text, width, bgColor: "DDEEFF", bold: true);
        }

        private static TableCell MakeTC(string text, uint width, string? bgColor = null)
        {
            return MakeCell(text, width, bgColor, bold: false);
        }

        /// <summary>
        /// Builds one centred single-paragraph cell in 8 pt (the size "16" is in half-points),
        /// using the same font for Latin and East Asian text. Paragraph spacing is zeroed so the
        /// rows stay compact.
        /// </summary>
        private static TableCell MakeCell(string text, uint width, string? bgColor, bool bold)
        {
            var rPr = new RunProperties(
                new RunFonts { Ascii = "ＭＳ 明朝", EastAsia = "ＭＳ 明朝" },
                new FontSize { Val = "16" });
            if (bold) rPr.AppendChild(new Bold());

            var pPr = new ParagraphProperties(
                new Justification { Val = JustificationValues.Center },
                new SpacingBetweenLines { Before = "0", After = "0" });
            var para = new Paragraph(
                pPr,
                new Run(rPr, new Text(text ?? "") { Space = SpaceProcessingModeValues.Preserve }));

            // Cell width is given in twentieths of a point to match the column's grid width. The
            // cell margins are 40 (2 pt) at top and bottom and 80 (4 pt) at left and right.
            var cellProp = new TableCellProperties(
                new TableCellWidth { Width = width.ToString(), Type = TableWidthUnitValues.Dxa },
                new TableCellMargin
                {
                    TopMargin = new TopMargin { Width = "40", Type = TableWidthUnitValues.Dxa },
                    BottomMargin = new BottomMargin { Width = "40", Type = TableWidthUnitValues.Dxa },
                    LeftMargin = new LeftMargin { Width = "80", Type = TableWidthUnitValues.Dxa },
                    RightMargin = new RightMargin { Width = "80", Type = TableWidthUnitValues.Dxa }
                },
                new VerticalTextAlignmentOnPage { Val = VerticalJustificationValues.Center });
            // Shading is added only when a colour is supplied, so plain data cells keep the page
            // background.
            if (bgColor != null)
                cellProp.AppendChild(new Shading { Val = ShadingPatternValues.Clear, Fill = bgColor, Color = "auto" });

            return new TableCell(cellProp, para);
        }

        // ================================================================
        // パーサー
        // ================================================================
        private static double ParseDouble(string s)
        {
            // Both the full-width comma and the ASCII comma become a decimal point, and parsing
            // uses the invariant culture. So "35，123" and "35,123" both read as 35.123 whatever
            // the system locale is.
            s = s.Trim().Replace("，", ".").Replace(",", ".");
            // Any text that still fails to parse, including an empty box, yields 0 instead of an
            // error, so blank fields enter the calculations as zero.
            return double.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : 0;
        }

        // ================================================================
        // 1級の追加要件: 電子基準点間の閉合差計算
        // ================================================================
        private class ClosureDiffResult
        {
            public string Route1Name { get; set; } = "";
            /// <summary>
            /// Route differences are estimated position minus station position, in metres, as
            /// north, east and up components. The pass flags compare them with limits in metres,
            /// while HorizLimitMm and VertLimitMm hold the same limits in millimetres for display.
            /// </summary>
            public double Route1_DiffN { get; set; }
            public double Route1_DiffE { get; set; }
            public double Route1_DiffU { get; set; }
            public bool Route1_HorizPass { get; set; }
            public bool Route1_VertPass { get; set; }

            public string Route2Name { get; set; } = "";
            public double Route2_DiffN { get; set; }
            public double Route2_DiffE { get; set; }
            public double Route2_DiffU { get; set; }
            public bool Route2_HorizPass { get; set; }
            public bool Route2_VertPass { get; set; }

            public double HorizLimitMm { get; set; }
            public double VertLimitMm { get; set; }

            /// <summary>
            /// Holds the corrected current-period coordinates of the three stations in degrees and
            /// metres, so both the popup and the document can show the values the check used.
            /// </summary>
            public (double lat, double lon, double h) ShimodateNow { get; set; }
            public (double lat, double lon, double h) MoriyaNow { get; set; }
            public (double lat, double lon, double h) DejimaNow { get; set; }
        }

        // セミ・ダイナミック補正適用（今期のΔ座標を計算し、補正後の座標セットを返す）
        private static (double lat, double lon, double h) ApplySemiDynamic(double latEpoch, double lonEpoch, double hEpoch)
        {
            // Looks up the crustal-deformation shift for the point. When any of the three
            // components is null, the point is returned unchanged at its epoch coordinates.
            var (dLat, dLon, dH) = Services.GeoidCorrection.GetCrustDeformation(latEpoch, lonEpoch);
            if (!dLat.HasValue || !dLon.HasValue || !dH.HasValue)
                return (latEpoch, lonEpoch, hEpoch);
            
            // The latitude and longitude shifts are divided by 3600 before being added to degrees,
            // so they are in arc-seconds; for example dLat = 0.036 adds 0.00001°. The height shift
            // is added in metres as given.
            double lat = latEpoch + dLat.Value / 3600.0;
            double lon = lonEpoch + dLon.Value / 3600.0;
            double h = hEpoch + dH.Value;
            return (lat, lon, h);
        }

        // 電子基準点間の閉合差を計算（今期座標との差分）
        private ClosureDiffResult CalculateClosureDiff()
        {
            // 観測座標（元期）と基線ベクトルを取得
            double shimodate_lat = ParseDouble(TbShimodate_Lat.Text);
            double shimodate_lon = ParseDouble(TbShimodate_Lon.Text);
            double shimodate_h = ParseDouble(TbShimodate_H.Text);

            // Only No.13's latitude and longitude are read, because No.13 serves only as the
            // origin for turning the closure vectors into north, east and up.
            double no13_lat = ParseDouble(TbNo13_Lat.Text);
            double no13_lon = ParseDouble(TbNo13_Lon.Text);

            double moriya_lat = ParseDouble(TbMoriya_Lat.Text);
            double moriya_lon = ParseDouble(TbMoriya_Lon.Text);
            double moriya_h = ParseDouble(TbMoriya_H.Text);

            double dejima_lat = ParseDouble(TbDejima_Lat.Text);
            double dejima_lon = ParseDouble(TbDejima_Lon.Text);
            double dejima_h = ParseDouble(TbDejima_H.Text);

            // Each baseline is read as ECEF component differences in metres. SD13 is the first leg
            // shared by both routes, and 13M and 13D are the second legs.
            double bl_sd13_dx = ParseDouble(TbBl_SD13_X.Text);
            double bl_sd13_dy = ParseDouble(TbBl_SD13_Y.Text);
            double bl_sd13_dz = ParseDouble(TbBl_SD13_Z.Text);

            double bl_13m_dx = ParseDouble(TbBl_13M_X.Text);
            double bl_13m_dy = ParseDouble(TbBl_13M_Y.Text);
            double bl_13m_dz = ParseDouble(TbBl_13M_Z.Text);

            double bl_13d_dx = ParseDouble(TbBl_13D_X.Text);
            double bl_13d_dy = ParseDouble(TbBl_13D_Y.Text);
            double bl_13d_dz = ParseDouble(TbBl_13D_Z.Text);

            // セミ・ダイナミック補正を適用（今期座標を計算）
            var (shimodate_lat_now, shimodate_lon_now, shimodate_h_now) = ApplySemiDynamic(shimodate_lat, shimodate_lon, shimodate_h);
            // Only the three stations are moved to the current period; the baselines and the No.13
            // origin are used as entered.
            var (moriya_lat_now, moriya_lon_now, moriya_h_now) = ApplySemiDynamic(moriya_lat, moriya_lon, moriya_h);
            var (dejima_lat_now, dejima_lon_now, dejima_h_now) = ApplySemiDynamic(dejima_lat, dejima_lon, dejima_h);

            // ECEF化（今期座標）
            var (shimodate_x, shimodate_y, shimodate_z) = MainWindow.GeoConverter.LlhToEcef(shimodate_lat_now, shimodate_lon_now, shimodate_h_now);
            // Stations are converted to ECEF so the baseline vectors can be added to them
            // component by component.
            var (moriya_x, moriya_y, moriya_z) = MainWindow.GeoConverter.LlhToEcef(moriya_lat_now, moriya_lon_now, moriya_h_now);
            var (dejima_x, dejima_y, dejima_z) = MainWindow.GeoConverter.LlhToEcef(dejima_lat_now, dejima_lon_now, dejima_h_now);

            // 路線1（下館→No.13→守谷）: 基線ベクトルの和から守谷の位置を推定
            double moriya_est_x = shimodate_x + bl_sd13_dx + bl_13m_dx;
            // Route 1 closes at Moriya. For example, Shimodate X = 100.000, SD13 dx = 20.000 and
            // 13M dx = 30.005 give an estimate of 150.005; against a current Moriya X of 150.000
            // that leaves 5 mm in X before conversion at No.13.
            double moriya_est_y = shimodate_y + bl_sd13_dy + bl_13m_dy;
            double moriya_est_z = shimodate_z + bl_sd13_dz + bl_13m_dz;

            // 閉合差 = 推定守谷 − 守谷（今期座標）
            var (r1_diffN, r1_diffE, r1_diffU) = MainWindow.GeoConverter.EcefDeltaToNeu(
                no13_lat, no13_lon, moriya_est_x - moriya_x, moriya_est_y - moriya_y, moriya_est_z - moriya_z);

            // 路線2（下館→No.13→出島）: 基線ベクトルの和から出島の位置を推定
            double dejima_est_x = shimodate_x + bl_sd13_dx + bl_13d_dx;
            // Route 2 reuses the SD13 leg and closes at Dejima instead, so any error in SD13 shows
            // up in both routes.
            double dejima_est_y = shimodate_y + bl_sd13_dy + bl_13d_dy;
            double dejima_est_z = shimodate_z + bl_sd13_dz + bl_13d_dz;

            // As in route 1, the estimate-minus-station vector is expressed in local components at
            // No.13's latitude and longitude.
            var (r2_diffN, r2_diffE, r2_diffU) = MainWindow.GeoConverter.EcefDeltaToNeu(
                no13_lat, no13_lon, dejima_est_x - dejima_x, dejima_est_y - dejima_y, dejima_est_z - dejima_z);

            // 許容量の計算（辺数N=2）
            double n = 2.0;
            // The limits grow with the square root of the side count N = 2. Horizontal is (60 + 20
            // × 1.4142) mm = 88.3 mm and vertical is (150 + 30 × 1.4142) mm = 192.4 mm, both
            // divided by 1000 for the metre comparisons.
            double horizLimitM = (60.0 + 20.0 * Math.Sqrt(n)) / 1000.0;
            double vertLimitM = (150.0 + 30.0 * Math.Sqrt(n)) / 1000.0;

            // Horizontal passes only when |N| and |E| are each within the limit, with no combined
            // horizontal length. A value exactly on the limit passes because the test is <=.
            return new ClosureDiffResult
            {
                Route1Name = "下館 → No.13 → 守谷",
                Route1_DiffN = r1_diffN,
                Route1_DiffE = r1_diffE,
                Route1_DiffU = r1_diffU,
                Route1_HorizPass = Math.Abs(r1_diffN) <= horizLimitM && Math.Abs(r1_diffE) <= horizLimitM,
                Route1_VertPass = Math.Abs(r1_diffU) <= vertLimitM,

                Route2Name = "下館 → No.13 → 出島",
                Route2_DiffN = r2_diffN,
                Route2_DiffE = r2_diffE,
                Route2_DiffU = r2_diffU,
                Route2_HorizPass = Math.Abs(r2_diffN) <= horizLimitM && Math.Abs(r2_diffE) <= horizLimitM,
                Route2_VertPass = Math.Abs(r2_diffU) <= vertLimitM,

                HorizLimitMm = horizLimitM * 1000.0,
                VertLimitMm = vertLimitM * 1000.0,

                ShimodateNow = (shimodate_lat_now, shimodate_lon_now, shimodate_h_now),
                MoriyaNow = (moriya_lat_now, moriya_lon_now, moriya_h_now),
                DejimaNow = (dejima_lat_now, dejima_lon_now, dejima_h_now)
            };
        }

        // 閉合差テキストをポップアップ表示用に生成
        private string BuildClosureDiffText()
        {
            // Returns an empty string, which the caller skips, when the first baseline X or the
            // No.13 latitude is blank. Other blank boxes still parse as 0 and are used.
            if (string.IsNullOrWhiteSpace(TbBl_SD13_X.Text) || string.IsNullOrWhiteSpace(TbNo13_Lat.Text))
                return "";

            // A failure comes back as a one-line error appended to the popup, so the baseline
            // results are still shown.
            try
            {
                var closureResult = CalculateClosureDiff();
                var sb = new System.Text.StringBuilder();
                
                sb.AppendLine();
                sb.AppendLine("═══════════════════════════════════════════");
                sb.AppendLine("電子基準点間の閉合差（1級追加要件）");
                sb.AppendLine($"許容範囲: 水平 ≤ {closureResult.HorizLimitMm:F1}mm、高さ ≤ {closureResult.VertLimitMm:F1}mm（辺数N=2）");
                sb.AppendLine();

                // 路線1
                sb.AppendLine($"【路線1】{closureResult.Route1Name}");
                // The +0.0;-0.0 format always shows a sign: 12.34 mm prints +12.3 and -5.06 prints
                // -5.1. A negative value that rounds to zero, such as -0.04, is formatted by the
                // first section and prints +0.0.
                sb.AppendLine($"  ΔN={closureResult.Route1_DiffN*1000:+0.0;-0.0}mm  " +
                              $"ΔE={closureResult.Route1_DiffE*1000:+0.0;-0.0}mm  " +
                              $"ΔU={closureResult.Route1_DiffU*1000:+0.0;-0.0}mm");
                sb.AppendLine($"  水平:{(closureResult.Route1_HorizPass ? "OK ✓" : "NG ✗")}  " +
                              $"高さ:{(closureResult.Route1_VertPass ? "OK ✓" : "NG ✗")}");
                sb.AppendLine();

                // 路線2
                sb.AppendLine($"【路線2】{closureResult.Route2Name}");
                sb.AppendLine($"  ΔN={closureResult.Route2_DiffN*1000:+0.0;-0.0}mm  " +
                              $"ΔE={closureResult.Route2_DiffE*1000:+0.0;-0.0}mm  " +
                              $"ΔU={closureResult.Route2_DiffU*1000:+0.0;-0.0}mm");
                sb.AppendLine($"  水平:{(closureResult.Route2_HorizPass ? "OK ✓" : "NG ✗")}  " +
                              $"高さ:{(closureResult.Route2_VertPass ? "OK ✓" : "NG ✗")}");
                sb.AppendLine();
                
                // 補正後の座標（確認用）
                sb.AppendLine("【セミ・ダイナミック補正後の今期座標（確認用）】");
                // Nine decimal places of a degree is about 0.1 mm on the ground, and heights are
                // shown to 0.1 mm as well.
                sb.AppendLine($"  下館: φ={closureResult.ShimodateNow.lat:F9}° λ={closureResult.ShimodateNow.lon:F9}° h={closureResult.ShimodateNow.h:F4}m");
                sb.AppendLine($"  守谷: φ={closureResult.MoriyaNow.lat:F9}° λ={closureResult.MoriyaNow.lon:F9}° h={closureResult.MoriyaNow.h:F4}m");
                sb.AppendLine($"  出島: φ={closureResult.DejimaNow.lat:F9}° λ={closureResult.DejimaNow.lon:F9}° h={closureResult.DejimaNow.h:F4}m");

                return sb.ToString();
            }
            catch (Exception ex)
            {
                return $"\n[閉合差計算エラー: {ex.Message}]";
            }
        }

        // ================================================================
        // 1級の追加要件: Word形式に閉合差計算結果を追加
        // ================================================================
        private void AppendClosureDiffToWord(Body body, SectionProperties sectPr)
        {
            // Uses the same guard as BuildClosureDiffText. With either box blank nothing is
            // written, and the document ends after the station table.
            if (string.IsNullOrWhiteSpace(TbBl_SD13_X.Text) || string.IsNullOrWhiteSpace(TbNo13_Lat.Text))
                return;

            try
            {
                // Recomputes the closure from the text boxes instead of reusing the popup's
                // result, so the file reflects the boxes at export time.
                var closureResult = CalculateClosureDiff();

                // 追加見出し
                body.InsertBefore(new Paragraph(
                    new Run(
                        new RunProperties(
                            new Bold(),
                            new FontSize { Val = "22" }),
                        new Text("電子基準点間の閉合差（1級 追加要件）"))), sectPr);

                // 許容値注記
                body.InsertBefore(new Paragraph(
                    new Run(
                        new RunProperties(new FontSize { Val = "16" }),
                        new Text($"許容範囲: 水平(ΔN,ΔE) ≤ {closureResult.HorizLimitMm:F1}mm、高さ(ΔU) ≤ {closureResult.VertLimitMm:F1}mm（辺数N=2）"))), sectPr);

                // 閉合差テーブル
                var closureTable = MakeTable(new uint[] { 2800, 1200, 1200, 1200, 1200, 1200, 1000, 1000 });
                // Eight columns totalling 10800 twips. The limit columns repeat the same N = 2
                // limits on both rows.
                closureTable.Append(MakeTRHeader(new[] {
                    ("路線", 2800u), ("ΔN (mm)", 1200u), ("ΔE (mm)", 1200u), ("ΔU (mm)", 1200u),
                    ("水平許容", 1200u), ("高さ許容", 1200u), ("水平", 1000u), ("高さ", 1000u) }));

                // Converts each route's metre values to millimetres first, so the row loop works
                // only in display units.
                var closureResults = new[]
                {
                    (closureResult.Route1Name, closureResult.Route1_DiffN * 1000d, closureResult.Route1_DiffE * 1000d, closureResult.Route1_DiffU * 1000d, closureResult.Route1_HorizPass, closureResult.Route1_VertPass),
                    (closureResult.Route2Name, closureResult.Route2_DiffN * 1000d, closureResult.Route2_DiffE * 1000d, closureResult.Route2_DiffU * 1000d, closureResult.Route2_HorizPass, closureResult.Route2_VertPass)
                };

                foreach (var (routeName, diffN, diffE, diffU, horizOk, vertOk) in closureResults)
                {
                    // Uses the same forced-sign format as the popup and the same pass/fail shading
                    // as the baseline table.
                    closureTable.Append(MakeTR(new[] {
                        MakeTC(routeName, 2800u),
                        MakeTC($"{diffN:+0.0;-0.0}", 1200u),
                        MakeTC($"{diffE:+0.0;-0.0}", 1200u),
                        MakeTC($"{diffU:+0.0;-0.0}", 1200u),
                        MakeTC($"≤{closureResult.HorizLimitMm:F1}", 1200u),
                        MakeTC($"≤{closureResult.VertLimitMm:F1}", 1200u),
                        MakeTC(horizOk ? "良好" : "不良", 1000u, bgColor: horizOk ? "E8F5E9" : "FFEBEE"),
                        MakeTC(vertOk ? "良好" : "不良", 1000u, bgColor: vertOk ? "E8F5E9" : "FFEBEE") }));
                }
                body.InsertBefore(closureTable, sectPr);
                body.InsertBefore(new Paragraph(), sectPr);

                // セミ・ダイナミック補正後の座標
                body.InsertBefore(new Paragraph(
                    new Run(
                        new RunProperties(new FontSize { Val = "16" }),
                        new Text("【セミ・ダイナミック補正後の今期座標（確認用）】"))), sectPr);

                // Each station is written as its own paragraph, not as a table row, in the same
                // order as in the popup.
                var coordRows = new[]
                {
                    ("下館", closureResult.ShimodateNow.lat, closureResult.ShimodateNow.lon, closureResult.ShimodateNow.h),
                    ("守谷", closureResult.MoriyaNow.lat, closureResult.MoriyaNow.lon, closureResult.MoriyaNow.h),
                    ("出島", closureResult.DejimaNow.lat, closureResult.DejimaNow.lon, closureResult.DejimaNow.h)
                };

                foreach (var (bsName, lat, lon, h) in coordRows)
                {
                    body.InsertBefore(new Paragraph(
                        new Run(
                            new RunProperties(new FontSize { Val = "16" }),
                            new Text($"  {bsName}: φ={lat:F9}°  λ={lon:F9}°  h={h:F4}m"))), sectPr);
                }
            }
            catch (Exception ex)
            {
                // Errors become a paragraph in the document and are not rethrown, so the export
                // still saves and reports success.
                body.InsertBefore(new Paragraph(new[] { new Run(new[] { new Text($"[閉合差計算エラー: {ex.Message}]") }) }), sectPr);
            }
        }
    }
}
