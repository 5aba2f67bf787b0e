/*
 * Projects node latitude and longitude onto canvas pixels with one uniform scale fitted to the
 * nodes' bounding box inside a fixed margin, and writes each result into the node's
 * CanvasPosition. ProjectAll stores the scale and the canvas-center offsets it used in the Last*
 * properties. CanvasToLatLon reverses the mapping using those offsets plus a center and scale that
 * the caller supplies, so it belongs after a ProjectAll on the same canvas size.
 */
using System.Windows;
using BaselineSolver.Models;

namespace BaselineSolver.Services;

/// <summary>
/// 緯度経度座標をキャンバス座標に変換するサービス。
/// ネットワーク図の描画に使用する。
/// </summary>
public class CanvasProjector
{
    private double _canvasWidth;
    private double _canvasHeight;
    private const double Margin = 60.0;

    public double LastScaleX { get; private set; }
    public double LastScaleY { get; private set; }
    public double LastOffsetX { get; private set; }
    public double LastOffsetY { get; private set; }

    public CanvasProjector(double canvasWidth, double canvasHeight)
    {
        _canvasWidth = canvasWidth;
        _canvasHeight = canvasHeight;
    }

    public void UpdateCanvasSize(double width, double height)
    {
        _canvasWidth = width;
        _canvasHeight = height;
    }

    /// <summary>
    /// 全ノードを投影する
    /// </summary>
    public void ProjectAll(IEnumerable<NetworkNode> nodes)
    {
        var nodeList = nodes.ToList();
        // An empty input returns early and leaves every Last* value from the previous call
        // unchanged.
        if (nodeList.Count == 0) return;

        double minLat = nodeList.Min(n => n.Latitude);
        double maxLat = nodeList.Max(n => n.Latitude);
        double minLon = nodeList.Min(n => n.Longitude);
        double maxLon = nodeList.Max(n => n.Longitude);

        double latRange = maxLat - minLat;
        double lonRange = maxLon - minLon;
        // A single node, or nodes that share a coordinate, would give a zero range; substituting
        // 0.001 keeps the division finite and places those nodes on the canvas center.
        if (latRange < 1e-9) latRange = 0.001;
        if (lonRange < 1e-9) lonRange = 0.001;

        double drawWidth = _canvasWidth - Margin * 2;
        double drawHeight = _canvasHeight - Margin * 2;

        double scaleX = drawWidth / lonRange;
        double scaleY = drawHeight / latRange;
        // The smaller scale keeps both axes inside the margins and preserves the aspect ratio. On
        // 800×600 the drawable area is 680×480, so a longitude range of 0.02 and a latitude range
        // of 0.01 give scales of 34000 and 48000, and 34000 is used.
        double scale = Math.Min(scaleX, scaleY);

        LastScaleX = scale;
        LastScaleY = scale;

        double centerLat = (minLat + maxLat) / 2.0;
        double centerLon = (minLon + maxLon) / 2.0;
        
        LastOffsetX = _canvasWidth / 2.0;
        LastOffsetY = _canvasHeight / 2.0;

        foreach (var node in nodeList)
        {
            double x = LastOffsetX + (node.Longitude - centerLon) * scale;
            double y = LastOffsetY - (node.Latitude - centerLat) * scale; // Y軸反転
            node.CanvasPosition = new Point(x, y);
        }
    }

    /// <summary>
    /// キャンバス座標から緯度経度に逆変換する
    /// </summary>
    public (double lat, double lon) CanvasToLatLon(Point canvasPoint, double centerLat, double centerLon, double scale)
    {
        // The center and scale are not stored by ProjectAll, so callers must pass the same values
        // it used for the result to invert the projection.
        double lon = centerLon + (canvasPoint.X - LastOffsetX) / scale;
        double lat = centerLat - (canvasPoint.Y - LastOffsetY) / scale;
        return (lat, lon);
    }
}
