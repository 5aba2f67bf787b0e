/*
 * Reads an ANTEX text stream line by line and builds one AntexAntennaRecord per START OF ANTENNA …
 * END OF ANTENNA block, switching on the label text found from column 61 onward. Parse carries
 * three pieces of running state across lines: the record being built, the open frequency label,
 * and the zenith grid from the last ZEN1 / ZEN2 / DZEN line. Unlabelled rows inside an open
 * frequency are checked by LooksLikePcvDataLine and passed to ParsePcvLine, which files them into
 * that frequency's NOAZI or per-azimuth dictionaries. A record reaches the result only when its
 * END OF ANTENNA line is read.
 */
using System.IO;

namespace BaselineSolver.Services.Pcv;

/// <summary>
/// ANTEX ファイルパーサー（IGS Core Product 標準）
///
/// PCV 値は mm 単位のまま保持する（変換しない）。
/// 配列は ZEN1→ZEN2 (DZEN 刻み)、方位角付きの行は方位角ごとに保持する。
///
/// ANTEX ラベルは 1-59 列にデータ、60-80 列にラベル。ラベル列は `line[60..]` で取得する。
/// </summary>
public static class AntexParser
{
    /// <summary>
    /// Zero-based index of column 61; a line of 60 characters or fewer therefore has an empty label
    /// and goes to the default branch.
    /// </summary>
    private const int LabelColumn = 60;

    /// <summary>ANTEX ファイルから全アンテナブロックの記録群を抽出する。</summary>
    public static List<AntexAntennaRecord> Parse(string filePath, string calibModel)
    {
        // The reader is disposed when this overload returns, after the TextReader overload has
        // read the whole file.
        using var reader = new StreamReader(filePath);
        return Parse(reader, calibModel);
    }

