/*
 * Builds an A4 Word report from a ProvisionalAdjustmentResultDto using the Open XML SDK. The
 * report has a title and warning note, a two-column table of calculation conditions and a table of
 * adjusted points. A comparison table and a baseline-residual table follow only when they have
 * data, and a separator and timestamp line close it. Export creates the package, registers default
 * styles and appends the section properties first, then calls static helpers that each build
 * paragraphs or tables. Every helper inserts before body.LastChild, so content lands in call order
 * while the section properties stay the body's last child.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using BaselineSolver.Models;

namespace BaselineSolver.Services;

/// <summary>
/// Holds no instance state; its colour constants are six-digit hex strings without a leading '#',
/// the form the Color, Fill and border attributes take here.
/// </summary>
public class ProvisionalAdjustmentWordExporter
{
    // ── 色定数（Hex、#なし）──
    private const string C_HEADER_BG = "6A3FB5";
    /// <summary>
    /// Used only as the header background of the comparison table; the point and residual tables
    /// use C_HEADER_BG.
    /// </summary>
    private const string C_HEADER2_BG = "9C6ADE";
    /// <summary>
    /// Shades the label column of the info table and the even-indexed (first, third, ...) data
    /// rows.
    /// </summary>
    private const string C_ACCENT_BG = "F3EEFB";
    /// <summary>
    /// Applies only to the last column of a data table, and only when okFlags is passed.
    /// </summary>
    private const string C_YELLOW_BG = "FFFACD";
    /// <summary>
    /// Text colour of the last column for passing rows when okFlags is passed.
    /// </summary>
    private const string C_ACCENT_FG = "5A3D8A";
    /// <summary>
    /// Text colour of the last column for failing rows, and also of the note paragraph.
    /// </summary>
    private const string C_DARKRED = "8B0000";
    /// <summary>
    /// Used only for the footer timestamp line.
    /// </summary>
    private const string C_GRAY = "808080";
    /// <summary>
    /// Header text colour and background of odd-indexed data rows.
    /// </summary>
    private const string C_WHITE = "FFFFFF";

    /// <summary>
    /// Writes the whole report in one pass; dto.Points and dto.Residuals are enumerated, so both
    /// must be non-null, and the using declaration disposes the package when the method leaves,
    /// also on an exception.
    /// </summary>
    public void Export(string filePath, ProvisionalAdjustmentResultDto dto)
    {
        using WordprocessingDocument doc = WordprocessingDocument.Create(
            filePath, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);

        // The main part and a Body must exist before any helper runs, because every helper anchors
        // its insertions on body.LastChild.
        MainDocumentPart mainPart = doc.AddMainDocumentPart();
        mainPart.Document = new DocumentFormat.OpenXml.Wordprocessing.Document(
            new DocumentFormat.OpenXml.Wordprocessing.Body());
        Body body = mainPart.Document.Body;

        // Default run font and size come from the styles part; helper runs set MS Gothic and a
        // size explicitly, so these defaults reach only runs without their own properties.
        AddStyles(mainPart);

        // ページ設定：A4縦、余白 上下左右2.0cm
        // A4幅 = 11906 twips、高さ = 16838 twips
        // 左右余白 = 1134 twips(2.0cm) → 本文幅 = 11906 - 1134*2 = 9638 twips
        body.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.SectionProperties(
            new DocumentFormat.OpenXml.Wordprocessing.PageSize { Width = 11906, Height = 16838 },
            new DocumentFormat.OpenXml.Wordprocessing.PageMargin
            {
                Top = 1134, Bottom = 1134, Left = 1134, Right = 1134
            }));

        // ── タイトル ──
        AddTitle(body, "仮定網平均計算結果");
        // Rendered bold, centred, 9pt and in C_DARKRED by AddNoteParagraph.
        AddNoteParagraph(body, "※ この帳票は仮定点に基づく参考計算結果です。正式な測量成果（成果簿）ではありません。");
        AddSeparator(body);

        // ── 計算条件 ──
        AddHeading2(body, "計算条件");
        // Each row of the 2-D array becomes one row, column 0 the label and column 1 the value;
        // sigma shows two decimals, e.g. 1.234 becomes "1.23 mm". The timestamp here is the DTO's
        // CalculatedAt, not the export time the footer uses.
        AddInfoTable(body, new string[,]
        {
            { "計算日時",              dto.CalculatedAt.ToString("yyyy年MM月dd日 HH:mm:ss") },
            { "仮定点",               dto.ProvisionalFixedPointName },
            { "観測数",               $"{dto.ObservationCount}" },
            { "未知数",               $"{dto.UnknownCount}" },
            { "自由度",               $"{dto.DegreesOfFreedom}" },
            { "反復回数",             $"{dto.IterationCount}" },
            { "単位重量標準偏差 σ₀", $"{dto.UnitWeightSigmaMm:F2} mm" },
        });

        // ── 測点一覧 ──
        AddHeading2(body, "測点一覧（調整後座標）");
        // One row per point in dto.Points order; five columns make each 9000 / 5 = 1800 twips
        // wide, coordinates use eight decimals and height four. An empty Points list still yields
        // a table with just its header row.
        AddDataTable(body,
            new[] { "点名", "区分", "緯度（°）", "経度（°）", "楕円体高(m)" },
            C_HEADER_BG,
            dto.Points.Select(p => new[]
            {
                p.Name,
                p.IsProvisionalFixedPoint ? "仮定点（固定）" : "自由点",
                p.Latitude.ToString("F8"),
                p.Longitude.ToString("F8"),
                p.Height.ToString("F4")
            }).ToArray());

        // ── 入力座標との比較 ──
        var compared = dto.Points.Where(p => p.WasOriginallyKnown && p.Delta3DMm.HasValue).ToList();
        // Only points marked originally known that carry a 3D delta are compared; if none qualify,
        // both heading and table are left out. The null-forgiving reads below assume DeltaX,
        // DeltaY, DeltaZ and DeltaHorizontalMm are set whenever Delta3DMm is, else .Value throws
        // InvalidOperationException.
        if (compared.Any())
        {
            AddHeading2(body, "入力座標（成果値）との比較");
            // Six columns give 9000 / 6 = 1500 twips each; metre deltas show four decimals,
            // millimetre offsets one.
            AddDataTable(body,
                new[] { "点名", "ΔX(m)", "ΔY(m)", "ΔZ(m)", "水平ズレ(mm)", "3Dズレ(mm)" },
                C_HEADER2_BG,
                compared.Select(p => new[]
                {
                    p.Name,
                    p.DeltaX!.Value.ToString("F4"),
                    p.DeltaY!.Value.ToString("F4"),
                    p.DeltaZ!.Value.ToString("F4"),
                    p.DeltaHorizontalMm!.Value.ToString("F1"),
                    p.Delta3DMm!.Value.ToString("F1")
                }).ToArray());
        }

        // ── 基線残差 ──
        if (dto.Residuals.Any())
        {
            AddHeading2(body, "基線残差");
            // Three columns of 3000 twips each; the residual norm is shown with two decimals, and
            // the whole section is skipped when Residuals is empty.
            AddDataTable(body,
                new[] { "自点", "至点", "残差ノルム(mm)" },
                C_HEADER_BG,
                dto.Residuals.Select(r => new[]
                {
                    r.FromName,
                    r.ToName,
                    r.ResidualNormMm.ToString("F2")
                }).ToArray());
        }

        // ── 末尾フッターメモ ──
        AddSeparator(body);
        // The separator and this footer are both inserted before the section properties, so the
        // footer ends up as the last visible paragraph after the separator. DateTime.Now gives the
        // local export time to the minute, and 16 half-points is 8pt.
        body.InsertBefore(new DocumentFormat.OpenXml.Wordprocessing.Paragraph(
            new DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties(
                new DocumentFormat.OpenXml.Wordprocessing.Justification
                {
                    Val = DocumentFormat.OpenXml.Wordprocessing.JustificationValues.Center
                }),
            new DocumentFormat.OpenXml.Wordprocessing.Run(
                new DocumentFormat.OpenXml.Wordprocessing.RunProperties(
                    new DocumentFormat.OpenXml.Wordprocessing.Color { Val = C_GRAY },
                    new DocumentFormat.OpenXml.Wordprocessing.FontSize { Val = "16" }),
                new DocumentFormat.OpenXml.Wordprocessing.Text(
                    $"作成日時：{DateTime.Now:yyyy年MM月dd日 HH時mm分}　" +
                    "作成ソフト：NormeTro Sigma（仮定網平均・参考計算）"))),
            body.LastChild!);

        // Writes the document part's XML into the package; the package itself is finished when doc
        // is disposed at the end of the using scope.
        mainPart.Document.Save();
    }

    // ══════════════════════════════════════════
    //  ヘルパー
    // ══════════════════════════════════════════

    /// <summary>タイトル（MS ゴシック 26pt BOLD 中央）</summary>
    private static void AddTitle(Body body, string text)
    {
        // sz 単位 = half-point → 52 = 26pt
        body.InsertBefore(new DocumentFormat.OpenXml.Wordprocessing.Paragraph(
            new DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties(
                new DocumentFormat.OpenXml.Wordprocessing.Justification
                    { Val = DocumentFormat.OpenXml.Wordprocessing.JustificationValues.Center },
                new DocumentFormat.OpenXml.Wordprocessing.SpacingBetweenLines { After = "120" }),
            new DocumentFormat.OpenXml.Wordprocessing.Run(
                new DocumentFormat.OpenXml.Wordprocessing.RunProperties(
                    new DocumentFormat.OpenXml.Wordprocessing.Bold(),
                    new DocumentFormat.OpenXml.Wordprocessing.FontSize { Val = "52" },
                    new DocumentFormat.OpenXml.Wordprocessing.RunFonts
                        { Ascii = "MS Gothic", EastAsia = "MS Gothic" }),
                new DocumentFormat.OpenXml.Wordprocessing.Text(text))),
            body.LastChild!);
    }

    /// <summary>注記（MS ゴシック 9pt 赤 太字 中央）</summary>
    private static void AddNoteParagraph(Body body, string text)
    {
        // Same pattern as AddTitle: a centred bold MS Gothic run, here 18 half-points (9pt) in
        // C_DARKRED, with After 160 twentieths of a point (8pt) below.
        body.InsertBefore(new DocumentFormat.OpenXml.Wordprocessing.Paragraph(
            new DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties(
                new DocumentFormat.OpenXml.Wordprocessing.Justification
                    { Val = DocumentFormat.OpenXml.Wordprocessing.JustificationValues.Center },
                new DocumentFormat.OpenXml.Wordprocessing.SpacingBetweenLines { After = "160" }),
            new DocumentFormat.OpenXml.Wordprocessing.Run(
                new DocumentFormat.OpenXml.Wordprocessing.RunProperties(
                    new DocumentFormat.OpenXml.Wordprocessing.Bold(),
                    new DocumentFormat.OpenXml.Wordprocessing.Color { Val = C_DARKRED },
                    new DocumentFormat.OpenXml.Wordprocessing.FontSize { Val = "18" },
                    new DocumentFormat.OpenXml.Wordprocessing.RunFonts
                        { Ascii = "MS Gothic", EastAsia = "MS Gothic" }),
                new DocumentFormat.OpenXml.Wordprocessing.Text(text))),
            body.LastChild!);
    }

    /// <summary>小見出し（MS ゴシック 12pt 太字 紫色）</summary>
    private static void AddHeading2(Body body, string text)
    {
        // Before 160 and After 80 are twentieths of a point, 8pt above and 4pt below; size 24
        // half-points gives 12pt, in C_HEADER_BG to match the table headers.
        body.InsertBefore(new DocumentFormat.OpenXml.Wordprocessing.Paragraph(
            new DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties(
                new DocumentFormat.OpenXml.Wordprocessing.SpacingBetweenLines
                    { Before = "160", After = "80" }),
            new DocumentFormat.OpenXml.Wordprocessing.Run(
                new DocumentFormat.OpenXml.Wordprocessing.RunProperties(
                    new DocumentFormat.OpenXml.Wordprocessing.Bold(),
                    new DocumentFormat.OpenXml.Wordprocessing.FontSize { Val = "24" },
                    new DocumentFormat.OpenXml.Wordprocessing.Color { Val = C_HEADER_BG },
                    new DocumentFormat.OpenXml.Wordprocessing.RunFonts
                        { Ascii = "MS Gothic", EastAsia = "MS Gothic" }),
                new DocumentFormat.OpenXml.Wordprocessing.Text(text))),
            body.LastChild!);
    }

    /// <summary>仕切り線（紫線）</summary>
    private static void AddSeparator(Body body)
    {
        // An empty paragraph whose only visible part is its bottom border; Size is in eighths of a
        // point (6 = 0.75pt) and Space is the gap in points above the line.
        body.InsertBefore(new DocumentFormat.OpenXml.Wordprocessing.Paragraph(
            new DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties(
                new DocumentFormat.OpenXml.Wordprocessing.ParagraphBorders(
                    new DocumentFormat.OpenXml.Wordprocessing.BottomBorder
                    {
                        Val = DocumentFormat.OpenXml.Wordprocessing.BorderValues.Single,
                        Size = 6,
                        Space = 1,
                        Color = C_HEADER_BG
                    }))),
            body.LastChild!);
    }

    /// <summary>2列情報テーブル（見出し列＋値列）</summary>
    private static void AddInfoTable(Body body, string[,] rows)
    {
        // rows[i,0]=見出し 幅2000twips、rows[i,1]=値 幅7000twips
        // 合計9000twips = 本文幅9638twips以内
        int rowCount = rows.GetLength(0);
        // Widths are in twips (dxa), and this table totals 9000, the same total AddDataTable
        // divides up.
        var table = CreateBaseTable(new uint[] { 2000, 7000 });

        // An array with zero rows still inserts a table holding only its grid.
        for (int i = 0; i < rowCount; i++)
        {
            var row = new DocumentFormat.OpenXml.Wordprocessing.TableRow();
            // Label cell: C_ACCENT_BG background, bold, left-aligned black text.
            row.AppendChild(MakeCell(rows[i, 0], 2000, C_ACCENT_BG, bold: true,
                                     fontColor: "000000", center: false));
            // Passing null as the background means MakeCell adds no Shading, so the value cell
            // stays unshaded.
            row.AppendChild(MakeCell(rows[i, 1], 7000, null, bold: false,
                                     fontColor: "000000", center: false));
            table.AppendChild(row);
        }

        // Going before body.LastChild, the section properties, places the table after all content
        // added so far.
        body.InsertBefore(table, body.LastChild!);
        // The empty paragraph after the table keeps the next heading or table from sitting
        // directly against it and leaves a blank line.
        body.InsertBefore(new DocumentFormat.OpenXml.Wordprocessing.Paragraph(), body.LastChild!);
    }

    /// <summary>データテーブル（ヘッダー＋縞模様＋合格/不合格色分け）</summary>
    private static void AddDataTable(
        Body body,
        string[] headers,
        string headerBg,
        string[][] dataRows,
        bool[]? okFlags = null)
    {
        // 列幅を等分 表全体9000twips ÷ 列数
        int colCount = headers.Length;
        // Integer division drops the remainder, so a count that does not divide 9000 gives a
        // slightly narrower table, e.g. 7 columns give 1285 each and 8995 in total. An empty
        // headers array makes this a division by zero and throws.
        uint colWidth = (uint)(9000 / colCount);
        uint[] widths = Enumerable.Repeat(colWidth, colCount).ToArray();

        var table = CreateBaseTable(widths);

        // ヘッダー行
        var headerRow = new DocumentFormat.OpenXml.Wordprocessing.TableRow();
        // Header cells are bold, centred, C_WHITE text on headerBg.
        foreach (string h in headers)
            headerRow.AppendChild(MakeCell(h, colWidth, headerBg,
                                           bold: true, fontColor: C_WHITE, center: true));
        table.AppendChild(headerRow);

        // データ行
        for (int ri = 0; ri < dataRows.Length; ri++)
        {
            // Rows are taken as given: a row with fewer or more cells than headers gets that many
            // cells, each still colWidth wide.
            string[] cells = dataRows[ri];
            // Zero-based, so the first data row (ri = 0) counts as even and gets C_ACCENT_BG, the
            // second C_WHITE, and so on.
            bool isEven = ri % 2 == 0;
            // Without okFlags every row counts as passing; with flags, a row past the array's end
            // counts as failing, e.g. three flags and five rows make rows 3 and 4 fail.
            bool ok = okFlags == null || (ri < okFlags.Length && okFlags[ri]);

            var row = new DocumentFormat.OpenXml.Wordprocessing.TableRow();
            for (int ci = 0; ci < cells.Length; ci++)
            {
                // The last column is highlighted only when okFlags is supplied; without flags
                // every column, the last included, follows the stripe pattern.
                bool isLastCol = ci == cells.Length - 1 && okFlags != null;
                string cellBg = isLastCol ? C_YELLOW_BG : (isEven ? C_ACCENT_BG : C_WHITE);
                // Highlighted cells are bold and use C_ACCENT_FG for passing rows and C_DARKRED
                // for failing ones; all other cells are black.
                string fontCol = isLastCol ? (ok ? C_ACCENT_FG : C_DARKRED) : "000000";
                row.AppendChild(MakeCell(cells[ci], colWidth, cellBg,
                                         bold: isLastCol, fontColor: fontCol, center: false));
            }
            table.AppendChild(row);
        }

        // Same placement as in AddInfoTable: before the section properties, followed by an empty
        // spacer paragraph.
        body.InsertBefore(table, body.LastChild!);
        body.InsertBefore(new DocumentFormat.OpenXml.Wordprocessing.Paragraph(), body.LastChild!);
    }

    /// <summary>罫線付きの基本テーブル（列幅の合計を表幅とする）を返す</summary>
    private static DocumentFormat.OpenXml.Wordprocessing.Table CreateBaseTable(uint[] colWidths)
    {
        // The table width is the sum of the column widths, e.g. {2000, 7000} gives 9000, given in
        // dxa (twips).
        uint totalWidth = (uint)colWidths.Sum(w => w);

        // Border Size 4 is in eighths of a point (0.5pt) and covers the outer edges and all inner
        // lines alike.
        var tableProps = new DocumentFormat.OpenXml.Wordprocessing.TableProperties(
            new DocumentFormat.OpenXml.Wordprocessing.TableWidth
                { Width = totalWidth.ToString(), Type = DocumentFormat.OpenXml.Wordprocessing.TableWidthUnitValues.Dxa },
            new DocumentFormat.OpenXml.Wordprocessing.TableBorders(
                new DocumentFormat.OpenXml.Wordprocessing.TopBorder
                    { Val = DocumentFormat.OpenXml.Wordprocessing.BorderValues.Single, Size = 4, Color = "AAAAAA" },
                new DocumentFormat.OpenXml.Wordprocessing.BottomBorder
                    { Val = DocumentFormat.OpenXml.Wordprocessing.BorderValues.Single, Size = 4, Color = "AAAAAA" },
                new DocumentFormat.OpenXml.Wordprocessing.LeftBorder
                    { Val = DocumentFormat.OpenXml.Wordprocessing.BorderValues.Single, Size = 4, Color = "AAAAAA" },
                new DocumentFormat.OpenXml.Wordprocessing.RightBorder
                    { Val = DocumentFormat.OpenXml.Wordprocessing.BorderValues.Single, Size = 4, Color = "AAAAAA" },
                new DocumentFormat.OpenXml.Wordprocessing.InsideHorizontalBorder
                    { Val = DocumentFormat.OpenXml.Wordprocessing.BorderValues.Single, Size = 4, Color = "AAAAAA" },
                new DocumentFormat.OpenXml.Wordprocessing.InsideVerticalBorder
                    { Val = DocumentFormat.OpenXml.Wordprocessing.BorderValues.Single, Size = 4, Color = "AAAAAA" }));

        var table = new DocumentFormat.OpenXml.Wordprocessing.Table(tableProps);
        // One GridColumn per width defines the column layout; callers pass MakeCell the same
        // widths, so grid and cell widths agree.
        var grid = new DocumentFormat.OpenXml.Wordprocessing.TableGrid();
        foreach (uint w in colWidths)
            grid.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.GridColumn
                { Width = w.ToString() });
        table.AppendChild(grid);

        // The returned table has properties and a grid but no rows; callers append rows and insert
        // it into the body themselves.
        return table;
    }

    /// <summary>
    /// セル余白（上下60twips、左右120twips）でセルを作成。
    /// bgColor = null の場合は背景なし。
    /// </summary>
    private static DocumentFormat.OpenXml.Wordprocessing.TableCell MakeCell(
        string text,
        uint width,
        string? bgColor,
        bool bold = false,
        string fontColor = "000000",
        bool center = false)
    {
        // Run: MS ゴシック 10pt（半ポイント = 20）
        var runProps = new DocumentFormat.OpenXml.Wordprocessing.RunProperties(
            new DocumentFormat.OpenXml.Wordprocessing.RunFonts
                { Ascii = "MS Gothic", EastAsia = "MS Gothic" },
            new DocumentFormat.OpenXml.Wordprocessing.FontSize { Val = "20" },
            new DocumentFormat.OpenXml.Wordprocessing.Color { Val = fontColor });
        // Bold is appended after font, size and colour only when requested.
        if (bold) runProps.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Bold());

        // Zero spacing before and after keeps row height down to the text plus the cell margins.
        var paraProps = new DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties(
            new DocumentFormat.OpenXml.Wordprocessing.SpacingBetweenLines
                { Before = "0", After = "0" });
        if (center)
            paraProps.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Justification
                { Val = DocumentFormat.OpenXml.Wordprocessing.JustificationValues.Center });

        // A null text becomes an empty Text element, so the cell still gets its run and paragraph
        // but shows nothing.
        var para = new DocumentFormat.OpenXml.Wordprocessing.Paragraph(
            paraProps,
            new DocumentFormat.OpenXml.Wordprocessing.Run(runProps,
                new DocumentFormat.OpenXml.Wordprocessing.Text(text ?? "")));

        // セルプロパティ
        var cellProps = new DocumentFormat.OpenXml.Wordprocessing.TableCellProperties(
            new DocumentFormat.OpenXml.Wordprocessing.TableCellWidth
                { Width = width.ToString(), Type = DocumentFormat.OpenXml.Wordprocessing.TableWidthUnitValues.Dxa },
            new DocumentFormat.OpenXml.Wordprocessing.TableCellMargin(
                new DocumentFormat.OpenXml.Wordprocessing.TopMargin
                    { Width = "60", Type = DocumentFormat.OpenXml.Wordprocessing.TableWidthUnitValues.Dxa },
                new DocumentFormat.OpenXml.Wordprocessing.BottomMargin
                    { Width = "60", Type = DocumentFormat.OpenXml.Wordprocessing.TableWidthUnitValues.Dxa },
                new DocumentFormat.OpenXml.Wordprocessing.LeftMargin
                    { Width = "120", Type = DocumentFormat.OpenXml.Wordprocessing.TableWidthUnitValues.Dxa },
                new DocumentFormat.OpenXml.Wordprocessing.RightMargin
                    { Width = "120", Type = DocumentFormat.OpenXml.Wordprocessing.TableWidthUnitValues.Dxa }));

        // ShadingPatternValues.Clear with Fill paints a solid bgColor background; with a null
        // bgColor no Shading is added and the cell stays unshaded.
        if (bgColor != null)
            cellProps.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Shading
            {
                Val = DocumentFormat.OpenXml.Wordprocessing.ShadingPatternValues.Clear,
                Fill = bgColor,
                Color = "auto"
            });

        // Cell properties come first, then the paragraph, which gives each cell the paragraph it
        // needs.
        return new DocumentFormat.OpenXml.Wordprocessing.TableCell(cellProps, para);
    }

    /// <summary>ドキュメント既定スタイル（MS ゴシック 11pt）</summary>
    private static void AddStyles(MainDocumentPart mainPart)
    {
        // Adds a styles part holding only document defaults: MS Gothic at 22 half-points, i.e.
        // 11pt.
        var stylePart = mainPart.AddNewPart<StyleDefinitionsPart>();
        stylePart.Styles = new DocumentFormat.OpenXml.Wordprocessing.Styles(
            new DocumentFormat.OpenXml.Wordprocessing.DocDefaults(
                new DocumentFormat.OpenXml.Wordprocessing.RunPropertiesDefault(
                    new DocumentFormat.OpenXml.Wordprocessing.RunPropertiesBaseStyle(
                        new DocumentFormat.OpenXml.Wordprocessing.RunFonts
                            { Ascii = "MS Gothic", EastAsia = "MS Gothic" },
                        new DocumentFormat.OpenXml.Wordprocessing.FontSize { Val = "22" }))));
    }
}
