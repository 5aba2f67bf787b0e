using System.ComponentModel;
using BaselineSolver.Analysis;

namespace BaselineSolver.Models
{
    /// <summary>
    /// 1本の基線（From=基準側、To=移動側）の入力と解析結果
    /// </summary>
    public class BaselineEntry : INotifyPropertyChanged
    {
        /// <summary>
        /// None of the input properties raise PropertyChanged, so a bound view sees their changes
        /// only through the Status notification.
        /// </summary>
        public string FromPoint { get; set; } = string.Empty;
        public string ToPoint { get; set; } = string.Empty;
        public string SessionName { get; set; } = string.Empty;
        public string FromUbxPath { get; set; } = string.Empty;
        public string ToUbxPath { get; set; } = string.Empty;
        public bool FromIsKnown { get; set; }
        public bool ToIsKnown { get; set; }
        public double? FromLatitude { get; set; }
        public double? FromLongitude { get; set; }
        public double? FromEllipsoidalHeight { get; set; }
        public double? ToLatitude { get; set; }
        public double? ToLongitude { get; set; }
        public double? ToEllipsoidalHeight { get; set; }
        public PointDataSourceType FromDataSourceType { get; set; }
        public PointDataSourceType ToDataSourceType { get; set; }
        public string FromRinexObsPath { get; set; } = string.Empty;
        public string FromRinexNavPath { get; set; } = string.Empty;
        public string ToRinexObsPath { get; set; } = string.Empty;
        public string ToRinexNavPath { get; set; } = string.Empty;
        public string FromAntennaType { get; set; } = string.Empty;
        public string FromAntennaDome { get; set; } = string.Empty;
        public double FromAntennaHeight { get; set; }
        public string ToAntennaType { get; set; } = string.Empty;
        public string ToAntennaDome { get; set; } = string.Empty;
        public double ToAntennaHeight { get; set; }
        public string FromAnalysisStartTime { get; set; } = string.Empty;
        public string FromAnalysisEndTime { get; set; } = string.Empty;
        public string ToAnalysisStartTime { get; set; } = string.Empty;
        public string ToAnalysisEndTime { get; set; } = string.Empty;

        private string _status = "未処理";
        /// <summary>
        /// 処理状態。結果の値は状態と一緒に書き換わるので、変更通知は行全体（空の名前）で出す。
        /// </summary>
        public string Status
        {
            get => _status;
            // The result properties below raise no notification of their own. A bound row shows
            // new DX…MinRatioAtFix values only when Status is set afterwards, so assign the
            // results first and then Status.
            set { _status = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty)); }
        }

        public double? DX { get; set; }
        public double? DY { get; set; }
        public double? DZ { get; set; }
        public double? SigmaX { get; set; }
        public double? SigmaY { get; set; }
        public double? SigmaZ { get; set; }
        public double? Ratio { get; set; }

        /// <summary>
        /// This needs all three components. The sigmas, Ratio and the epoch statistics may still be
        /// null when it is true.
        /// </summary>
        public bool HasResult => DX.HasValue && DY.HasValue && DZ.HasValue;

        public IReadOnlyList<PosStatRecord>? PosStatRecords { get; set; }
        public IReadOnlyList<SatStatRecord>? SatStatRecords { get; set; }
        /// <summary>
        /// The epoch counts and rates are independent nullable values, and nothing here keeps
        /// FixEpochs + FloatEpochs consistent with TotalEpochs.
        /// </summary>
        public int? TotalEpochs { get; set; }
        public int? FixEpochs { get; set; }
        public int? FloatEpochs { get; set; }

        /// <summary>FIX 率（0..1）</summary>
        public double? FixRate { get; set; }
        public double? MeanRatio { get; set; }
        public double? MinRatioAtFix { get; set; }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
