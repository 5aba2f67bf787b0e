/*
 * Copies a run's RINEX observation and navigation files into an output folder under numbered
 * names. When neither path list has any entry, it writes placeholder RINEX 2.11 files instead.
 * Each copied file's header is scanned for a marker name. A found name is logged, together with
 * the old and new file names, as one line in a README.txt in the same folder. The stub writers
 * build their fixed-column header lines through one shared formatter, so each label starts at
 * column 61 as RINEX 2 requires.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using BaselineSolver.Models;

namespace BaselineSolver.Services
{
    public class RinexExporter
    {
        public void CopyOrGenerate(string rinexOutputFolder, RinexFilePaths rinexFiles, IEnumerable<SessionResult> sessions)
        {
            // The sessions are only read when stubs are written.
            var sessionList = sessions.ToList();
            // Observation and navigation copies share the "rover" prefix; their extensions keep
            // the names apart, e.g. rover_01.obs and rover_01.nav.
            CopyRinexFiles(rinexFiles.ObsFiles, rinexOutputFolder, "rover", ".obs");
            CopyRinexFiles(rinexFiles.NavFiles, rinexOutputFolder, "rover", ".nav");

            // The check is on the path lists, not on what was copied: lists whose paths all point
            // to absent files produce neither copies nor stubs.
            if (!rinexFiles.ObsFiles.Any() && !rinexFiles.NavFiles.Any())
            {
                GenerateStubRinex(rinexOutputFolder, sessionList);
            }
        }

        private void CopyRinexFiles(List<string> sourcePaths, string destFolder, string prefix, string extension)
        {
            // The number in the new name comes from the source index, so an absent source leaves a
            // gap: if the second of three paths does not exist, the outputs are rover_01 and
            // rover_03. Existing targets are overwritten.
            for (int i = 0; i < sourcePaths.Count; i++)
            {
                string src = sourcePaths[i];
                if (!File.Exists(src)) continue;

                string dest = $"{prefix}_{(i + 1):D2}{extension}";
                string destPath = Path.Combine(destFolder, dest);
                File.Copy(src, destPath, overwrite: true);

                string markerName = ExtractMarkerName(src);
                if (!string.IsNullOrEmpty(markerName))
                {
                    AppendReadme(destFolder, dest, src, markerName);
                }
            }
        }

        private string? ExtractMarkerName(string filePath)
        {
            try
            {
                using var reader = new StreamReader(filePath, Encoding.ASCII);
                string? line;
                int lineCount = 0;
                // At most 60 lines are examined, and the search stops at the first match.
                while ((line = reader.ReadLine()) != null && lineCount < 60)
                {
                    lineCount++;
                    // RINEX 2 header lines hold data in columns 1 to 60 and the label from column
                    // 61. So the label is sought only after index 60, and the name is the trimmed
                    // first 60 characters.
                    if (line.Length >= 60 && line.Substring(60).Contains("MARKER NAME"))
                    {
                        return line.Substring(0, 60).Trim();
                    }
                }
            }
            catch { }
            // Unreadable files give null, just like files without the label, so no README line is
            // written for them.
            return null;
        }

        private void GenerateStubRinex(string destFolder, List<SessionResult> sessions)
        {
            string obsPath = Path.Combine(destFolder, "rover_01.obs");
            GenerateStubObs(obsPath, sessions);

            string navPath = Path.Combine(destFolder, "rover_01.nav");
            GenerateStubNav(navPath, sessions);
        }

        private void GenerateStubObs(string path, List<SessionResult> sessions)
        {
            var sb = new StringBuilder();
            var first = sessions.FirstOrDefault();
            // The marker name is the first session's first result file name, else the last path
            // segment of the first session's raw directory.
            string markerName = first?.Results?.FirstOrDefault()?.FileName ?? Path.GetFileName(first?.RawDir ?? "") ?? "ROVER";
            DateTime startTime = first?.StartTime ?? DateTime.UtcNow;

            sb.AppendLine(FormatRinex2Header("     2.11           OBSERVATION DATA    G (GPS)             RINEX VERSION / TYPE"));
            sb.AppendLine(FormatRinex2Line("NormeTro Sigma", "GNSS解析システム", DateTime.UtcNow.ToString("yyyyMMdd HHmmss UTC"), "PGM / RUN BY / DATE"));
            sb.AppendLine(FormatRinex2Line(markerName, "", "", "MARKER NAME"));
            sb.AppendLine(FormatRinex2Line("", "", "", "MARKER NUMBER"));
            sb.AppendLine(FormatRinex2Line("OPERATOR", "NormeTro Sigma", "", "OBSERVER / AGENCY"));
            sb.AppendLine(FormatRinex2Line("UNKNOWN", "UNKNOWN", "UNKNOWN", "REC # / TYPE / VERS"));
            sb.AppendLine(FormatRinex2Line("UNKNOWN", "UNKNOWN", "", "ANT # / TYPE"));
            // Each coordinate is F14.4 in a 14-wide field; three fields make 42 characters, and 18
            // spaces bring the label to column 61. Position and antenna offsets are all zero.
            sb.AppendLine($"{0.0000,14:F4}{0.0000,14:F4}{0.0000,14:F4}                  APPROX POSITION XYZ");
            sb.AppendLine($"{0.0000,14:F4}{0.0000,14:F4}{0.0000,14:F4}                  ANTENNA: DELTA H/E/N");
            // Declares four observation types (C1, L1, P2, L2) and, on the next line, a one-second
            // interval, although no data records follow the header.
            sb.AppendLine($"     4    C1    L1    P2    L2                          # / TYPES OF OBSERV");
            sb.AppendLine($"     1                                                  INTERVAL");
            // RINEX 5I6,F13.7 (four-digit year, seconds with seven decimals); a missing session
            // uses the current UTC time.
            sb.AppendLine($"{startTime:  yyyy    MM    dd    HH    mm   ss.fffffff}     GPS         TIME OF FIRST OBS");
            sb.AppendLine($"{"", 60}END OF HEADER");
            sb.AppendLine($"% NOTE: This is a stub file. Please replace with actual RINEX observation data.");
            // Written as UTF-8 without a byte-order mark, so the file begins directly with the
            // version line.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }

        private void GenerateStubNav(string path, List<SessionResult> sessions)
        {
            var sb = new StringBuilder();

            // The navigation stub carries only the version, program and end-of-header lines.
            sb.AppendLine(FormatRinex2Header("     2.11           N: GPS NAV DATA                         RINEX VERSION / TYPE"));
            sb.AppendLine(FormatRinex2Line("NormeTro Sigma", "GNSS解析システム", DateTime.UtcNow.ToString("yyyyMMdd HHmmss UTC"), "PGM / RUN BY / DATE"));
            sb.AppendLine($"{"", 60}END OF HEADER");
            sb.AppendLine($"% NOTE: This is a stub file. Please replace with actual RINEX navigation data.");
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }

        private string FormatRinex2Header(string line) => line;

        /// <summary>
        /// Each value is left-aligned in 20 characters, e.g. "OPERATOR" gets 12 trailing spaces,
        /// and the block is then padded to 60 so the label starts at column 61. Longer values are
        /// not truncated and push the label to the right.
        /// </summary>
        private string FormatRinex2Line(string v1, string v2, string v3, string label)
        {
            string content = $"{v1,-20}{v2,-20}{v3,-20}";
            return $"{content,-60}{label}";
        }

        private void AppendReadme(string folder, string newFileName, string originalPath, string markerName)
        {
            string readmePath = Path.Combine(folder, "README.txt");
            // Appended, so the file gains one line per copied file that had a marker name.
            string line = $"{newFileName} ← {Path.GetFileName(originalPath)} (MARKER: {markerName})\n";
            File.AppendAllText(readmePath, line, Encoding.UTF8);
        }
    }
}
