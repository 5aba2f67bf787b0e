/*
 * Two lists of file paths, for observation and navigation files, both starting empty rather than
 * null.
 */
namespace BaselineSolver.Services
{
    /// <summary>RINEX 出力にコピーする観測・航法ファイルの一覧</summary>
    public class RinexFilePaths
    {
        public List<string> ObsFiles { get; set; } = new List<string>();
        public List<string> NavFiles { get; set; } = new List<string>();
    }
}
