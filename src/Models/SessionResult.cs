/*
 * Collects the outcome of analysing one session: the .pos path produced for each point name, the
 * per-point results, the observed time span, point counts, average satellite count and FIX rate,
 * and a validity flag with an optional error message.
 */
namespace BaselineSolver.Models
{
    /// <summary>
    /// 1セッション（1つの RAW フォルダ）の解析結果
    /// </summary>
    public class SessionResult
    {
        public int SessionNo { get; set; }
        public string RawDir { get; set; } = string.Empty;

        /// <summary>点名 → .pos ファイルパス</summary>
        public Dictionary<string, string> PosFilePaths { get; set; } = new Dictionary<string, string>();

        public List<MainWindow.AnalysisResult> Results { get; set; } = new List<MainWindow.AnalysisResult>();

        /// <summary>DateTime.MinValue は未設定</summary>
        public DateTime StartTime { get; set; } = DateTime.MinValue;
        public DateTime EndTime { get; set; } = DateTime.MinValue;

        public double AverageSatelliteCount { get; set; }
        /// <summary>
        /// Starts true, so a session counts as valid until something marks it otherwise.
        /// </summary>
        public bool IsValid { get; set; } = true;
        public string? ErrorMessage { get; set; }
        public int TotalPoints { get; set; }
        public int ValidPoints { get; set; }
        public double AverageFixRate { get; set; }
    }
}
