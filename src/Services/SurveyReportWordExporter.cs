/*
 * Builds a Word report from a SurveyReport using the Open XML SDK, with an A4 page and fixed
 * sections of label/value tables and per-point data tables. Export creates the package, installs
 * the default run style, and appends the section properties first. Every helper then inserts its
 * paragraph or table before the body's last child, so the section properties stay at the end and
 * the sections appear in the order they are called. AddInfoTable and AddDataTable both build on
 * CreateBaseTable and MakeCell. Sections with no data (equipment, plane coordinates, heights,
 * notes) are left out.
 */
using BaselineSolver.Models;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace BaselineSolver.Services;

public class SurveyReportWordExporter
{
    /// <summary>
    /// Colours are six-digit hex RGB strings without a leading '#', in the form Open XML expects
    /// for Fill and Color values; the helpers below share them.
    /// </summary>
    private const string C_HEADER_BG   = "1F4E79";
    private const string C_HEADER2_BG  = "2E75B6";
    private const string C_ACCENT_BG   = "DDEEFF";
    private const string C_YELLOW_BG   = "FFFACD";
    private const string C_ACCENT_FG   = "1565C0";
    private const string C_DARKRED     = "8B0000";
    private const string C_GRAY        = "808080";
    private const string C_WHITE       = "FFFFFF";

