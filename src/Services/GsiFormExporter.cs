/*
 * Builds Word (.docx) files that lay out survey results as a fixed set of numbered forms, using
 * the Open XML SDK, from one GsiFormData object. Each public export creates a new document through
 * CreateDoc and passes its Body to one or more private Append methods, then saves it. The Append
 * methods add header paragraphs, tables and notes only through small helpers that insert each
 * element before the body's last child. That last child is the SectionProperties element that
 * CreateDoc adds first, so every later element lands above it and the page setup stays at the end
 * of the body. Table and cell widths are in twips (dxa), and font sizes are in half-points.
 */
using System;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using BaselineSolver.Models;

namespace BaselineSolver.Services;

/// <summary>
/// The class holds no state, so one instance can export any number of files; each call works only
/// on the document it creates.
/// </summary>
public class GsiFormExporter
{
    // ════════════════════════════════════════════════
    //  PUBLIC API
    // ════════════════════════════════════════════════

    public void ExportAll(string filePath, GsiFormData data)
    {
        // The using declaration disposes the package when the method returns, which closes the
        // file after Save has written the main part.
        using var doc = CreateDoc(filePath);
        var body = doc.MainDocumentPart!.Document!.Body!;

        // Forms are appended in a fixed order with a page break between each pair, so each form
        // starts on a new page; Form 3-3 adds its own breaks per survey point.
        AppendForm1_1(body, data); AddPageBreak(body);
        AppendForm1_1_1(body, data); AddPageBreak(body);
        AppendForm2_1(body, data); AddPageBreak(body);
        AppendForm2_2(body, data); AddPageBreak(body);
        AppendForm3_1(body, data); AddPageBreak(body);
        AppendForm3_2(body, data); AddPageBreak(body);
        AppendForm3_3(body, data);

        // Writes the main document part; the styles part and section properties added in CreateDoc
        // are already in place by this point.
        doc.MainDocumentPart.Document.Save();
    }

    /// <summary>
    /// Each single-form export below follows the same pattern: it creates a fresh file, appends one
    /// form and saves, with no page breaks around it.
    /// </summary>
    public void ExportForm1_1(string filePath, GsiFormData data)
    {
        using var doc = CreateDoc(filePath);
        AppendForm1_1(doc.MainDocumentPart!.Document!.Body!, data);
        doc.MainDocumentPart.Document.Save();
    }
    public void ExportForm1_1_1(string filePath, GsiFormData data)
    {
        using var doc = CreateDoc(filePath);
        AppendForm1_1_1(doc.MainDocumentPart!.Document!.Body!, data);
        doc.MainDocumentPart.Document.Save();
    }
    public void ExportForm2_1(string filePath, GsiFormData data)
    {
        using var doc = CreateDoc(filePath);
        AppendForm2_1(doc.MainDocumentPart!.Document!.Body!, data);
        doc.MainDocumentPart.Document.Save();
    }
    public void ExportForm2_2(string filePath, GsiFormData data)
    {
        using var doc = CreateDoc(filePath);
        AppendForm2_2(doc.MainDocumentPart!.Document!.Body!, data);
        doc.MainDocumentPart.Document.Save();
    }
    public void ExportForm3_1(string filePath, GsiFormData data)
    {
        using var doc = CreateDoc(filePath);
        AppendForm3_1(doc.MainDocumentPart!.Document!.Body!, data);
        doc.MainDocumentPart.Document.Save();
    }
    public void ExportForm3_2(string filePath, GsiFormData data)
    {
        using var doc = CreateDoc(filePath);
        AppendForm3_2(doc.MainDocumentPart!.Document!.Body!, data);
        doc.MainDocumentPart.Document.Save();
    }
    public void ExportForm3_3(string filePath, GsiFormData data)
    {
        using var doc = CreateDoc(filePath);
        AppendForm3_3(doc.MainDocumentPart!.Document!.Body!, data);
        doc.MainDocumentPart.Document.Save();
    }

