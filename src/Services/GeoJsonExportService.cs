/*
 * Turns a MultiPointAverageResult into a GeoJSON FeatureCollection, and into a standalone HTML
 * page that draws the same points on GSI tiles with Leaflet. The HTML method expects
 * GenerateGeoJson output as its geoJson argument and pastes it into a script block as a JavaScript
 * literal. From the result object it reads only the point count and the average horizontal
 * precision. The page's popups read the property names written by GenerateGeoJson (name, latitude,
 * ellipsoidHeight, horizontalPrecisionMm and so on), so renaming a property on one side breaks the
 * other.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BaselineSolver.Models;

namespace BaselineSolver.Services
{
    /// <summary>
    /// 統計平均の結果を GeoJSON と、地理院タイルの地図に表示する HTML に書き出す。
    /// HTML はブラウザで開いたときに地図ライブラリと地理院タイルを読み込む（インターネット接続が必要）。
    /// </summary>
    public static class GeoJsonExportService
    {
        /// <summary>各点を Point 地物（座標は [経度, 緯度, 楕円体高]）とする FeatureCollection</summary>
        public static string GenerateGeoJson(MultiPointAverageResult averageResult, string projectName)
        {
            var features = new JsonArray();
            foreach (var p in averageResult.Points)
            {
                features.Add(new JsonObject
                {
                    ["type"] = "Feature",
                    ["geometry"] = new JsonObject
                    {
                        ["type"] = "Point",
                        ["coordinates"] = new JsonArray(p.MeanLon, p.MeanLat, p.MeanHeight)
                    },
                    ["properties"] = new JsonObject
                    {
                        ["name"] = p.PointName,
                        ["latitude"] = p.MeanLat,
                        ["longitude"] = p.MeanLon,
                        ["ellipsoidHeight"] = p.MeanHeight,
                        ["horizontalPrecisionMm"] = p.HorizontalPrecision,
                        ["verticalPrecisionMm"] = p.VerticalPrecision,
                        ["validSessions"] = p.ValidSessionCount,
                        ["totalSessions"] = p.TotalSessionCount,
                        ["qualityGrade"] = p.QualityGrade.ToString(),
                        ["qualityComment"] = p.QualityComment,
                        ["coordinateSystem"] = p.CoordinateSystem
                    }
                });
            }
            var collection = new JsonObject
            {
                ["type"] = "FeatureCollection",
                ["name"] = projectName,
                ["features"] = features
            };
            // Indented output keeps the saved file readable; the HTML embedding works either way
            // because the whole document is a single JavaScript expression.
            return collection.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        }

        /// <summary>GeoJSON を埋め込んだ、地理院地図（標準地図）上に各点を表示する1枚の HTML</summary>
        public static string GenerateGsiMapHtmlWithEmbeddedJson(string geoJson, MultiPointAverageResult averageResult, string projectName)
        {
            // Encoded once and reused in both the title and the info box, so characters such as <
            // or & in the project name show as text.
            string title = System.Net.WebUtility.HtmlEncode(projectName);
            var sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html>");
            sb.AppendLine("<html lang=\"ja\"><head><meta charset=\"utf-8\">");
            sb.AppendLine($"<title>{title}</title>");
            sb.AppendLine("<link rel=\"stylesheet\" href=\"https://unpkg.com/leaflet@1.9.4/dist/leaflet.css\">");
            sb.AppendLine("<script src=\"https://unpkg.com/leaflet@1.9.4/dist/leaflet.js\"></script>");
            sb.AppendLine("<style>html,body,#map{height:100%;margin:0}#info{position:absolute;top:8px;right:8px;z-index:1000;background:#fff;padding:6px 10px;font:13px sans-serif}</style>");
            sb.AppendLine("</head><body>");
            // The :F2 format in an interpolated string uses the current culture, so the decimal
            // separator follows the machine's settings.
            sb.AppendLine($"<div id=\"info\">{title}<br>観測点数: {averageResult.TotalPoints}　平均水平精度: {averageResult.AverageHorizontalPrecision:F2} mm</div>");
            sb.AppendLine("<div id=\"map\"></div>");
            sb.AppendLine("<script>");
            // </script> を含む文字列で script 要素が途切れないようにする
            sb.AppendLine("const data = " + geoJson.Replace("</", "<\\/") + ";");
            sb.AppendLine("const map = L.map('map');");
            sb.AppendLine("L.tileLayer('https://cyberjapandata.gsi.go.jp/xyz/std/{z}/{x}/{y}.png', {maxZoom: 18, attribution: '<a href=\"https://maps.gsi.go.jp/development/ichiran.html\">地理院タイル</a>'}).addTo(map);");
            sb.AppendLine("const layer = L.geoJSON(data, {onEachFeature: (f, l) => { const p = f.properties;");
            // Latitude and longitude show nine decimals and height four, the same precision the
            // KML export writes; qualityComment alone falls back to an empty string when null.
            sb.AppendLine("  l.bindPopup(`<b>${p.name}</b><br>緯度 ${p.latitude.toFixed(9)}<br>経度 ${p.longitude.toFixed(9)}<br>楕円体高 ${p.ellipsoidHeight.toFixed(4)} m<br>水平精度 ${p.horizontalPrecisionMm.toFixed(1)} mm / 垂直精度 ${p.verticalPrecisionMm.toFixed(1)} mm<br>${p.validSessions}/${p.totalSessions} セッション ${p.qualityComment ?? ''}`);");
            // A permanent tooltip keeps each point name visible beside its marker without a click.
            sb.AppendLine("  l.bindTooltip(p.name, {permanent: true, direction: 'right'}); }}).addTo(map);");
            // With at least one feature the view zooms to fit all markers, capped at zoom 17 with
            // 40-pixel padding. An empty collection has no bounds to fit, so a fixed default view
            // is used instead.
            sb.AppendLine("if (data.features.length > 0) map.fitBounds(layer.getBounds(), {maxZoom: 17, padding: [40, 40]}); else map.setView([35.68, 139.77], 5);");
            sb.AppendLine("</script></body></html>");
            return sb.ToString();
        }
    }
}
