using System.IO;
using System.Text.Json;

namespace BaselineSolver.Models
{
    /// <summary>
    /// 生データファイルに付随する観測メタデータ（現地入力値）。
    /// 生データと同じ名前で拡張子 .json のファイル（例: UBLOX001.ubx → UBLOX001.json）から読む。
    /// </summary>
    public class ObservationMetadata
    {
        public string? MarkerName { get; set; }
        public string? ReceiverName { get; set; }
        public string? ReceiverSerial { get; set; }
        public string? AntennaName { get; set; }
        public string? AntennaSerial { get; set; }

        /// <summary>アンテナ高（m）</summary>
        public double AntennaHeight { get; set; }

        /// <summary>データ取得間隔（秒）</summary>
        public double DataInterval { get; set; }

        /// <summary>付随ファイルが無いか読めない場合は null。</summary>
        public static ObservationMetadata? TryLoadSidecar(string rawFilePath)
        {
            // Only the last extension is replaced, e.g. a.b.ubx becomes a.b.json.
            var path = Path.ChangeExtension(rawFilePath, ".json");
            if (!File.Exists(path)) return null;
            try
            {
                // Property names match regardless of case, and fields absent from the file keep
                // their defaults, which is 0 for the numbers.
                return JsonSerializer.Deserialize<ObservationMetadata>(File.ReadAllText(path),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch (JsonException)
            {
                // Only a JsonException becomes null here. Errors while reading the file reach the
                // caller.
                return null;
            }
        }
    }
}