    // ════════════════════════════════════════════════
    //  様式第１－１：基準点測量精度管理表
    // ════════════════════════════════════════════════
    private void AppendForm1_1(Body body, GsiFormData d)
    {
        // The form number is placed in a small right-aligned paragraph, and the title goes in a
        // centred paragraph below it.
        AppendFormHeader(body, "様式第１－１", "基準点測量精度管理表　その１");

        // 作業基本情報テーブル
        var infoTbl = MakeTable(new uint[] { 1000, 1800, 1000, 1800, 1000, 1800 });
        // Each row is three label/value pairs at 1000 and 1800 twips, matching the six grid
        // columns, which total 8400 twips.
        infoTbl.AppendChild(MakeTR(
            MakeTH("", 1000), MakeTC(d.WorkName, 1800),
            MakeTH("", 1000), MakeTC(d.AreaName, 1800),
            MakeTH("", 1000), MakeTC(d.PlanOrg, 1800)
        ));
        infoTbl.AppendChild(MakeTR(
            MakeTH("", 1000), MakeTC(d.Purpose, 1800),
            MakeTH("", 1000), MakeTC(d.Period, 1800),
            MakeTH("", 1000), MakeTC(d.WorkOrg, 1800)
        ));
        infoTbl.AppendChild(MakeTR(
            MakeTH("", 1000), MakeTC(d.WorkVolume, 1800),
            MakeTH("", 1000), MakeTC(d.ChiefEngineer, 1800),
            MakeTH("", 1000), MakeTC(d.Inspector, 1800)
        ));
        // InsertTable and every other helper insert before body.LastChild, so the content stays
        // above the section properties.
        InsertTable(body, infoTbl);
        // An empty 10 pt paragraph separates the two tables; without it, adjacent tables would
        // merge into one.
        AppendParagraph(body, "", fontSize: 20);

        // 精度管理表本体
        var tbl = MakeTable(new uint[] { 900,900,900,650,650,900,650,900,650,900,600 });
        // The 11 header widths must match the grid passed to MakeTable one for one. That grid
        // totals 7950 twips: six columns of 900, three of 650 and one of 600.
        tbl.AppendChild(MakeTRHeader(("路線番号",900), ("測点番号",900), ("路線長",900), ("内角数",650), ("辺数",650),
            ("点検計算",900), ("偏心",650), ("再測数",900), ("単位重量標準偏差",650), ("許容範囲",900), ("摘要",600)));
        // One row per AccuracyRows entry, so an empty list leaves only the header row. Null fields
        // become empty cells because MakeCell replaces null text with "".
        foreach (var r in d.AccuracyRows)
            tbl.AppendChild(MakeTR(
                MakeTC(r.RouteNo,900), MakeTC(r.PointNo,900), MakeTC(r.RouteLength,900),
                MakeTC(r.InteriorAngle,650), MakeTC(r.SideCount,650), MakeTC(r.CheckCalc,900),
                MakeTC(r.Eccentricity,650), MakeTC(r.RemeasureCount,900), MakeTC(r.SigmaUnit,650),
                MakeTC(r.AllowRange,900), MakeTC(r.Remarks,600)));
        InsertTable(body, tbl);

        // Plain string concatenation, so a null RemeasureRate prints just the label.
        AppendNote(body, "再測率：" + d.RemeasureRate);
        AppendNote(body, "用紙の大きさはＡ４判とする。");
    }

    // ════════════════════════════════════════════════
    //  様式第１－１－１：新点の位置の標準偏差
    // ════════════════════════════════════════════════
    private void AppendForm1_1_1(Body body, GsiFormData d)
    {
        AppendFormHeader(body, "様式第１－１－１", "基準点測量精度管理表　その１－２（新点位置の標準偏差）");

        // Seven equal 1200-twip columns give 8400 twips in total.
        var tbl = MakeTable(new uint[] { 1200, 1200, 1200, 1200, 1200, 1200, 1200 });
        tbl.AppendChild(MakeTRHeader(("点番号",1200), ("水平位置σ(m)",1200), ("許容範囲",1200), ("標高σ(m)",1200), ("許容範囲",1200),
            ("閉合差 水平",1200), ("閉合差 標高",1200)));

        // The sigmas are doubles shown with four decimals, for example 0.01234 becomes "0.0123".
        // The tolerance and closure columns are passed through as text.
        foreach (var r in d.NewPointSigmas)
            tbl.AppendChild(MakeTR(
                MakeTC(r.PointNo,1200), MakeTC(r.SigmaH.ToString("F4"),1200), MakeTC(r.AllowH,1200),
                MakeTC(r.SigmaV.ToString("F4"),1200), MakeTC(r.AllowV,1200),
                MakeTC(r.ClosureH,1200), MakeTC(r.ClosureV,1200)));

        InsertTable(body, tbl);
        AppendNote(body, "用紙の大きさはＡ４判とする。");
    }

