using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace BaselineSolver.Models
{
    /// <summary>
    /// 網図エディタ上の測点。選択状態と描画位置は画面が直接バインドするので変更を通知する。
    /// </summary>
    public class NetworkNode : INotifyPropertyChanged
    {
        /// <summary>
        /// Only IsFixed, IsSelected and CanvasPosition notify, so changes to the name, the geodetic
        /// coordinates or the ECEF values are not seen by a bound view.
        /// </summary>
        public string Name { get; set; } = string.Empty;
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double EllipsoidalHeight { get; set; }

        /// <summary>ECEF 座標（m）</summary>
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        private bool _isFixed;
        public bool IsFixed { get => _isFixed; set { _isFixed = value; OnPropertyChanged(); } }

        private bool _isSelected;
        public bool IsSelected { get => _isSelected; set { _isSelected = value; OnPropertyChanged(); } }

        private Point _canvasPosition;
        public Point CanvasPosition { get => _canvasPosition; set { _canvasPosition = value; OnPropertyChanged(); } }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// 網図エディタ上の基線ベクトル（From → To、ECEF 差 m）
    /// </summary>
    public class NetworkBaseline : INotifyPropertyChanged
    {
        public NetworkNode? FromNode { get; set; }
        public NetworkNode? ToNode { get; set; }
        /// <summary>
        /// The components, covariance and quality raise no notification. Only IsEnabled, IsSelected
        /// and ResidualNorm do.
        /// </summary>
        public double DX { get; set; }
        public double DY { get; set; }
        public double DZ { get; set; }
        /// <summary>
        /// This starts as a 3×3 matrix of zeros.
        /// </summary>
        public double[,] CovarianceMatrix { get; set; } = new double[3, 3];
        public BaselineQuality Quality { get; set; }
        public string SessionLabel { get; set; } = string.Empty;

        private bool _isEnabled = true;
        public bool IsEnabled { get => _isEnabled; set { _isEnabled = value; OnPropertyChanged(); } }

        private bool _isSelected;
        public bool IsSelected { get => _isSelected; set { _isSelected = value; OnPropertyChanged(); } }

        private double _residualNorm;
        /// <summary>網平均の残差ノルム（mm）</summary>
        public double ResidualNorm { get => _residualNorm; set { _residualNorm = value; OnPropertyChanged(); } }

        /// <summary>
        /// A missing node leaves its name empty, e.g. "A–" when ToNode is null.
        /// </summary>
        public string Label => $"{FromNode?.Name}–{ToNode?.Name}";

        /// <summary>基線長（m）</summary>
        public double Length => Math.Sqrt(DX * DX + DY * DY + DZ * DZ);

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// 1つの閉合路の閉合差（m）と許容値（mm）
    /// </summary>
    public class LoopClosureResult
    {
        public List<string> NodeNames { get; set; } = new();
        public List<NetworkBaseline> Baselines { get; set; } = new();
        public double ClosureX { get; set; }
        public double ClosureY { get; set; }
        public double ClosureZ { get; set; }
        public double ToleranceMm { get; set; }
        public double TotalLengthKm { get; set; }

        /// <summary>閉合差の大きさ（mm）</summary>
        public double ClosureMm => Math.Sqrt(ClosureX * ClosureX + ClosureY * ClosureY + ClosureZ * ClosureZ) * 1000.0;

        /// <summary>
        /// Both sides are in mm, and a closure exactly equal to the tolerance passes. For example,
        /// a closure of (0.003, 0.004, 0) m is 5 mm and passes at a 5 mm tolerance.
        /// </summary>
        public bool IsPassed => ClosureMm <= ToleranceMm;
    }
}