    /// <summary>
    /// Writes the whole document in one pass and saves at the end; the helpers require the section
    /// properties to already be the body's last child.
    /// </summary>
    public void Export(string filePath, SurveyReport report)
    {
        using WordprocessingDocument doc = WordprocessingDocument.Create(filePath, WordprocessingDocumentType.Document);
        MainDocumentPart mainPart = doc.AddMainDocumentPart();
        mainPart.Document = new Document(new Body());
        Body? body = mainPart.Document.Body;

        // Document defaults give 11 pt text (the FontSize value is in half-points, 22 → 11 pt) to
        // any run that sets no size of its own.
        AddStyles(mainPart);

        // Sizes are in twips (1/1440 inch): 11906 × 16838 is A4, and 1134 twips ≈ 20 mm margins,
        // leaving 11906 − 2×1134 = 9638 twips of text width for the 9000-twip tables.
        var sectPr = new SectionProperties(
            new PageSize { Width = 11906, Height = 16838 },
            new PageMargin { Top = 1134, Bottom = 1134, Left = 1134U, Right = 1134U });
        // Appended before any content so that every later InsertBefore(…, body.LastChild) places
        // content ahead of it.
        body!.AppendChild(sectPr);

        AddTitle(body, "公共測量成果簿");
        AddSeparator(body);

        AddHeading2(body, "基本情報");
        // Missing contractor or surveyor names are printed as a fixed placeholder text, not as an
        // empty cell.
        AddInfoTable(body, new[,]
        {
            { "事業名",     report.ProjectName },
            { "測量地域",   report.SurveyArea },
            { "測量目的",   report.SurveyPurpose },
            { "実施日",     report.SurveyDate.ToString("yyyy年MM月dd日") },
            { "受注者",     report.Contractor ?? "（未入力）" },
            { "作業者",     report.Surveyor ?? "（未入力）" },
        });

        AddHeading2(body, "作業規程");
        AddInfoTable(body, new[,]
        {
            { "準拠規程",   report.WorkStandard },
            { "精度区分",   report.AccuracyClass },
            { "測地基準系", report.GeodeticDatum },
        });

        // The equipment section is emitted only when a receiver name is present; the serial rows
        // use a full-width space to indent their labels under the item they belong to.
        if (!string.IsNullOrEmpty(report.GnssReceiver))
        {
            AddHeading2(body, "使用機器");
            AddInfoTable(body, new[,]
            {
                { "GNSS受信機",           report.GnssReceiver },
                { "　S/N",               report.ReceiverSerialNo ?? "（未入力）" },
                { "アンテナ",             report.Antenna         ?? "（未入力）" },
                { "　S/N",               report.AntennaSerialNo  ?? "（未入力）" },
            });
        }

        // Counted once here for the "accepted / total" row, e.g. 5 accepted of 7 points prints "5
        // / 7".
        int acceptedCount = report.Points.Count(p => p.IsAccepted);

        AddHeading2(body, "精度管理");
        AddInfoTable(body, new[,]
        {
            { "セッション数",   $"{report.SessionCount}" },
            { "観測点数",       $"{report.Points.Count}" },
            { "平均水平精度",   $"{report.AverageHorizontalPrecision:F2} mm" },
            { "平均垂直精度",   $"{report.AverageVerticalPrecision:F2} mm" },
            { "最大水平精度",   $"{report.MaxHorizontalPrecision:F2} mm" },
            { "合格点数",       $"{acceptedCount} / {report.Points.Count}" },
        });

        AddHeading2(body, "観測成果一覧（測地座標）");
        // okFlags runs in parallel with dataRows, so row r's last column (the verdict) is coloured
        // by the acceptance flag at index r.
        AddDataTable(body,
            headers: new[] { "点名", "緯度（°）", "経度（°）", "楕円体高(m)", "水平精度(mm)", "垂直精度(mm)", "判定" },
            headerBg: C_HEADER_BG,
            dataRows: report.Points.Select(pt => new[]
            {
                pt.PointName,
                pt.Latitude.ToString("F9"),
                pt.Longitude.ToString("F9"),
                pt.EllipsoidHeight.ToString("F4"),
                pt.HorizontalPrecision.ToString("F2"),
                pt.VerticalPrecision.ToString("F2"),
                pt.IsAccepted ? "合格" : "不合格",
            }).ToArray(),
            okFlags: report.Points.Select(p => p.IsAccepted).ToArray());

        // Only points with an X value get a plane-coordinate row; points without a zone number
        // show "-" in the zone column.
        var xyPoints = report.Points.Where(p => p.X.HasValue).ToList();
        if (xyPoints.Any())
        {
            AddHeading2(body, "観測成果一覧（平面直角座標）");
            AddDataTable(body,
                headers: new[] { "点名", "座標系", "X座標(m)", "Y座標(m)", "標高(m)", "水平精度(mm)", "判定" },
                headerBg: C_HEADER2_BG,
                dataRows: xyPoints.Select(pt => new[]
                {
                    pt.PointName,
                    pt.CoordinateSystemNo.HasValue ? CoordinateConverter.GetZoneName(pt.CoordinateSystemNo.Value) : "-",
                    pt.X!.Value.ToString("F3"),
                    pt.Y!.Value.ToString("F3"),
                    pt.Elevation.HasValue ? pt.Elevation.Value.ToString("F3") : "-",
                    pt.HorizontalPrecision.ToString("F2"),
                    pt.IsAccepted ? "合格" : "不合格",
                }).ToArray(),
                okFlags: xyPoints.Select(p => p.IsAccepted).ToArray());
        }

        // Only points with an elevation are listed, which is why Elevation can be read directly in
        // the rows below; passing null okFlags leaves every cell with normal striping and no
        // verdict colouring.
        var heightPoints = report.Points.Where(p => p.Elevation.HasValue).ToList();
        if (heightPoints.Any())
        {
            AddHeading2(body, "標高成果表");
            AddDataTable(body,
                headers: new[] { "点名", "楕円体高(m)", "ジオイド高(m)", "標高(m)", "垂直精度(mm)", "ジオイドモデル" },
                headerBg: C_HEADER_BG,
                dataRows: heightPoints.Select(pt => new[]
                {
                    pt.PointName,
                    pt.EllipsoidHeight.ToString("F4"),
                    pt.GeoidHeight.HasValue ? pt.GeoidHeight.Value.ToString("F3") : "-",
                    pt.Elevation!.Value.ToString("F3"),
                    pt.VerticalPrecision.ToString("F2"),
                    pt.GeoidModel ?? "-",
                }).ToArray(),
                okFlags: null);
        }

        AddHeading2(body, "標準偏差・信頼区間（95%）");
        // Latitude and longitude values are multiplied by 3600 for the seconds columns and heights
        // by 1000 for the mm columns, e.g. StdDevLat 0.000001 prints 0.0036 and StdDevHeight
        // 0.0021 prints 2.10.
        AddDataTable(body,
            headers: new[] { "点名", "緯度σ(秒)", "経度σ(秒)", "高さσ(mm)", "95%CI_B(秒)", "95%CI_L(秒)", "95%CI_h(mm)" },
            headerBg: C_HEADER_BG,
            dataRows: report.Points.Select(pt => new[]
            {
                pt.PointName,
                (pt.StdDevLat * 3600.0).ToString("F4"),
                (pt.StdDevLon * 3600.0).ToString("F4"),
                (pt.StdDevHeight * 1000.0).ToString("F2"),
                (pt.ConfidenceIntervalLat * 3600.0).ToString("F4"),
                (pt.ConfidenceIntervalLon * 3600.0).ToString("F4"),
                (pt.ConfidenceIntervalHeight * 1000.0).ToString("F2"),
            }).ToArray(),
            okFlags: null);

        // Notes go in as one run, so line breaks inside the string are not turned into separate
        // Word lines.
        if (!string.IsNullOrEmpty(report.Notes))
        {
            AddHeading2(body, "備考");
            var notePara = new Paragraph(new Run(
                new RunProperties(new Color { Val = C_GRAY }, new FontSize { Val = "18" }),
                new Text(report.Notes)));
            body.InsertBefore(notePara, body.LastChild);
        }

        AddSeparator(body);
        // The timestamp comes from the local clock at export time, not from the report data.
        var footerPara = new Paragraph(
            new ParagraphProperties(new Justification { Val = JustificationValues.Center }),
            new Run(
                new RunProperties(new Color { Val = C_GRAY }, new FontSize { Val = "16" }),
                new Text($"作成日時：{DateTime.Now:yyyy年MM月dd日 HH時mm分}　作成ソフト：NormeTro Sigma")));
        body.InsertBefore(footerPara, body.LastChild);

        // Saves the main part explicitly before the using block disposes the package.
        mainPart.Document.Save();
    }

