/*
 * Builds a small ANTEX file and a small JSIM file in a per-instance temp folder and imports both
 * into a SQLite PCV database under two source labels. It then checks lookups by type, dome and
 * source, grid values and interpolation, and the per-source import counts. Last, it exports an
 * ANTEX file and reads it back with AntexParser and the antenna catalog.
 */
using System.Globalization;
using System.Text;
using BaselineSolver.Services;
using BaselineSolver.Services.Pcv;
using Xunit;

namespace BaselineSolver.Tests;

/// <summary>The PCV database: ANTEX and JSIM import into SQLite, lookup, and ANTEX export.</summary>
public class PcvDatabaseTests
{
    /// <summary>
    /// Each test instance gets its own folder, named from eight hex characters of a new GUID after
    /// the prefix, so runs do not share files.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "bs_pcv_" + Guid.NewGuid().ToString("N")[..8]);

    /// <summary>
    /// Pads the content to 60 characters so the label starts at column 61, as ANTEX header records
    /// require; for example, L("", "END OF HEADER") gives 60 spaces, the label and a newline.
    /// </summary>
    private static string L(string content, string label) => content.PadRight(60) + label + "\n";

    private string WriteAntex()
    {
        var ci = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        sb.Append(L("     1.4            M", "ANTEX VERSION / SYSREF"));
        sb.Append(L("", "END OF HEADER"));
        sb.Append(L("", "START OF ANTENNA"));
        sb.Append(L("TRM55971.00     NONE                    12345", "TYPE / SERIAL NO"));
        sb.Append(L("ROBOT               Geo++ GmbH", "METH / BY / # / DATE"));
        sb.Append(L("     0.0", "DAZI"));
        sb.Append(L("     0.0  90.0   5.0", "ZEN1 / ZEN2 / DZEN"));
        // The standard grid: 19 values a row, so the row runs to column 160; each frequency is followed by its RMS block.
        foreach (var (f, up, step) in new[] { ("G01", 66.4, -0.2), ("G02", 57.6, -0.1) })
        {
            // Value i is i × step, so for G01 (step −0.2) zenith 45° (i = 9) holds −1.80 and
            // zenith 90° (i = 18) holds −3.60; the 19 values fit ZEN1 0, ZEN2 90 and DZEN 5.
            var row = "   NOAZI" + string.Concat(Enumerable.Range(0, 19).Select(i => (i * step).ToString("F2", ci).PadLeft(8)));
            sb.Append(L($"   {f}", "START OF FREQUENCY"));
            sb.Append(L(string.Format(ci, "{0,10:F2}{1,10:F2}{2,10:F2}", 1.1, -0.5, up), "NORTH / EAST / UP"));
            sb.Append(row).Append('\n');
            sb.Append(L($"   {f}", "END OF FREQUENCY"));
            sb.Append(L($"   {f}", "START OF FREQ RMS"));
            sb.Append(L("      0.50      0.50      0.80", "NORTH / EAST / UP"));
            // Dropping the minus signs gives the RMS block the same layout with non-negative
            // values.
            sb.Append(row.Replace("-", " ")).Append('\n');
            sb.Append(L($"   {f}", "END OF FREQ RMS"));
        }
        sb.Append(L("", "END OF ANTENNA"));
        Directory.CreateDirectory(_dir);
        var path = Path.Combine(_dir, "test.atx");
        File.WriteAllText(path, sb.ToString());
        return path;
    }