    // ════════════════════════════════════════════════
    //  様式第２－１：品質評価表 総括表
    // ════════════════════════════════════════════════
    private void AppendForm2_1(Body body, GsiFormData d)
    {
        AppendFormHeader(body, "様式第２－１", "品質評価表　総括表");

        // A two-pair label/value layout: 1400 + 2800 + 1400 + 2800 = 8400 twips.
        var infoTbl = MakeTable(new uint[] { 1400, 2800, 1400, 2800 });
        infoTbl.AppendChild(MakeTR(MakeTH("",1400), MakeTC(d.ProductName,2800), MakeTH("",1400), MakeTC(d.CreateDate,2800)));
        infoTbl.AppendChild(MakeTR(MakeTH("",1400), MakeTC(d.WorkOrg,2800), MakeTH("",1400), MakeTC(d.License,2800)));
        InsertTable(body, infoTbl);
        // The spacer paragraph keeps the info table and the quality table as separate tables.
        AppendParagraph(body, "", fontSize: 20);

        var tbl = MakeTable(new uint[] { 1800, 2400, 2400, 1800 });
        tbl.AppendChild(MakeTRHeader(("品質要素",1800), ("品質要求",2400), ("品質評価方法",2400), ("品質評価結果",1800)));
        // The four quality elements are always listed in this order, whatever the data holds. Null
        // requirement, method or result strings become empty cells.
        foreach (var (elem, req, method, result) in new[]
        {
            ("完全性・過剰", d.Quality_Excess, d.QualityMethod_Excess, d.QualityResult_Excess),
            ("完全性・漏れ", d.Quality_Omission, d.QualityMethod_Omission, d.QualityResult_Omission),
            ("位置正確度", d.Quality_Pos, d.QualityMethod_Pos, d.QualityResult_Pos),
            ("主題正確度", d.Quality_Theme, d.QualityMethod_Theme, d.QualityResult_Theme),
        })
            tbl.AppendChild(MakeTR(MakeTC(elem,1800), MakeTC(req??"",2400), MakeTC(method??"",2400), MakeTC(result??"",1800)));
        InsertTable(body, tbl);
        AppendNote(body, "用紙の大きさはＡ４判とする。");
    }

    // ════════════════════════════════════════════════
    //  様式第２－２：品質評価表 個別表
    // ════════════════════════════════════════════════
    private void AppendForm2_2(Body body, GsiFormData d)
    {
        AppendFormHeader(body, "様式第２－２", "品質評価表　個別表");

        // 1680 + 2520 + 2520 + 1680 = 8400 twips, the same total width as the other forms.
        var tbl = MakeTable(new uint[] { 1680, 2520, 2520, 1680 });
        tbl.AppendChild(MakeTRHeader(("品質要素",1680), ("品質要求",2520), ("品質評価方法",2520), ("品質評価結果",1680)));
        // Unlike Form 2-1, the rows come entirely from QualityItems, so their number and order
        // follow that list.
        foreach (var r in d.QualityItems)
            tbl.AppendChild(MakeTR(MakeTC(r.Element,1680), MakeTC(r.Requirement,2520), MakeTC(r.Method,2520), MakeTC(r.Result,1680)));
        InsertTable(body, tbl);
        AppendNote(body, "用紙の大きさはＡ４判とする。");
    }