    // ── Word helpers ────────────────────────────────────────────────

    private static void AddTitle(Body body, string text)
    {
        // FontSize is in half-points (52 → 26 pt) and After is in twentieths of a point (240 → 12
        // pt of space below).
        var para = new Paragraph(
            new ParagraphProperties(
                new Justification { Val = JustificationValues.Center },
                new SpacingBetweenLines { After = "240" }),
            new Run(
                new RunProperties(
                    new Bold(),
                    new FontSize { Val = "52" },
                    new RunFonts { Ascii = "MS Gothic", EastAsia = "MS Gothic" }),
                new Text(text)));
        body.InsertBefore(para, body.LastChild);
    }

    private static void AddHeading2(Body body, string text)
    {
        // Before and After are 8 pt and 4 pt; the colour reuses the table header colour so
        // headings match the table headers.
        var para = new Paragraph(
            new ParagraphProperties(new SpacingBetweenLines { Before = "160", After = "80" }),
            new Run(
                new RunProperties(new Bold(), new FontSize { Val = "24" },
                    new Color { Val = C_HEADER_BG },
                    new RunFonts { Ascii = "MS Gothic", EastAsia = "MS Gothic" }),
                new Text(text)));
        body.InsertBefore(para, body.LastChild);
    }

    private static void AddSeparator(Body body)
    {
        // An empty paragraph whose bottom border (Size 6 = 0.75 pt, in eighths of a point) draws a
        // full-width rule.
        var para = new Paragraph(
            new ParagraphProperties(
                new ParagraphBorders(
                    new BottomBorder { Val = BorderValues.Single, Size = 6, Space = 1, Color = C_HEADER_BG })));
        body.InsertBefore(para, body.LastChild);
    }

    private static void AddInfoTable(Body body, string[,] rows)
    {
        int rowCount = rows.GetLength(0);
        // Column widths 2000 + 7000 = 9000 twips match the data tables' total, so the two kinds of
        // table line up.
        var table = CreateBaseTable(new[] { 2000U, 7000U });

        for (int i = 0; i < rowCount; i++)
        {
            var row = new TableRow();
            // The label cell is shaded and bold; the value cell gets no background because passing
            // no colour skips the Shading element.
            row.AppendChild(MakeCell(rows[i, 0], 2000U, C_ACCENT_BG, bold: true));
            row.AppendChild(MakeCell(rows[i, 1], 7000U));
            table.AppendChild(row);
        }

        body.InsertBefore(table, body.LastChild);
        // The empty paragraph keeps consecutive tables apart, so that two tables placed directly
        // one after another do not merge.
        body.InsertBefore(new Paragraph(), body.LastChild);
    }

    private static void AddDataTable(Body body,
        string[] headers, string headerBg, string[][] dataRows, bool[]? okFlags)
    {
        int cols    = headers.Length;
        // Integer division spreads 9000 twips over the columns, e.g. 7 columns → 1285 each (8995
        // total) and 6 → 1500 each; zero headers would throw a divide-by-zero.
        uint colW   = (uint)(9000 / cols);
        var table   = CreateBaseTable(Enumerable.Repeat(colW, cols).ToArray());

        var headerRow = new TableRow();
        foreach (string h in headers)
            headerRow.AppendChild(MakeCell(h, colW, headerBg, bold: true, fontColor: C_WHITE, center: true));
        table.AppendChild(headerRow);

        for (int r = 0; r < dataRows.Length; r++)
        {
            var row  = new TableRow();
            // Even-indexed rows (0, 2, 4, …) get the accent background and odd rows stay white.
            bool alt = (r % 2 == 0);
            // With no flags every row counts as accepted; with flags, a row beyond the array's
            // length counts as not accepted.
            bool ok  = okFlags == null || (r < okFlags.Length && okFlags[r]);

            for (int c = 0; c < dataRows[r].Length; c++)
            {
                // Only the last cell of a row is treated as the verdict, and only when flags were
                // supplied; it then gets a yellow background, bold text, and the accent or
                // dark-red colour depending on ok.
                bool isJudge = (c == dataRows[r].Length - 1 && okFlags != null);
                string bg    = isJudge ? C_YELLOW_BG : alt ? C_ACCENT_BG : C_WHITE;
                string fg    = isJudge ? (ok ? C_ACCENT_FG : C_DARKRED) : "000000";
                row.AppendChild(MakeCell(dataRows[r][c], colW, bg, bold: isJudge, fontColor: fg));
            }

            table.AppendChild(row);
        }

        body.InsertBefore(table, body.LastChild);
        body.InsertBefore(new Paragraph(), body.LastChild);
    }