    /// <summary>TextReader からパース。テストではこちらを直接呼べる。</summary>
    public static List<AntexAntennaRecord> Parse(TextReader reader, string calibModel)
    {
        var records = new List<AntexAntennaRecord>();
        // Null between END OF ANTENNA and the next START OF ANTENNA, which lets the default branch
        // ignore data rows outside a block.
        AntexAntennaRecord? current = null;
        // Set by START OF FREQUENCY and cleared by END OF FREQUENCY; offsets and PCV rows are
        // stored only while it is non-null.
        string? currentFreqLabel = null;
        // Kept in locals as well as on the record because ParsePcvLine receives the grid as
        // arguments when each data row arrives.
        double zen1 = 0, zen2 = 0, dzen = 0;

        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            var label = ExtractLabel(line);

            switch (label)
            {
                case "START OF ANTENNA":
                    // A second START OF ANTENNA before END OF ANTENNA replaces the unfinished
                    // record, which is then never added to the result.
                    current = new AntexAntennaRecord { CalibModel = calibModel };
                    break;

                case "TYPE / SERIAL NO":
                    // Records inside a block dereference current with "!", so a block label
                    // appearing outside START/END OF ANTENNA throws NullReferenceException.
                    // Antenna type in columns 1-16, radome in 17-20 (columns 21-40 hold the serial number).
                    current!.AntennaType = SafeSubstring(line, 0, 16).Trim();
                    current.DomeCode = SafeSubstring(line, 16, 4).Trim();
                    // A blank radome field becomes NONE, the same default used by the record class
                    // and by JsimAntexAdapter.
                    if (string.IsNullOrWhiteSpace(current.DomeCode)) current.DomeCode = "NONE";
                    break;

                case "METH / BY / # / DATE":
                    current!.CalibMethod = SafeSubstring(line, 0, 20).Trim();
                    break;

                case "DAZI":
                    current!.Dazi = ParseDouble(SafeSubstring(line, 2, 6));
                    break;

                case "ZEN1 / ZEN2 / DZEN":
                    // Fields come from columns 3-8, 9-14 and 15-20; an empty or unparsable field
                    // becomes 0, and a DZEN of 0 makes ParsePcvLine drop every row.
                    zen1 = ParseDouble(SafeSubstring(line, 2, 6));
                    zen2 = ParseDouble(SafeSubstring(line, 8, 6));
                    dzen = ParseDouble(SafeSubstring(line, 14, 6));
                    current!.Zen1 = zen1;
                    current!.Zen2 = zen2;
                    current!.Dzen = dzen;
                    break;

                case "# OF FREQUENCIES":
                    // 宣言値はデータ行から frequencies dict で再取得するため参照しない。
                    _ = ParseDouble(SafeSubstring(line, 0, 6));
                    break;

                case "VALID FROM":
                    current!.ValidFrom = SafeSubstring(line, 0, 44).Trim();
                    break;

                case "START OF FREQUENCY":
                    // The label sits in columns 4-6, e.g. a line starting with three spaces and
                    // G01 yields G01.
                    currentFreqLabel = SafeSubstring(line, 3, 3).Trim();
                    // Dictionary.Add throws ArgumentException if the same frequency label is
                    // opened twice within one antenna.
                    current!.Frequencies.Add(currentFreqLabel, new AntexFrequencyData());
                    break;

                case "NORTH / EAST / UP":
                    // Offsets are read in mm from three 10-character fields covering columns 1-30.
                    var north = ParseDouble(SafeSubstring(line, 0, 10));
                    var east = ParseDouble(SafeSubstring(line, 10, 10));
                    var up = ParseDouble(SafeSubstring(line, 20, 10));
                    // Outside START/END OF FREQUENCY (in a FREQ RMS block) the line holds RMS values
                    // and is passed over.
                    if (currentFreqLabel is null) break;
                    var freqData = current!.Frequencies[currentFreqLabel!];
                    freqData.NorthMm = north;
                    freqData.EastMm = east;
                    freqData.UpMm = up;
                    break;

                case "END OF FREQUENCY":
                    currentFreqLabel = null;
                    break;

                case "END OF ANTENNA":
                    // An END OF ANTENNA with no open block adds nothing.
                    if (current is not null) records.Add(current);
                    current = null;
                    break;

                default:
                    // PCV データ行: 先頭 8 列が NOAZI か方位角の数値 かつ 16 文字以上。
                    if (current is not null && currentFreqLabel is not null && LooksLikePcvDataLine(line))
                    {
                        // A data row longer than 60 characters yields numbers rather than a known
                        // label from ExtractLabel, so it still reaches this branch.
                        ParsePcvLine(line, current.Frequencies[currentFreqLabel], zen1, zen2, dzen);
                    }
                    break;
            }
        }
        return records;
    }

    private static void ParsePcvLine(string line, AntexFrequencyData freqData, double zen1, double zen2, double dzen)
    {
        // The first 8 columns hold either NOAZI or the azimuth in degrees.
        var azimuthField = SafeSubstring(line, 0, 8).Trim();
        var isNoAzi = azimuthField.Equals("NOAZI", StringComparison.OrdinalIgnoreCase);

        // 値フィールド: 8 文字ずつ ZEN1 から DZEN 刻み。
        var values = new List<double>();
        // Only full 8-character fields are read, stopping at the first blank one; e.g. a
        // 32-character line gives three values.
        for (int i = 8; i + 8 <= line.Length; i += 8)
        {
            var field = line.Substring(i, 8);
            if (string.IsNullOrWhiteSpace(field)) break;
            values.Add(ParseDouble(field));
        }
        // Without a positive step no zenith keys can be formed, so the row is discarded.
        if (dzen <= 0 || values.Count == 0) return;

        if (isNoAzi)
        {
            // Keys follow zen1 + i × dzen: with ZEN1 0 and DZEN 5 the value at i = 3 is stored at
            // zenith 15.0; a repeated row overwrites the same keys.
            for (int i = 0; i < values.Count; i++)
                freqData.NoAziPcv[zen1 + i * dzen] = values[i];
        }
        else
        {
            var azimuth = ParseDouble(azimuthField);
            // Rows with the same azimuth share one inner dictionary, created the first time that
            // azimuth appears.
            if (!freqData.AziPcv.TryGetValue(azimuth, out var byZenith))
                freqData.AziPcv[azimuth] = byZenith = new Dictionary<double, double>();
            for (int i = 0; i < values.Count; i++)
                byZenith[zen1 + i * dzen] = values[i];
        }
    }

    private static bool LooksLikePcvDataLine(string line)
    {
        // 16 characters is the azimuth field plus at least one value field.
        if (line.Length < 16) return false;
        var azimuthField = SafeSubstring(line, 0, 8).Trim();
        return azimuthField.Equals("NOAZI", StringComparison.OrdinalIgnoreCase) ||
               double.TryParse(azimuthField, System.Globalization.NumberStyles.Float,
                               System.Globalization.CultureInfo.InvariantCulture, out _);
    }

    private static string ExtractLabel(string line)
        => line.Length <= LabelColumn ? string.Empty : line.Substring(LabelColumn).Trim();

    private static string SafeSubstring(string line, int start, int length)
    {
        // Clamps instead of throwing: a start past the end gives an empty string, and a field
        // running off the line is cut short, e.g. start 8, length 6 on a 10-character line returns
        // 2 characters.
        if (start >= line.Length) return string.Empty;
        var actualLength = Math.Min(length, line.Length - start);
        return line.Substring(start, actualLength);
    }

    /// <summary>数値フィールドを double に変換する。失敗時は 0。</summary>
    private static double ParseDouble(string field)
    {
        field = field.Trim();
        if (string.IsNullOrEmpty(field)) return 0.0;
        return double.TryParse(field, System.Globalization.NumberStyles.Float,
                               System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0.0;
    }
}

/// <summary>ANTEX 1 アンテナブロック（START OF ANTENNA ... END OF ANTENNA）のパース結果。</summary>
public class AntexAntennaRecord
{
    public string AntennaType { get; set; } = "";
    public string DomeCode { get; set; } = "NONE";
    public string CalibModel { get; set; } = "";
    public string CalibMethod { get; set; } = "";
    public string ValidFrom { get; set; } = "";

    /// <summary>
    /// Copied from the DAZI and ZEN1 / ZEN2 / DZEN lines; they stay 0 if the block has no such
    /// line.
    /// </summary>
    public double Dazi { get; set; }
    public double Zen1 { get; set; }
    public double Zen2 { get; set; }
    public double Dzen { get; set; }

    /// <summary>キーは ANTEX 周波数ラベル（"G01", "G02" 等）。</summary>
    public Dictionary<string, AntexFrequencyData> Frequencies { get; } = new();
}

/// <summary>1 周波数ぶんの PCO と PCV 配列（mm 単位）。</summary>
public class AntexFrequencyData
{
    /// <summary>
    /// Set from the NORTH / EAST / UP line inside the frequency block; 0 until that line appears.
    /// </summary>
    public double NorthMm { get; set; }
    public double EastMm { get; set; }
    public double UpMm { get; set; }

    /// <summary>キーは天頂角 [deg]（ZEN1→ZEN2 を DZEN 刻み）。値は mm。</summary>
    public Dictionary<double, double> NoAziPcv { get; } = new();

    /// <summary>キーは方位角 [deg] → 天頂角ごとの値辞書。値は mm。</summary>
    public Dictionary<double, Dictionary<double, double>> AziPcv { get; } = new();
}