    // ════════════════════════════════════════════════
    //  様式第３－１：基準点成果表 その１
    // ════════════════════════════════════════════════
    private void AppendForm3_1(Body body, GsiFormData d)
    {
        AppendFormHeader(body, "様式第３－１", "基準点成果表　その１");

        // Null GeodeticSystem, GeoidModel or GeoidVersion fall back to the fixed default strings
        // written here.
        AppendParagraph(body, $"世界測地系（{d.GeodeticSystem??"測地成果2011"}）　" +
            $"ジオイド・モデル {d.GeoidModel??"日本のジオイド2024"} Ver.{d.GeoidVersion??"1"}", fontSize: 18);
        // When CreateDate is null, today's date is formatted at export time, so the printed date
        // depends on when the file is written.
        AppendParagraph(body, "調製　" + (d.CreateDate ?? DateTime.Now.ToString("yyyy年MM月dd日")), fontSize: 18, align: JustificationValues.Right);

        // Each survey point gets its own block of three tables: name/grade/number, coordinates,
        // and marker/sigma. The blocks are separated by empty paragraphs.
        foreach (var pt in d.SurveyPoints)
        {
            AppendParagraph(body, "", fontSize: 20);

            // The label column plus the 5880-twip value cell total 8400 twips, the same as the
            // table below it.
            var hTbl = MakeTable(new uint[] { 2520, 5880 });
            hTbl.AppendChild(MakeTR(MakeTH("",2520), MakeTC($"点名：{pt.PointName}　等級：{pt.Grade}　点番号：{pt.PointNo}", 5880)));
            InsertTable(body, hTbl);

            // Seven columns: 1000 × 4 + 1800 × 2 + 800 = 8400 twips.
            var tbl = MakeTable(new uint[] { 1000, 1000, 1800, 1000, 1800, 1000, 800 });
            tbl.AppendChild(MakeTRHeader(("",1000), ("B（緯度）",1000), ("値",1800), ("L（経度）",1000), ("値",1800), ("h（楕円体高）",1000), ("値",800)));
            // Latitude and longitude are shown in degrees, minutes and seconds through FormatDMS.
            // Ellipsoid height is always present and is shown to four decimals in metres.
            tbl.AppendChild(MakeTR(MakeTH("",1000), MakeTH("",1000), MakeTC(FormatDMS(pt.Latitude),1800),
                MakeTH("",1000), MakeTC(FormatDMS(pt.Longitude),1800), MakeTH("",1000), MakeTC($"{pt.EllipsoidHeight:F4} m",800)));
            // Plane coordinates, geoid height and elevation are nullable; a missing value prints
            // "-" rather than an empty cell.
            tbl.AppendChild(MakeTR(MakeTH("",1000), MakeTH("",1000), MakeTC(pt.PlaneX.HasValue?$"{pt.PlaneX:F3} m":"-",1800),
                MakeTH("",1000), MakeTC(pt.PlaneY.HasValue?$"{pt.PlaneY:F3} m":"-",1800), MakeTH("",1000), MakeTC(pt.CoordSystem??"-",800)));
            tbl.AppendChild(MakeTR(MakeTH("",1000), MakeTH("",1000), MakeTC(pt.GeoidHeight.HasValue?$"{pt.GeoidHeight:F3} m":"-",1800),
                MakeTH("",1000), MakeTC(pt.Elevation.HasValue?$"{pt.Elevation:F3} m":"-",1800), MakeTH("",1000), MakeTC(pt.PillarLength??"-",800)));
            InsertTable(body, tbl);

            var deltaTbl = MakeTable(new uint[] { 1680, 1680, 1680, 1680, 1680 });
            deltaTbl.AppendChild(MakeTR(MakeTH("",1680), MakeTC(pt.BenchmarkType??"-",1680), MakeTH("",1680),
                MakeTC(pt.MarkerNo??"-",1680), MakeTC("",1680)));
            // SigmaH and SigmaV are multiplied by 1000 to turn metres into millimetres, for
            // example 0.0123 becomes "12.30 mm".
            deltaTbl.AppendChild(MakeTR(MakeTH("",1680), MakeTC($"{pt.SigmaH*1000:F2} mm",1680), MakeTH("",1680),
                MakeTC($"{pt.SigmaV*1000:F2} mm",1680), MakeTH("",1680)));
            InsertTable(body, deltaTbl);
        }

        AppendNote(body, "注１．直接水準測量で標高決定されている場合、標高右隣に「（直接水準による）」と記載する。");
        AppendNote(body, "　２．ＧＮＳＳ標高測量は、「基準点成果表」を「３級水準点成果表」と記載する。");
        AppendNote(body, "　３．ＧＮＳＳ標高測量は、標高右隣に「（ＧＮＳＳ標高測量による）」と記載する。");
        AppendNote(body, "用紙の大きさはＡ４判とする。");
    }

