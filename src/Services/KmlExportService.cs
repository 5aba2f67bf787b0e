/*
 * Builds a KML 2.2 document with one Placemark per averaged point, and can wrap that text in a KMZ
 * archive. GenerateKml returns the XML as a string, and SaveAsKmz stores that string as the
 * archive's single doc.kml entry.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Xml.Linq;
using BaselineSolver.Models;

namespace BaselineSolver.Services
{
    /// <summary>
    /// 統計平均の結果を Google Earth 用の KML / KMZ に書き出す。
    /// </summary>
    public static class KmlExportService
    {
        private static readonly XNamespace Kml = "http://www.opengis.net/kml/2.2";

        /// <summary>
        /// 各点を Placemark にする。includeHeight が true なら楕円体高を高さとして付け（altitudeMode absolute、
        /// 参考表示）、false なら地表に置く。
        /// </summary>
        public static string GenerateKml(MultiPointAverageResult averageResult, string projectName, bool includeHeight)
        {
            // Invariant culture keeps a dot as the decimal separator; a comma would corrupt the
            // comma-separated KML coordinate tuple.
            var ci = CultureInfo.InvariantCulture;
            var doc = new XElement(Kml + "Document", new XElement(Kml + "name", projectName));
            foreach (var p in averageResult.Points)
            {
                string coords = includeHeight
                    ? string.Format(ci, "{0:F9},{1:F9},{2:F4}", p.MeanLon, p.MeanLat, p.MeanHeight)
                    : string.Format(ci, "{0:F9},{1:F9}", p.MeanLon, p.MeanLat);
                doc.Add(new XElement(Kml + "Placemark",
                    new XElement(Kml + "name", p.PointName),
                    new XElement(Kml + "description",
                        string.Format(ci, "緯度 {0:F9} / 経度 {1:F9} / 楕円体高 {2:F4} m\n水平精度 {3:F1} mm / 垂直精度 {4:F1} mm\n{5}/{6} セッション {7}",
                            p.MeanLat, p.MeanLon, p.MeanHeight, p.HorizontalPrecision, p.VerticalPrecision,
                            p.ValidSessionCount, p.TotalSessionCount, p.QualityComment)),
                    new XElement(Kml + "Point",
                        new XElement(Kml + "altitudeMode", includeHeight ? "absolute" : "clampToGround"),
                        new XElement(Kml + "coordinates", coords))));
            }
            var kml = new XDocument(new XDeclaration("1.0", "UTF-8", null), new XElement(Kml + "kml", doc));
            // XDocument.ToString leaves out the XML declaration, so the declaration is prepended
            // by hand.
            return kml.Declaration + Environment.NewLine + kml.Root;
        }

        /// <summary>KML を doc.kml として格納した KMZ（zip）を書く。</summary>
        public static void SaveAsKmz(string kml, string kmzPath)
        {
            // Removes any existing file first, because opening in Create mode fails when the
            // target already exists; File.Delete does nothing for a missing file.
            File.Delete(kmzPath);
            using var zip = ZipFile.Open(kmzPath, ZipArchiveMode.Create);
            var entry = zip.CreateEntry("doc.kml");
            // Writes UTF-8 without a byte-order mark. The using declarations dispose the writer
            // before the archive, so the entry is flushed before the zip is closed.
            using var writer = new StreamWriter(entry.Open(), new System.Text.UTF8Encoding(false));
            writer.Write(kml);
        }
    }
}