    private string WriteJsim()
    {
        // type (16) + dome (4) + description; L1 N/E/U; 19 PCV values over two lines; the same for L2;
        // then an antenna whose 19 values fit on one line
        var l1 = string.Join(" ", Enumerable.Range(0, 10).Select(i => (i * 0.5).ToString("F1", CultureInfo.InvariantCulture)));
        // Values are i × 0.5 for i = 0 to 18, split as ten then nine, so zenith 45° (i = 9) is 4.5
        // and zenith 90° (i = 18) is 9.0.
        var l1b = string.Join(" ", Enumerable.Range(10, 9).Select(i => (i * 0.5).ToString("F1", CultureInfo.InvariantCulture)));
        var text = "FILE=test.jsim\n" +
                   "JAVRINGANT_DM   SCIS  JAVAD choke ring\n" +
                   " 0.5 -0.2 90.1\n " + l1 + "\n " + l1b + "\n" +
                   " 0.3 -0.1 110.2\n " + l1 + "\n " + l1b + "\n" +
                   "TRM57971.00     NONE  Trimble zephyr 2\n" +
                   " 0.4 -0.3 80.0\n " + l1 + " " + l1b + "\n 0.2 -0.2 95.0\n " + l1 + " " + l1b + "\n";
        Directory.CreateDirectory(_dir);
        var path = Path.Combine(_dir, "test.001");
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public async Task AntexAndJsimImportsCanBeLookedUpAndExported()
    {
        var db = new PcvDatabaseService(Path.Combine(_dir, "pcv.sqlite"));
        Directory.CreateDirectory(_dir);
        await db.InitializeAsync();

        // Each import returns the number of antennas it read: one from the ANTEX file and two from
        // the JSIM file. The source label keeps the two sets apart for lookup.
        Assert.Equal(1, await db.ImportAntexFileAsync(WriteAntex(), "igs20"));
        Assert.Equal(2, await db.ImportJsimaFileAsync(WriteJsim(), "jsim"));

        var trm = (await db.LookupAsync("TRM55971.00", "NONE", "igs20"))!;
        Assert.Equal((1.1, -0.5, 66.4), trm.Pco["G01"]);
        Assert.Equal(-1.8, trm.NoAziPcv["G01"][45.0]);
        // 47.5° lies halfway between 45° (−1.8) and 50° (−2.0), so linear interpolation gives
        // −1.9, checked to nine decimals.
        Assert.Equal(-1.9, trm.InterpolatePcv("G01", 47.5), 9);
        Assert.Equal(57.6, trm.Pco["G02"].Up);

        var jav = (await db.LookupAsync("JAVRINGANT_DM", "SCIS", "jsim"))!;
        Assert.Equal(90.1, jav.Pco["G01"].Up);
        Assert.Equal(110.2, jav.Pco["G02"].Up);
        Assert.Equal(19, jav.NoAziPcv["G01"].Count);
        Assert.Equal(4.5, jav.NoAziPcv["G01"][45.0]);   // the 10th value, zenith 45°
        var zephyr = (await db.LookupAsync("TRM57971.00", "NONE", "jsim"))!;
        Assert.Equal(95.0, zephyr.Pco["G02"].Up);
        Assert.Equal(9.0, zephyr.NoAziPcv["G02"][90.0]);
        // The type exists under igs20 only with dome NONE, so asking for another dome returns
        // null.
        Assert.Null(await db.LookupAsync("TRM55971.00", "SCIS", "igs20"));
        Assert.Equal(new Dictionary<string, int> { ["igs20"] = 1, ["jsim"] = 2 }, await db.GetImportSummaryAsync());

        // The export is read back by ANTEX readers (type and radome in TYPE / SERIAL NO) and by the antenna list.
        var atx = Path.Combine(_dir, "out", "pcv_from_db.atx");
        // The test never creates the out subfolder, so the export must write into a folder that
        // does not exist yet; it returns the one antenna stored under igs20.
        Assert.Equal(1, await db.ExportFullAtxAsync("igs20", atx));
        var back = Assert.Single(AntexParser.Parse(atx, "igs20"));
        Assert.Equal("TRM55971.00", back.AntennaType);
        Assert.Equal("NONE", back.DomeCode);
        Assert.Equal(66.4, back.Frequencies["G01"].UpMm);
        // The exported G01 grid keeps zenith 90° at 18 × −0.2 = −3.6.
        Assert.Equal(-3.6, back.Frequencies["G01"].NoAziPcv[90.0]);
        Assert.All(File.ReadLines(atx).Where(l => l.Contains("OF FREQUENCY")), l => Assert.Matches("^.{60}(START|END) OF FREQUENCY$", l));
        var bare = $"bs_pcv_{Guid.NewGuid():N}.atx";   // a bare file name, in the working folder
        // A path with no folder part must export as well; the file is deleted afterwards.
        Assert.Equal(1, await db.ExportFullAtxAsync("igs20", bare));
        File.Delete(bare);
        Assert.Equal(new[] { "NONE" }, JsimToAtxConverter.GetAntennaCatalog(atx)["TRM55971.00"]);
        // WriteJsim writes the JSIM file again, and the catalog maps each antenna type to its list
        // of domes.
        Assert.Equal(new[] { "SCIS" }, JsimToAtxConverter.GetAntennaCatalog(WriteJsim())["JAVRINGANT_DM"]);
    }
}