    // ════════════════════════════════════════════════
    //  様式第３－２：観測記録・計算結果 その２
    // ════════════════════════════════════════════════
    private void AppendForm3_2(Body body, GsiFormData d)
    {
        AppendFormHeader(body, "様式第３－２", "基準点成果表　その２（観測条件・計算結果）");

        // The same defaults as Form 3-1 apply to the geodetic system and the date, and a null
        // Grade prints "-".
        AppendParagraph(body, $"世界測地系（{d.GeodeticSystem??"測地成果2011"}）　" +
            $"等級：{d.Grade??"-"}　調製　{d.CreateDate??DateTime.Now.ToString("yyyy年MM月dd日")}", fontSize: 18);

        AppendParagraph(body, "【観測条件】", bold: true);
        var obsTable = MakeTable(new uint[] { 2000, 2600, 2000, 1800 });
        obsTable.AppendChild(MakeTRHeader(("項目",2000), ("内容",2600), ("項目",2000), ("内容",1800)));
        // Each tuple fills one row with two label/value pairs, and null values become "". The row
        // order is fixed.
        foreach (var (label1, val1, label2, val2) in new[]
        {
            ("使用受信機", d.ReceiverModel??"", "アンテナ形式", d.AntennaModel??""),
            ("受信機S/N", d.ReceiverSerial??"", "アンテナS/N", d.AntennaSerial??""),
            ("観測セッション", d.SessionInfo??"", "観測時間", d.ObsTime??""),
            ("サンプリング間隔", d.SamplingInterval??"", "仰角マスク", d.ElevMask??""),
        })
            obsTable.AppendChild(MakeTR(MakeTH(label1,2000), MakeTC(val1,2600), MakeTH(label2,2000), MakeTC(val2,1800)));
        InsertTable(body, obsTable);
        AppendParagraph(body, "", fontSize: 20);

        AppendParagraph(body, "【計算結果（基線）】", bold: true);
        // Eight columns: 1000 × 2 + 1150 × 5 + 650 = 8400 twips.
        var calcTbl = MakeTable(new uint[] { 1000, 1000, 1150, 1150, 1150, 1150, 1150, 650 });
        calcTbl.AppendChild(MakeTRHeader(("自点",1000), ("至点",1000), ("ΔX(m)",1150), ("ΔY(m)",1150), ("ΔZ(m)",1150),
            ("斜距離(m)",1150), ("Fix率(%)",1150), ("判定",650)));
        foreach (var r in d.BaselineResults)
        {
            // The coordinate differences and length are shown to four decimals, and the fix rate
            // to one. The verdict is ○ when FixRate is at least 50 and × otherwise, so 50.0 gives
            // ○ and 49.9 gives ×.
            calcTbl.AppendChild(MakeTR(
                MakeTC(r.FromPoint,1000), MakeTC(r.ToPoint,1000),
                MakeTC($"{r.DX:F4}",1150), MakeTC($"{r.DY:F4}",1150), MakeTC($"{r.DZ:F4}",1150),
                MakeTC($"{r.Length:F4}",1150), MakeTC($"{r.FixRate:F1}",1150),
                MakeTC(r.FixRate>=50?"○":"×",650)));
        }
        InsertTable(body, calcTbl);

        // The property pattern binds a non-null summary to adj. When AdjustmentSummary is null,
        // the whole network-adjustment section and its heading are left out.
        if (d.AdjustmentSummary is { } adj)
        {
            AppendParagraph(body, "", fontSize: 20);
            AppendParagraph(body, "【網平均計算結果】", bold: true);
            var adjTbl = MakeTable(new uint[] { 2500, 1700, 2200, 2000 });
            // SigmaUnit uses exponential format with three decimals, for example 0.00123 becomes
            // "1.230E-003".
            adjTbl.AppendChild(MakeTR(MakeTH("",2500), MakeTC(adj.SigmaUnit.ToString("E3"),1700), MakeTH("",2200), MakeTC(adj.DegreesOfFreedom.ToString(),2000)));
            adjTbl.AppendChild(MakeTR(MakeTH("",2500), MakeTC(adj.Iterations.ToString(),1700), MakeTH("",2200), MakeTC(adj.Converged?"収束":"未収束",2000)));
            InsertTable(body, adjTbl);
        }
        AppendNote(body, "用紙の大きさはＡ４判とする。");
    }

