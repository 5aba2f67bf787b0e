using System;
using System.Collections.Generic;

namespace BaselineSolver.Models
{
    /// <summary>
    /// 測位データの1点分のモデル
    /// </summary>
    public class PositionDataPoint
    {
        /// <summary>行番号（0始まり）</summary>
        public int Index { get; set; }

        /// <summary>日時</summary>
        public DateTime Time { get; set; }

        /// <summary>緯度（度）</summary>
        public double Lat { get; set; }

        /// <summary>経度（度）</summary>
        public double Lon { get; set; }

        /// <summary>楕円体高（m）</summary>
        public double Height { get; set; }

        /// <summary>FIX率（ratio値、小数点形式）</summary>
        public double Ratio { get; set; }

        /// <summary>測位品質（Q値、有効性指標）</summary>
        public int Q { get; set; }

        /// <summary>座標系におけるX座標（緯度ベース、直交XY変換後）</summary>
        public double CoordX { get; set; }

        /// <summary>座標系におけるY座標（経度ベース、直交XY変換後）</summary>
        public double CoordY { get; set; }

        /// <summary>楕円体高</summary>
        public double EllipsoidHeight { get; set; }

        /// <summary>水平標準偏差（SD95）</summary>
        public double? SigmaHorizontal { get; set; }

        /// <summary>垂直標準偏差（SD95）</summary>
        public double? SigmaVertical { get; set; }

        /// <summary>隣接点との距離（メートル単位）</summary>
        public double Distance { get; set; }

        /// <summary>ΔX変化量（メートル単位）</summary>
        public double DeltaX { get; set; }

        /// <summary>ΔY変化量（メートル単位）</summary>
        public double DeltaY { get; set; }

        /// <summary>ΔZ変化量（メートル単位）</summary>
        public double DeltaZ { get; set; }

        /// <summary>有効データかどうか</summary>
        public bool IsValid { get; set; } = true;

        /// <summary>拒否理由リスト</summary>
        public List<string> RejectReasons { get; set; } = new List<string>();
    }

    /// <summary>
    /// フィルタリング結果
    /// </summary>
    public class FilterResult
    {
        /// <summary>元の入力データ</summary>
        public List<PositionDataPoint> OriginalData { get; set; }

        /// <summary>フィルタ後のデータ（有効データのみ）</summary>
        public List<PositionDataPoint> FilteredData { get; set; }

        /// <summary>総データ数</summary>
        public int TotalPoints { get; set; }

        /// <summary>有効データ数</summary>
        public int ValidPoints { get; set; }

        /// <summary>ratio閾値で除外されたデータ数</summary>
        public int RejectedByRatio { get; set; }

        /// <summary>ジャンプ検出で除外されたデータ数</summary>
        public int RejectedByJump { get; set; }

        /// <summary>3σ検出で除外されたデータ数</summary>
        public int RejectedBy3Sigma { get; set; }

        /// <summary>検証率（%）</summary>
        public double ValidationRate => TotalPoints > 0 ? (double)ValidPoints / TotalPoints * 100 : 0;

        /// <summary>フィルタ設定</summary>
        public FilterSettings Settings { get; set; }
    }

    /// <summary>
    /// フィルタリング設定
    /// </summary>
    public class FilterSettings
    {
        /// <summary>ratio閾値（デフォルト3.0）</summary>
        public double MinRatioThreshold { get; set; } = 3.0;

        /// <summary>ジャンプ検出を行うか</summary>
        public bool EnableJumpDetection { get; set; } = true;

        /// <summary>ジャンプ閾値（メートル単位、デフォルト5cm = 0.05m）</summary>
        public double JumpThresholdMeters { get; set; } = 0.05;

        /// <summary>3σ検出を行うか</summary>
        public bool Enable3SigmaFilter { get; set; } = true;

        /// <summary>移動平均ウィンドウサイズ</summary>
        public int MovingAverageWindow { get; set; } = 5;

        /// <summary>σ乗数（デフォルト3.0）</summary>
        public double SigmaMultiplier { get; set; } = 3.0;

        /// <summary>最小有効データ数</summary>
        public int MinValidDataCount { get; set; } = 3;
    }
}
