/*
 * Holds the input settings for one point in a session and raises change notifications for WPF
 * binding. Each setter raises its own change and also the changes of the read-only properties
 * computed from it, such as file-name labels, source-type flags, the coordinate summary and the
 * shifted time strings. A new derived property therefore needs its notification added to every
 * setter it reads. IsKnown drives coordinate handling, and IsValid combines the name, the files
 * that the data source requires and, for known points, a full coordinate triple.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace BaselineSolver.Models;

public class SessionPoint : INotifyPropertyChanged
{
    private string _pointName = string.Empty;
    private bool _isKnown;
    private double? _latitude;
    private double? _longitude;
    private double? _ellipsoidalHeight;
    private string _ubxFilePath = string.Empty;
    private PointDataSourceType _dataSourceType = PointDataSourceType.Ubx;
    private string _rinexObsPath = string.Empty;
    private string _rinexNavPath = string.Empty;
    private string _antennaType = string.Empty;
    private string _antennaDome = "NONE";
    private double _antennaHeight = 0.0;
    private bool _isFromSidecar = false;
    // 観測開始・終了（JST基準で保持）
    private DateTime? _analysisStartDate;
    /// <summary>
    /// Hour and minute are kept apart from the date and combined only when AnalysisStartTime or
    /// AnalysisEndTime is read; both default to 0.
    /// </summary>
    private int _analysisStartHour;
    private int _analysisStartMinute;
    private DateTime? _analysisEndDate;
    private int _analysisEndHour;
    private int _analysisEndMinute;

    public string PointName
    {
        get => _pointName;
        // Setters raise PropertyChanged on every assignment, even when the value is unchanged.
        set { _pointName = value; OnPropertyChanged(); }
    }

    public bool IsKnown
    {
        get => _isKnown;
        set
        {
            _isKnown = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsNew));
            OnPropertyChanged(nameof(KindLabel));
            OnPropertyChanged(nameof(CoordinateSummary));
            // Turning a point into a new point discards its coordinates through their setters,
            // which raise CoordinateSummary again; setting IsKnown back to true does not restore
            // them.
            if (!_isKnown) { Latitude = null; Longitude = null; EllipsoidalHeight = null; }
        }
    }

    public bool IsNew => !_isKnown;
    public string KindLabel => _isKnown ? "既知点" : "新点";

    /// <summary>
    /// Each coordinate setter also refreshes CoordinateSummary, because that property reads all
    /// three values.
    /// </summary>
    public double? Latitude { get => _latitude; set { _latitude = value; OnPropertyChanged(); OnPropertyChanged(nameof(CoordinateSummary)); } }
    public double? Longitude { get => _longitude; set { _longitude = value; OnPropertyChanged(); OnPropertyChanged(nameof(CoordinateSummary)); } }
    public double? EllipsoidalHeight { get => _ellipsoidalHeight; set { _ellipsoidalHeight = value; OnPropertyChanged(); OnPropertyChanged(nameof(CoordinateSummary)); } }

    public string UbxFilePath
    {
        get => _ubxFilePath;
        set { _ubxFilePath = value; OnPropertyChanged(); OnPropertyChanged(nameof(UbxFileName)); }
    }

    /// <summary>
    /// Shows only the file-name part of the path, or a placeholder when no path is set.
    /// </summary>
    public string UbxFileName =>
        !string.IsNullOrEmpty(_ubxFilePath) ? Path.GetFileName(_ubxFilePath) : "（未選択）";

    public PointDataSourceType DataSourceType
    {
        get => _dataSourceType;
        set
        {
            _dataSourceType = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsUbxSource));
            OnPropertyChanged(nameof(IsRinexSource));
            OnPropertyChanged(nameof(IsRawSource));
            OnPropertyChanged(nameof(RawFileLabel));
            OnPropertyChanged(nameof(RawFileFilter));
        }
    }

    public bool IsUbxSource => _dataSourceType == PointDataSourceType.Ubx;
    public bool IsRinexSource => _dataSourceType == PointDataSourceType.Rinex;
    /// <summary>
    /// Every source other than Rinex counts as raw, so NovAtel, Trimble, Septentrio and Javad all
    /// use the single UbxFilePath, and IsValid checks that path for each of them.
    /// </summary>
    public bool IsRawSource => _dataSourceType != PointDataSourceType.Rinex;

    public string RawFileLabel => _dataSourceType switch
    {
        PointDataSourceType.Ubx      => "UBXファイル (.ubx)",
        PointDataSourceType.NovAtel  => "NovAtelファイル (.gps/.gps2)",
        PointDataSourceType.Trimble  => "Trimbleファイル (.rt17/.T02/.T04)",
        PointDataSourceType.Septentrio => "Septentrioファイル (.sbf)",
        PointDataSourceType.Javad    => "Javadファイル (.jps)",
        _ => "観測データファイル"
    };

    /// <summary>
    /// Uses the file-dialog filter format of description|pattern pairs; an unlisted type falls back
    /// to all files.
    /// </summary>
    public string RawFileFilter => _dataSourceType switch
    {
        PointDataSourceType.Ubx      => "UBXファイル (*.ubx)|*.ubx|すべてのファイル (*.*)|*.*",
        PointDataSourceType.NovAtel  => "NovAtelファイル (*.gps;*.gps2)|*.gps;*.gps2|すべてのファイル (*.*)|*.*",
        PointDataSourceType.Trimble  => "Trimbleファイル (*.rt17;*.T02;*.T04)|*.rt17;*.T02;*.T04|すべてのファイル (*.*)|*.*",
        PointDataSourceType.Septentrio => "Septentrioファイル (*.sbf)|*.sbf|すべてのファイル (*.*)|*.*",
        PointDataSourceType.Javad    => "Javadファイル (*.jps)|*.jps|すべてのファイル (*.*)|*.*",
        _ => "すべてのファイル (*.*)|*.*"
    };

    public string RinexObsPath
    {
        get => _rinexObsPath;
        set { _rinexObsPath = value; OnPropertyChanged(); OnPropertyChanged(nameof(RinexObsFileName)); }
    }

    public string RinexNavPath
    {
        get => _rinexNavPath;
        set { _rinexNavPath = value; OnPropertyChanged(); OnPropertyChanged(nameof(RinexNavFileName)); }
    }

    public string RinexObsFileName =>
        !string.IsNullOrEmpty(_rinexObsPath) ? Path.GetFileName(_rinexObsPath) : "（未選択）";

    public string RinexNavFileName =>
        !string.IsNullOrEmpty(_rinexNavPath) ? Path.GetFileName(_rinexNavPath) : "（未選択）";

    public string AntennaType
    {
        get => _antennaType;
        set { _antennaType = value; OnPropertyChanged(); }
    }

    public string AntennaDome
    {
        get => _antennaDome;
        set { _antennaDome = value; OnPropertyChanged(); }
    }

    public double AntennaHeight
    {
        get => _antennaHeight;
        set { _antennaHeight = value; OnPropertyChanged(); }
    }

    public bool IsFromSidecar
    {
        get => _isFromSidecar;
        set { _isFromSidecar = value; OnPropertyChanged(); OnPropertyChanged(nameof(SidecarStatusLabel)); }
    }

    public string SidecarStatusLabel => _isFromSidecar ? "📋 NormeTroFS現地入力値を反映済み（修正可）" : string.Empty;

    // ================= 観測開始・終了（日付・時・分の分割プロパティ） =================
    public DateTime? AnalysisStartDate
    {
        get => _analysisStartDate;
        set { _analysisStartDate = value; OnPropertyChanged(); OnPropertyChanged(nameof(AnalysisStartTime)); }
    }

    public int AnalysisStartHour
    {
        get => _analysisStartHour;
        set { _analysisStartHour = value; OnPropertyChanged(); OnPropertyChanged(nameof(AnalysisStartTime)); }
    }

    public int AnalysisStartMinute
    {
        get => _analysisStartMinute;
        set { _analysisStartMinute = value; OnPropertyChanged(); OnPropertyChanged(nameof(AnalysisStartTime)); }
    }

    public DateTime? AnalysisEndDate
    {
        get => _analysisEndDate;
        set { _analysisEndDate = value; OnPropertyChanged(); OnPropertyChanged(nameof(AnalysisEndTime)); }
    }

    public int AnalysisEndHour
    {
        get => _analysisEndHour;
        set { _analysisEndHour = value; OnPropertyChanged(); OnPropertyChanged(nameof(AnalysisEndTime)); }
    }

    public int AnalysisEndMinute
    {
        get => _analysisEndMinute;
        set { _analysisEndMinute = value; OnPropertyChanged(); OnPropertyChanged(nameof(AnalysisEndTime)); }
    }

    /// <summary>
    /// The setters do not check these 0–23 and 0–59 ranges, and a value outside them makes new
    /// DateTime throw when the matching time string is read.
    /// </summary>
    public IEnumerable<int> HourOptions => Enumerable.Range(0, 24);
    public IEnumerable<int> MinuteOptions => Enumerable.Range(0, 60);

    public string AnalysisStartTime
    {
        get
        {
            // When no date is set, the result is an empty string, whatever the hour and minute.
            if (!_analysisStartDate.HasValue) return string.Empty;
            var jst = new DateTime(_analysisStartDate.Value.Year,
                                   _analysisStartDate.Value.Month,
                                   _analysisStartDate.Value.Day,
                                   _analysisStartHour, _analysisStartMinute, 0);
            // Subtracting 9 hours can cross midnight backwards: hour 8, minute 30 becomes 23:30:00
            // on the previous day, and hour 0 becomes 15:00 the day before.
            var gpsTime = jst.AddHours(-9);
            // In a custom format, '/' and ':' are replaced by the current culture's date and time
            // separators.
            return $"{gpsTime:yyyy/MM/dd HH:mm:ss}";
        }
    }

    public string AnalysisEndTime
    {
        get
        {
            if (!_analysisEndDate.HasValue) return string.Empty;
            var jst = new DateTime(_analysisEndDate.Value.Year,
                                   _analysisEndDate.Value.Month,
                                   _analysisEndDate.Value.Day,
                                   _analysisEndHour, _analysisEndMinute, 0);
            // Applies the same 9-hour shift as the start time, to the end fields.
            var gpsTime = jst.AddHours(-9);
            return $"{gpsTime:yyyy/MM/dd HH:mm:ss}";
        }
    }

    public string CoordinateSummary
    {
        get
        {
            // New points show nothing; known points show a placeholder until all three coordinates
            // are set.
            if (!_isKnown) return string.Empty;
            if (!_latitude.HasValue || !_longitude.HasValue || !_ellipsoidalHeight.HasValue)
                return "座標未入力";
            // Latitude and longitude are printed with 8 decimals and height with 4, so a latitude
            // of 35.5 appears as φ35.50000000.
            return $"φ{_latitude:F8} λ{_longitude:F8} h{_ellipsoidalHeight:F4}";
        }
    }

    public bool IsValid
    {
        get
        {
            // A point needs a name, then the files for its source: both observation and navigation
            // paths for Rinex, and the single raw path otherwise; antenna settings and the time
            // window are not checked.
            if (string.IsNullOrWhiteSpace(_pointName)) return false;
            if (_dataSourceType == PointDataSourceType.Rinex)
            {
                if (string.IsNullOrWhiteSpace(_rinexObsPath)) return false;
                if (string.IsNullOrWhiteSpace(_rinexNavPath)) return false;
            }
            else
            {
                if (string.IsNullOrWhiteSpace(_ubxFilePath)) return false;
            }
            // A known point is accepted only when all three coordinates have values.
            if (_isKnown && (!_latitude.HasValue || !_longitude.HasValue || !_ellipsoidalHeight.HasValue)) return false;
            return true;
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name, so a plain OnPropertyChanged() inside
    /// a setter notifies that property.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