    // ════════════════════════════════════════════════
    //  様式第３－３：観測点調査記録 その３（点の記）1点1ファイル
    // ════════════════════════════════════════════════
    private void AppendForm3_3(Body body, GsiFormData d)
    {
        // Everything, including the form header, repeats per survey point, so each point gets its
        // own page. With no points, this form adds nothing.
        foreach (var pt in d.SurveyPoints)
        {
            AppendFormHeader(body, "様式第３－３", "点　の　記");

            var infoTbl = MakeTable(new uint[] { 1700, 2900, 1700, 2100 });
            infoTbl.AppendChild(MakeTR(MakeTH("",1700), MakeTC(pt.PointName??"",2900), MakeTH("",1700), MakeTC(pt.Grade??"",2100)));
            infoTbl.AppendChild(MakeTR(MakeTH("",1700), MakeTC(pt.Location??"",2900), MakeTH("",1700), MakeTC(pt.MapName??"",2100)));
            infoTbl.AppendChild(MakeTR(MakeTH("",1700), MakeTC(FormatDMS(pt.Latitude),2900), MakeTH("",1700),
                MakeTC(FormatDMS(pt.Longitude),2100)));
            infoTbl.AppendChild(MakeTR(MakeTH("",1700), MakeTC($"{pt.EllipsoidHeight:F4} m",2900), MakeTH("",1700),
                MakeTC(pt.Elevation.HasValue?$"{pt.Elevation:F3} m":"-",2100)));
            infoTbl.AppendChild(MakeTR(MakeTH("",1700), MakeTC(pt.BenchmarkType??"",2900), MakeTH("",1700), MakeTC(pt.MarkerNo??"",2100)));
            infoTbl.AppendChild(MakeTR(MakeTH("",1700), MakeTC(d.Surveyor??"",2900), MakeTH("",1700), MakeTC(d.ObsDate??"",2100)));
            // The remarks cell is 6700 twips wide because it spans the three columns to the right
            // of the label: 2900 + 1700 + 2100 = 6700.
            var remarksCell = MakeTC(pt.Remarks??"",6700);
            // GridSpan is placed right after TableCellWidth because the schema expects it after
            // the width inside the cell properties. This row has only two cells, and the span of 3
            // is what fills the fourth grid column.
            remarksCell.TableCellProperties!.TableCellWidth!.InsertAfterSelf(new GridSpan { Val = 3 });
            infoTbl.AppendChild(MakeTR(MakeTH("",1700), remarksCell));
            InsertTable(body, infoTbl);

            AppendParagraph(body, "【要図】", bold: true);
            var mapTbl = MakeTable(new uint[] { 8400 });
            // The minimum row height of 6000 twips (about 106 mm) leaves blank space for a
            // hand-drawn sketch. AtLeast lets the row grow if content is added.
            var mapRow = new TableRow(new TableRowProperties(new TableRowHeight { Val = 6000, HeightType = HeightRuleValues.AtLeast }));
            mapRow.AppendChild(MakeTC("", 8400));
            mapTbl.AppendChild(mapRow);
            InsertTable(body, mapTbl);

            AppendNote(body, "用紙の大きさはＡ４判とする。（1点1ファイル）");
            // A page break follows every point, including the last one.
            AddPageBreak(body);
        }
    }

