/*
 * Exports one populated GsiFormData through GsiFormExporter to a temporary .docx. The test then
 * reopens the file with the Open XML SDK and checks its text, the table and page-break counts, and
 * that every row's cell widths agree with its table grid.
 */
using BaselineSolver.Services;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Xunit;

namespace BaselineSolver.Tests;

/// <summary>The GSI survey forms written as a Word document.</summary>
public class GsiFormExporterTests
{
    [Fact]
    public void AllFormsAreWrittenToADocumentThatOpensAgain()
    {
        var data = new GsiFormData
        {
            WorkName = "令和6年度 基準点測量", AreaName = "鹿児島市", WorkOrg = "テスト測量", GeodeticSystem = "JGD2024",
            SurveyPoints = { new GsiSurveyPoint { PointNo = "1", PointName = "P001", Latitude = 31.5, Longitude = 130.5, EllipsoidHeight = 40.123, Elevation = 10.5 } },
            BaselineResults = { new BaselineRow { FromPoint = "K1", ToPoint = "P001", DX = 12.3456, DY = -45.6789, DZ = 7.0, Length = 48.2 } },
            NewPointSigmas = { new NewPointSigma { PointNo = "P001", SigmaH = 0.004, SigmaV = 0.009 } },
            AdjustmentSummary = new AdjSummary { SigmaUnit = 1.2, DegreesOfFreedom = 3, Iterations = 2, Converged = true }
        };
        var path = Path.Combine(Path.GetTempPath(), $"bs_gsi_{Guid.NewGuid():N}.docx");

        new GsiFormExporter().ExportAll(path, data);

        using var doc = WordprocessingDocument.Open(path, false);
        var body = doc.MainDocumentPart!.Document!.Body!;
        var text = body.InnerText;
        Assert.Contains("令和6年度 基準点測量", text);
        Assert.Contains("P001", text);
        Assert.Contains("K1", text);
        // Both counts are lower bounds, so the forms may gain tables or breaks without failing the
        // test.
        Assert.True(body.Descendants<Table>().Count() >= 7);
        Assert.True(body.Descendants<Break>().Count(b => b.Type?.Value == BreakValues.Page) >= 6);

        // Each row fills its table's grid, each cell as wide as the grid columns it spans, and the
        // point record's sketch-map box is a tall row.
        foreach (var table in body.Descendants<Table>())
        {
            // Grid column widths are parsed as integers; a missing grid or width throws and fails
            // the test.
            var grid = table.GetFirstChild<TableGrid>()!.Elements<GridColumn>().Select(c => int.Parse(c.Width!.Value!)).ToList();
            foreach (var row in table.Elements<TableRow>())
            {
                int col = 0;
                foreach (var cell in row.Elements<TableCell>())
                {
                    // col walks the grid, and a cell without GridSpan covers one column. The
                    // cell's stated width must equal the sum of the columns it covers; for
                    // example, span 2 at col 1 sums grid[1] and grid[2].
                    int span = cell.TableCellProperties?.GridSpan?.Val?.Value ?? 1;
                    Assert.Equal(grid.Skip(col).Take(span).Sum(), int.Parse(cell.TableCellProperties!.TableCellWidth!.Width!.Value!));
                    col += span;
                }
                // After the last cell, the spans must add up to the grid's column count.
                Assert.Equal(grid.Count, col);
            }
        }
        // The sketch-map row is found as any row height of 5000 or more.
        Assert.Contains(body.Descendants<TableRowHeight>(), h => h.Val!.Value >= 5000);
    }
}
