/*
 * Reads an antenna correction file laid out in fixed columns, turns each antenna block into a
 * JsimAntenna, and writes the chosen antennas as a short ANTEX-style file. ReadJsim walks the
 * lines with one shared cursor through a name line, an L1 offset line, up to two lines of L1
 * pattern values, and then the same for L2. ParseThreeDoubles and ParsePcvValues advance that
 * cursor. ConvertToAtx keeps the antennas that MatchAntenna pairs with the rover or base request
 * and hands them to WriteAtx, which writes to a fixed path. GetAntennaCatalog separately lists the
 * type and dome pairs found in this format or in an .atx file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BaselineSolver.Services
{
    /// <summary>
    /// GrafNav ANTCOR.jsim → ATX形式要約 変換ユーティリティ
    /// </summary>
    public static class JsimToAtxConverter
    {
        /// <summary>
        /// One parsed antenna; each offset triple comes from one line, and each Pcv array, once
        /// ReadJsim fills it, holds at least 19 values, zero-padded when the file gives fewer.
        /// </summary>
        public class JsimAntenna
        {
            public string AntType { get; set; }
            public string DomeCode { get; set; }
            public string Description { get; set; }
            public double L1OffsetN { get; set; }
            public double L1OffsetE { get; set; }
            public double L1OffsetU { get; set; }
            public double[] L1Pcv { get; set; }
            public double L2OffsetN { get; set; }
            public double L2OffsetE { get; set; }
            public double L2OffsetU { get; set; }
            public double[] L2Pcv { get; set; }
        }

        /// <summary>
        /// .jsim ファイルを解析してアンテナ一覧を返す
        /// </summary>
        public static List<JsimAntenna> ReadJsim(string filePath)
        {
            var list = new List<JsimAntenna>();
            var lines = File.ReadAllLines(filePath);
            int i = 0;

            // i is the shared cursor: ParsePcvValues takes it by ref and moves it past the lines
            // it consumes, so each pass of this loop starts just after the previous block.
            while (i < lines.Length)
            {
                // Only a line with text in column one other than FILE= or ANTENNA opens a block;
                // indented lines are stepped over one at a time.
                string line = lines[i].TrimEnd('\r');

                // 空行・ヘッダー行をスキップ
                if (string.IsNullOrWhiteSpace(line) || 
                    line.StartsWith("FILE=") || 
                    line.StartsWith("ANTENNA") ||
                    line.StartsWith(" "))
                {
                    i++;
                    continue;
                }

                // アンテナIDブロックを解析
                try
                {
                    var ant = new JsimAntenna();

                    // 1行目: アンテナ名(16) + ドームコード(4) + 説明文字列
                    string rawType = line.Length >= 16 ? line.Substring(0, 16).Trim() : line.Trim();
                    // For a line of 16 to 19 characters the type is its first 16 characters, any
                    // characters after them are dropped, and the dome becomes NONE; for example
                    // "ABC123" gives type "ABC123" and dome "NONE".
                    string rawDome = line.Length >= 20 ? line.Substring(16, 4).Trim() : "NONE";
                    
                    ant.AntType = rawType;
                    // An all-blank dome column also becomes NONE, so every parsed antenna has a
                    // non-empty dome code, which MatchAntenna relies on.
                    ant.DomeCode = string.IsNullOrEmpty(rawDome) ? "NONE" : rawDome;
                    ant.Description = line.Length > 20 ? line.Substring(20).Trim() : "";

                    i++;
                    // A name line at the very end of the file leaves an unfinished antenna that is
                    // never added.
                    if (i >= lines.Length) break;

                    // 2行目: L1オフセット (N/E/U)
                    var l1OffsetLine = lines[i].TrimEnd('\r');
                    // Missing or unparsable numbers on the offset line become 0.
                    double[] l1off = ParseThreeDoubles(l1OffsetLine);
                    ant.L1OffsetN = l1off[0]; ant.L1OffsetE = l1off[1]; ant.L1OffsetU = l1off[2];
                    i++;

                    // 3行目以降: L1 PCV (最大2行)
                    ant.L1Pcv = ParsePcvValues(lines, ref i);
                    // If the L1 values reach the end of the file, the antenna is dropped because
                    // there is no L2 offset line left to read.
                    if (i >= lines.Length) break;

                    // 次の行: L2オフセット
                    var l2OffsetLine = lines[i].TrimEnd('\r');
                    double[] l2off = ParseThreeDoubles(l2OffsetLine);
                    ant.L2OffsetN = l2off[0]; ant.L2OffsetE = l2off[1]; ant.L2OffsetU = l2off[2];
                    i++;

                    // L2 PCV
                    ant.L2Pcv = ParsePcvValues(lines, ref i);

                    list.Add(ant);
                }
                catch
                {
                    // Any exception while parsing a block moves one line past wherever the cursor
                    // stopped and resumes the search; the partly filled antenna is discarded.
                    i++;
                }
            }

            return list;
        }

        /// <summary>
        /// 指定アンテナのアンテナ定義ファイル(ATX要約形式)を生成する
        /// </summary>
        public static string ConvertToAtx(string jsimFilePath, string roverAntType, string roverDome, string baseAntType, string baseDome)
        {
            // The whole file is parsed again on every call; output always goes to converted.atx in
            // a folder under the per-user local application data folder, created if missing, so
            // each call overwrites the previous result.
            var antennas = ReadJsim(jsimFilePath);
            string outputDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BaselineSolver");
            Directory.CreateDirectory(outputDir);
            string outputPath = Path.Combine(outputDir, "converted.atx");
            var selected = new List<JsimAntenna>();
            // An antenna matching both rover and base is added once, because the test runs once
            // per antenna; if nothing matches, the file still gets written with only the header.
            foreach (var ant in antennas)
            {
                bool isRover = MatchAntenna(ant, roverAntType, roverDome);
                bool isBase = MatchAntenna(ant, baseAntType, baseDome);
                if (isRover || isBase)
                {
                    selected.Add(ant);
                }
            }
            WriteAtx(outputPath, selected);
            return outputPath;
        }

        private static void WriteAtx(string outputPath, List<JsimAntenna> antennas)
        {
            var sb = new StringBuilder();
            // Every record keeps 60 data columns followed by its label, as the ANTEX layout
            // requires.
            sb.AppendLine("     1.4            A".PadRight(60) + "ANTEX VERSION / SYSREF");
            sb.AppendLine("".PadRight(60) + "END OF HEADER");

            foreach (var ant in antennas)
            {
                // TYPE / SERIAL NO 欄: アンテナ名(16桁) + ドーム(4桁) を60桁に揃える
                string typeField = (ant.AntType.PadRight(16) + ant.DomeCode.PadRight(4)).PadRight(60);
                sb.AppendLine($"{("".PadRight(60))}START OF ANTENNA");
                sb.AppendLine($"{typeField}TYPE / SERIAL NO");
                // The grid is fixed at zenith 0 to 90 in steps of 5, which is 19 values and
                // matches the 19 that ParsePcvValues pads to; an azimuth step of 0 means only the
                // NOAZI row is written.
                sb.AppendLine($"   0.0  90.0   5.0{"".PadRight(42)}ZEN1 / ZEN2 / DZEN");
                sb.AppendLine($"   0.0{"".PadRight(54)}DAZI");
                sb.AppendLine($"   G01{"".PadRight(54)}START OF FREQUENCY");
                // Offsets are written with two decimals in fields 10 characters wide; the parsed
                // values are not rescaled.
                sb.AppendLine($"{ant.L1OffsetN,10:F2}{ant.L1OffsetE,10:F2}{ant.L1OffsetU,10:F2}{"".PadRight(30)}NORTH / EAST / UP");
                sb.Append("   NOAZI");
                foreach (double v in ant.L1Pcv) sb.Append($"{v,8:F2}");
                sb.AppendLine();
                sb.AppendLine($"   G01{"".PadRight(54)}END OF FREQUENCY");

                // The L2 block is written only when the up offset is non-zero or some L2 pattern
                // value exceeds 1e-6 in size; non-zero north or east offsets alone do not bring it
                // in.
                if (ant.L2OffsetU != 0.0 || HasNonZero(ant.L2Pcv))
                {
                    sb.AppendLine($"   G02{"".PadRight(54)}START OF FREQUENCY");
                    sb.AppendLine($"{ant.L2OffsetN,10:F2}{ant.L2OffsetE,10:F2}{ant.L2OffsetU,10:F2}{"".PadRight(30)}NORTH / EAST / UP");
                    sb.Append("   NOAZI");
                    foreach (double v in ant.L2Pcv) sb.Append($"{v,8:F2}");
                    sb.AppendLine();
                    sb.AppendLine($"   G02{"".PadRight(54)}END OF FREQUENCY");
                }

                sb.AppendLine($"{"".PadRight(60)}END OF ANTENNA");
            }

            File.WriteAllText(outputPath, sb.ToString(), Encoding.ASCII);
        }

        /// <summary>
        /// A null array counts as all zeros; the 1e-6 threshold ignores rounding noise.
        /// </summary>
        private static bool HasNonZero(double[] arr)
        {
            if (arr == null) return false;
            foreach (double v in arr) if (Math.Abs(v) > 1e-6) return true;
            return false;
        }

        /// <summary>
        /// The requested type is trimmed and compared ignoring case; a blank requested type never
        /// matches, so an empty rover or base request selects nothing for that role.
        /// </summary>
        private static bool MatchAntenna(JsimAntenna ant, string antType, string dome)
        {
            if (string.IsNullOrWhiteSpace(antType)) return false;
            if (!string.Equals(ant.AntType, antType.Trim(), StringComparison.OrdinalIgnoreCase)) return false;
            
            // ドームなし（空欄または NONE）を指定した場合は、ドームコード NONE のものだけに一致させる
            if (string.IsNullOrWhiteSpace(dome) || dome.Trim().ToUpper() == "NONE")
            {
                return ant.DomeCode == "NONE";
            }
            
            // 明確なドームコードの場合は完全一致を要求
            return string.Equals(ant.DomeCode, dome.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        // ----------------------------------------------------------
        // プライベートパーサー
        // ----------------------------------------------------------

        private static double[] ParseThreeDoubles(string line)
        {
            // Splits on spaces and tabs; a missing or unparsable token leaves 0 in its slot and
            // tokens after the third are ignored, so "0.1 -0.2" gives [0.1, -0.2, 0].
            var parts = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            var result = new double[3];
            for (int j = 0; j < 3 && j < parts.Length; j++)
            {
                double.TryParse(parts[j], NumberStyles.Float, CultureInfo.InvariantCulture, out result[j]);
            }
            return result;
        }

        /// <summary>
        /// Blank lines are skipped without counting toward the two-line limit; tokens that do not
        /// parse are left out rather than zeroed, so the values after them move forward one place.
        /// </summary>
        private static double[] ParsePcvValues(string[] lines, ref int i)
        {
            var values = new List<double>();
            int lineCount = 0;
            // Up to two lines, ending once the 19 values are read (they may fit on one line).
            while (i < lines.Length && lineCount < 2 && values.Count < 19)
            {
                string line = lines[i].TrimEnd('\r');
                if (string.IsNullOrWhiteSpace(line))
                {
                    i++;
                    continue;
                }
                var parts = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var p in parts)
                {
                    double v;
                    if (double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                        values.Add(v);
                }
                i++;
                lineCount++;
            }
            while (values.Count < 19) values.Add(0.0);
            return values.ToArray();
        }

        /// <summary>
        /// .jsim または .atx ファイルからアンテナ情報の一覧を抽出して返す
        /// </summary>
        public static Dictionary<string, List<string>> GetAntennaCatalog(string filePath)
        {
            // Type keys compare ignoring case; a blank or missing path gives an empty catalog
            // instead of an exception.
            var catalog = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return catalog;

            // Any extension other than .atx, in any letter case, is read as the jsim layout.
            string ext = Path.GetExtension(filePath).ToLower();
            if (ext == ".atx")
            {
                return GetCatalogFromAtx(filePath);
            }
            else
            {
                return GetCatalogFromJsim(filePath);
            }
        }

        private static Dictionary<string, List<string>> GetCatalogFromJsim(string filePath)
        {
            var catalog = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in File.ReadLines(filePath))
            {
                string l = line.TrimEnd('\r');
                // Unlike ReadJsim, this also requires a letter in column one, and it does not
                // track blocks, so every line that passes these tests counts as a name line.
                if (string.IsNullOrWhiteSpace(l) || l.StartsWith("FILE=") || l.StartsWith("ANTENNA") || l.StartsWith(" ") || !char.IsLetter(l[0]))
                    continue;

                string antType = l.Length >= 16 ? l.Substring(0, 16).Trim() : l.Trim();
                string dome = l.Length >= 20 ? l.Substring(16, 4).Trim() : "NONE";
                if (string.IsNullOrEmpty(dome)) dome = "NONE";

                // Each type maps to its distinct dome codes in first-seen order; the dome list
                // compares case-sensitively, while the type keys ignore case.
                if (!catalog.ContainsKey(antType))
                {
                    catalog[antType] = new List<string>();
                }
                if (!catalog[antType].Contains(dome))
                {
                    catalog[antType].Add(dome);
                }
            }
            return catalog;
        }

        private static Dictionary<string, List<string>> GetCatalogFromAtx(string filePath)
        {
            var catalog = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in File.ReadLines(filePath))
            {
                // The type (columns 1-16) and radome (17-20) come from the TYPE / SERIAL NO record.
                if (line.Contains("TYPE / SERIAL NO") && line.Length >= 20)
                {
                    string antType = line.Substring(0, 16).Trim();
                    string dome = line.Substring(16, 4).Trim();
                    if (string.IsNullOrEmpty(dome)) dome = "NONE";
                    // A record whose type column is blank is skipped.
                    if (!string.IsNullOrEmpty(antType))
                    {
                        if (!catalog.ContainsKey(antType))
                        {
                            catalog[antType] = new List<string>();
                        }
                        if (!catalog[antType].Contains(dome))
                        {
                            catalog[antType].Add(dome);
                        }
                    }
                }
            }
            return catalog;
        }
    }
}