    // ════════════════════════════════════════════════
    //  文書ヘルパー
    // ════════════════════════════════════════════════
    private static WordprocessingDocument CreateDoc(string filePath)
    {
        // Creates the package at filePath; the caller owns it and must dispose it.
        var doc = WordprocessingDocument.Create(filePath, WordprocessingDocumentType.Document);
        var mainPart = doc.AddMainDocumentPart();
        // The body starts empty, so the SectionProperties appended next becomes its only and last
        // child. All insert helpers rely on that.
        mainPart.Document = new Document(new Body());
        var body = mainPart.Document.Body!;
        // 11906 × 16838 twips is A4 (210 × 297 mm), and 1134 twips is a 20 mm margin on each side.
        body.AppendChild(new SectionProperties(
            new PageSize { Width = 11906, Height = 16838 },
            new PageMargin { Top = 1134, Bottom = 1134, Left = 1134, Right = 1134 }));

        // Document defaults set the Mincho font and size "20" (10 pt) for any run that does not
        // set its own.
        var stylePart = mainPart.AddNewPart<StyleDefinitionsPart>();
        stylePart.Styles = new Styles(
            new DocDefaults(
                new RunPropertiesDefault(
                    new RunPropertiesBaseStyle(
                        new RunFonts { Ascii = "ＭＳ 明朝", EastAsia = "ＭＳ 明朝" },
                        new FontSize { Val = "20" }))));

        return doc;
    }

    /// <summary>
    /// Both paragraphs are inserted before the last child in turn, so the form number ends up above
    /// the title. The title is 18 pt bold with 80 twips (4 pt) of space before and after.
    /// </summary>
    private static void AppendFormHeader(Body body, string formNo, string title)
    {
        // 右上: 様式番号
        body.InsertBefore(new Paragraph(
            new ParagraphProperties(new Justification { Val = JustificationValues.Right }),
            new Run(new RunProperties(new FontSize { Val = "18" }), new Text(formNo))
        ), body.LastChild);

        // タイトル
        body.InsertBefore(new Paragraph(
            new ParagraphProperties(new Justification { Val = JustificationValues.Center },
                new SpacingBetweenLines { Before = "80", After = "80" }),
            new Run(new RunProperties(new Bold(), new FontSize { Val = "36" }), new Text(title))
        ), body.LastChild);
    }

    /// <summary>
    /// fontSize is in half-points, so the default of 20 is 10 pt. Spacing is zeroed, and the
    /// paragraph is left-aligned unless align is given.
    /// </summary>
    private static void AppendParagraph(Body body, string text, int fontSize = 20,
        bool bold = false, JustificationValues? align = null)
    {
        // The bold element is appended after FontSize inside the same run properties.
        var rp = new RunProperties(new FontSize { Val = fontSize.ToString() });
        if (bold) rp.AppendChild(new Bold());
        body.InsertBefore(new Paragraph(
            new ParagraphProperties(new Justification { Val = align ?? JustificationValues.Left },
                new SpacingBetweenLines { Before = "0", After = "0" }),
            new Run(rp, new Text(text))
        ), body.LastChild);
    }

    /// <summary>
    /// Notes are paragraphs at size 16, which is 8 pt.
    /// </summary>
    private static void AppendNote(Body body, string text) =>
        AppendParagraph(body, text, fontSize: 16);

    /// <summary>
    /// The break is placed in its own paragraph before the section properties, so the next content
    /// starts on a new page.
    /// </summary>
    private static void AddPageBreak(Body body) =>
        body.InsertBefore(new Paragraph(new Run(new Break { Type = BreakValues.Page })), body.LastChild);