    private static Table CreateBaseTable(uint[] colWidths)
    {
        // Sums as long before narrowing so that the addition itself cannot wrap around in uint
        // arithmetic.
        uint tableWidth = (uint)colWidths.Sum(w => (long)w);

        var tblProps = new TableProperties(
            new TableWidth { Width = tableWidth.ToString(), Type = TableWidthUnitValues.Dxa },
            new TableBorders(
                new TopBorder      { Val = BorderValues.Single, Size = 4, Color = "AAAAAA" },
                new BottomBorder   { Val = BorderValues.Single, Size = 4, Color = "AAAAAA" },
                new LeftBorder     { Val = BorderValues.Single, Size = 4, Color = "AAAAAA" },
                new RightBorder    { Val = BorderValues.Single, Size = 4, Color = "AAAAAA" },
                new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4, Color = "AAAAAA" },
                new InsideVerticalBorder   { Val = BorderValues.Single, Size = 4, Color = "AAAAAA" }));

        var table = new Table(tblProps);
        var grid  = new TableGrid();
        // One GridColumn per width; the grid must have as many columns as the rows have cells for
        // Word to lay the table out as intended.
        foreach (uint w in colWidths)
            grid.AppendChild(new GridColumn { Width = w.ToString() });
        table.AppendChild(grid);
        return table;
    }

    private static TableCell MakeCell(string text, uint width,
        string? bgColor, bool bold = false, string fontColor = "000000", bool center = false)
    {
        // The explicit 10 pt size (20 half-points) overrides the 11 pt document default for all
        // table text.
        var rProps = new RunProperties(
            new RunFonts { Ascii = "MS Gothic", EastAsia = "MS Gothic" },
            new FontSize { Val = "20" },
            new Color    { Val = fontColor });
        // Bold is appended after the existing children, keeping the font, size and colour elements
        // in the order set above.
        if (bold) rProps.AppendChild(new Bold());

        var pProps = new ParagraphProperties(
            new SpacingBetweenLines { Before = "0", After = "0" });
        if (center)
            pProps.AppendChild(new Justification { Val = JustificationValues.Center });

        // A null text becomes an empty run, so a null cell value yields a blank cell rather than
        // an exception.
        var para = new Paragraph(pProps,
            new Run(rProps, new Text(text ?? "")));

        var cellProps = new TableCellProperties(
            new TableCellWidth { Width = width.ToString(), Type = TableWidthUnitValues.Dxa },
            new TableCellMargin(
                new TopMargin    { Width = "60",  Type = TableWidthUnitValues.Dxa },
                new BottomMargin { Width = "60",  Type = TableWidthUnitValues.Dxa },
                new LeftMargin   { Width = "120", Type = TableWidthUnitValues.Dxa },
                new RightMargin  { Width = "120", Type = TableWidthUnitValues.Dxa }));

        // A Clear pattern with Fill paints a solid background; when bgColor is null no shading is
        // written and the cell shows the page background.
        if (bgColor != null)
            cellProps.AppendChild(new Shading
            {
                Val   = ShadingPatternValues.Clear,
                Fill  = bgColor,
                Color = "auto"
            });

        return new TableCell(cellProps, para);
    }

    // ── Styles ──────────────────────────────────────────────────────

    private static void AddStyles(MainDocumentPart mainPart)
    {
        // Creates the styles part that holds only document defaults; no named styles are defined,
        // so every paragraph formats itself directly.
        var stylesPart = mainPart.AddNewPart<StyleDefinitionsPart>();
        stylesPart.Styles = new Styles(
            new DocDefaults(
                new RunPropertiesDefault(
                    new RunPropertiesBaseStyle(
                        new RunFonts { Ascii = "MS Gothic", EastAsia = "MS Gothic" },
                        new FontSize { Val = "22" }))));
    }
}