    /// <summary>
    /// Builds a fixed-layout table whose width is the sum of the column widths and whose grid has
    /// one GridColumn per width. Outer borders are 6 eighths of a point (0.75 pt) and inner borders
    /// are 4 (0.5 pt).
    /// </summary>
    private static Table MakeTable(uint[] colWidths)
    {
        // The widths are summed as long and then cast back to uint. For example, {1400, 2800,
        // 1400, 2800} gives "8400".
        var total = (uint)colWidths.Sum(w => (long)w);
        return new Table(
            new TableProperties(
                new TableWidth { Width = total.ToString(), Type = TableWidthUnitValues.Dxa },
                new TableBorders(
                    new TopBorder { Val = BorderValues.Single, Size = 6, Color = "000000" },
                    new BottomBorder { Val = BorderValues.Single, Size = 6, Color = "000000" },
                    new LeftBorder { Val = BorderValues.Single, Size = 6, Color = "000000" },
                    new RightBorder { Val = BorderValues.Single, Size = 6, Color = "000000" },
                    new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4, Color = "000000" },
                    new InsideVerticalBorder { Val = BorderValues.Single, Size = 4, Color = "000000" }),
                new TableLayout { Type = TableLayoutValues.Fixed }),
            new TableGrid(colWidths.Select(w => new GridColumn { Width = w.ToString() }))
        );
    }

    /// <summary>
    /// Each (text, width) pair becomes a shaded, bold, centred header cell, in the order given.
    /// </summary>
    private static TableRow MakeTRHeader(params (string, uint)[] cols)
    {
        var row = new TableRow();
        foreach (var (text, width) in cols)
            row.AppendChild(MakeTH(text, width));
        return row;
    }

    /// <summary>
    /// The cells are appended in argument order; the caller keeps their count and widths in line
    /// with the table grid.
    /// </summary>
    private static TableRow MakeTR(params TableCell[] cells)
    {
        var row = new TableRow();
        foreach (var c in cells) row.AppendChild(c);
        return row;
    }

    private static void InsertTable(Body body, Table tbl) =>
        body.InsertBefore(tbl, body.LastChild);

    /// <summary>
    /// Header and label cells get a light blue fill, bold text and centre alignment.
    /// </summary>
    private static TableCell MakeTH(string text, uint width) =>
        MakeCell(text, width, "DDEEFF", bold: true, center: true);

    /// <summary>
    /// Data cells have no fill and are left-aligned.
    /// </summary>
    private static TableCell MakeTC(string text, uint width) =>
        MakeCell(text, width, null, bold: false, center: false);

    /// <summary>
    /// Every cell uses 9 pt Mincho and zero paragraph spacing. Margins are 60 twips at top and
    /// bottom and 100 at left and right, and content is centred vertically.
    /// </summary>
    private static TableCell MakeCell(string text, uint width, string? bgColor, bool bold, bool center)
    {
        var rp = new RunProperties(
            new RunFonts { Ascii = "ＭＳ 明朝", EastAsia = "ＭＳ 明朝" },
            new FontSize { Val = "18" });
        if (bold) rp.AppendChild(new Bold());
        // Null text becomes "", and Preserve keeps leading and trailing spaces in the saved XML.
        var para = new Paragraph(
            new ParagraphProperties(new SpacingBetweenLines { Before = "0", After = "0" }),
            new Run(rp, new Text(text ?? "") { Space = SpaceProcessingModeValues.Preserve })
        );
        // The Justification element is appended after the spacing element that is already in the
        // paragraph properties.
        if (center) para.GetFirstChild<ParagraphProperties>()!.AppendChild(new Justification { Val = JustificationValues.Center });
        var cell = new TableCell(
            new TableCellProperties(
                new TableCellWidth { Width = width.ToString(), Type = TableWidthUnitValues.Dxa },
                new TableCellMargin(
                    new TopMargin { Width = "60", Type = TableWidthUnitValues.Dxa },
                    new BottomMargin { Width = "60", Type = TableWidthUnitValues.Dxa },
                    new LeftMargin { Width = "100", Type = TableWidthUnitValues.Dxa },
                    new RightMargin { Width = "100", Type = TableWidthUnitValues.Dxa }),
                new VerticalTextAlignmentOnPage { Val = VerticalJustificationValues.Center }),
            para
        );
        // The shading is added last in the cell properties, and only for header cells.
        if (bgColor is not null)
            cell.GetFirstChild<TableCellProperties>()!.AppendChild(
                new Shading { Val = ShadingPatternValues.Clear, Fill = bgColor, Color = "auto" });
        return cell;
    }

    /// <summary>
    /// Splits decimal degrees into whole degrees, whole minutes and fractional seconds by
    /// truncating at each step.
    /// </summary>
    private static string FormatDMS(double deg)
    {
        // For example, 139.7525 gives d = 139 and mf = 45.15, then m = 45 and s ≈ 9.0.
        int d = (int)deg; double mf = (deg-d)*60; int m = (int)mf; double s = (mf-m)*60;
        // Minutes are padded to two digits and seconds carry six decimals, so the example above
        // prints as "139°45′9.000000″".
        return $"{d}°{m:D2}′{s:F6}″";
    }
}
