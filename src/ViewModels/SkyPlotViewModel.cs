/*
 * Indexes the selected baseline's satellite statistics by epoch and exposes, for the epoch picked
 * by a slider index, one plot point per satellite, the count of satellites below the elevation
 * mask and the DOP of the usable satellites. Selecting a baseline re-indexes the records, resets
 * the index to 0, recomputes the whole DOP series and refreshes the current epoch. Moving the
 * index refreshes only the current epoch, while changing the mask recomputes both. Rebuild
 * replaces _epochTimes and _byEpoch together, and every other member reads them.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using BaselineSolver.Analysis;
using BaselineSolver.Models;
using BaselineSolver.Services;

namespace BaselineSolver.ViewModels;

/// <summary>
/// 天空図画面の ViewModel。選択中基線の品質記録 (.stat SAT) を
/// エポック単位へ索引化し、スライダ位置に対応する衛星配置と
/// リアルタイム DOP、仰角マスク除外後の可視衛星数を公開する。
/// </summary>
public sealed class SkyPlotViewModel : INotifyPropertyChanged
{
    private readonly DopCalculationService _dopService = new();
    private List<DateTime> _epochTimes = new();
    /// <summary>
    /// Starts as an empty lookup, so indexing it before any baseline is selected yields no records
    /// instead of failing.
    /// </summary>
    private ILookup<DateTime, SatStatRecord> _byEpoch =
        Enumerable.Empty<SatStatRecord>().ToLookup(r => r.Epoch);

    private BaselineEntry? _selectedBaseline;
    public BaselineEntry? SelectedBaseline
    {
        get => _selectedBaseline;
        set
        {
            // Reassigning the same instance is ignored, so its records are not re-indexed.
            if (ReferenceEquals(_selectedBaseline, value)) return;
            _selectedBaseline = value;
            OnPropertyChanged();
            Rebuild(value?.SatStatRecords);
        }
    }

    private int _currentEpochIndex;
    public int CurrentEpochIndex
    {
        get => _currentEpochIndex;
        set
        {
            if (_epochTimes.Count == 0) return;
            // With 10 epochs, a value of 15 clamps to 9 and -3 clamps to 0; a clamped value equal
            // to the current index raises nothing.
            int clamped = Math.Clamp(value, 0, _epochTimes.Count - 1);
            if (clamped == _currentEpochIndex) return;
            _currentEpochIndex = clamped;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CurrentEpochTime));
            UpdateCurrentEpoch();
        }
    }

    /// <summary>
    /// The index is always in range because every replacement of _epochTimes resets it to 0, and
    /// the setter clamps any new value.
    /// </summary>
    public DateTime? CurrentEpochTime =>
        _epochTimes.Count > 0 ? _epochTimes[_currentEpochIndex] : null;

    public int EpochCount => _epochTimes.Count;
    public int MaxEpochIndex => Math.Max(0, _epochTimes.Count - 1);
    public bool HasData => _epochTimes.Count > 0;

    private double _maskAngleDeg = 15.0;
    public double MaskAngleDeg
    {
        get => _maskAngleDeg;
        set
        {
            // Changes smaller than 1e-9 degrees count as no change, which avoids a full DOP series
            // recomputation.
            if (Math.Abs(_maskAngleDeg - value) < 1e-9) return;
            _maskAngleDeg = value;
            OnPropertyChanged();
            RecalculateDopSeries();
            UpdateCurrentEpoch();
        }
    }

    private int _belowMaskCount;
    public int BelowMaskCount
    {
        get => _belowMaskCount;
        // Notifies on every assignment, even when the count has not changed.
        private set { _belowMaskCount = value; OnPropertyChanged(); }
    }

    /// <summary>現在エポックの衛星配置（円プロット座標付き）。</summary>
    public ObservableCollection<SatellitePlotPoint> CurrentSatellites { get; } = new();

    /// <summary>現在エポックの DOP。</summary>
    private DopResult? _currentDop;
    public DopResult? CurrentDop
    {
        get => _currentDop;
        private set
        {
            _currentDop = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsCurrentDopInvalid));
            OnPropertyChanged(nameof(DopInvalidReason));
        }
    }

    public bool IsCurrentDopInvalid => _currentDop?.IsInvalid ?? false;

    /// <summary>
    /// 現在エポックの DOP が <see cref="DopResult.IsInvalid"/> である理由。
    /// 有効でない場合は空文字を返す。
    /// </summary>
    public string DopInvalidReason
    {
        get
        {
            var dop = _currentDop;
            if (dop is null || !dop.IsInvalid) return string.Empty;
            // Calculate returns Invalid both for fewer than four satellites and for a singular
            // matrix, so a count of four or more means the geometry failed.
            return dop.SatelliteCount >= 4
                ? "衛星配置が偏っているため計算不可（幾何学的特異）"
                : $"使用衛星数不足（{dop.SatelliteCount}機、4機未満）";
        }
    }

    /// <summary>
    /// 円プロット半径（px）と中心座標は View 側で注入する。
    /// </summary>
    public double PlotRadius { get; set; } = 180.0;
    /// <summary>
    /// Changing these values does not move existing points; they are read at the next
    /// UpdateCurrentEpoch.
    /// </summary>
    public double CenterX { get; set; } = 200.0;
    public double CenterY { get; set; } = 200.0;

    /// <summary>
    /// タイムスタンプ（UTC）を指定すると、近い順で対応エポックへ
    /// CurrentEpochIndex をスナップさせる。同期スライダーから呼ばれる。
    /// </summary>
    public void SeekToTimestamp(DateTime ts)
    {
        if (_epochTimes.Count == 0) return;
        int best = 0;
        TimeSpan bestDiff = TimeSpan.MaxValue;
        for (int i = 0; i < _epochTimes.Count; i++)
        {
            var diff = (_epochTimes[i] - ts).Duration();
            // A strict less-than keeps the earliest epoch on a tie: with epochs at 0 s and 30 s, a
            // time of 15 s selects index 0.
            if (diff < bestDiff) { bestDiff = diff; best = i; }
        }
        // Assigning through the setter applies the clamp, the notifications and the epoch refresh.
        CurrentEpochIndex = best;
    }

    private void Rebuild(IReadOnlyList<SatStatRecord>? satStatRecords)
    {
        var records = satStatRecords ?? Array.Empty<SatStatRecord>();
        _byEpoch = records.ToLookup(r => r.Epoch);
        _epochTimes = _byEpoch.Select(g => g.Key).OrderBy(t => t).ToList();
        // Written to the field directly so the setter's equality check cannot skip the refresh;
        // the notifications below and UpdateCurrentEpoch take its place.
        _currentEpochIndex = 0;

        OnPropertyChanged(nameof(EpochCount));
        OnPropertyChanged(nameof(MaxEpochIndex));
        OnPropertyChanged(nameof(HasData));
        OnPropertyChanged(nameof(CurrentEpochIndex));
        OnPropertyChanged(nameof(CurrentEpochTime));

        RecalculateDopSeries();
        if (_epochTimes.Count > 0)
            UpdateCurrentEpoch();
        else
        {
            // With no epochs, UpdateCurrentEpoch would return early, so the previous baseline's
            // points, count and DOP are cleared here.
            CurrentSatellites.Clear();
            BelowMaskCount = 0;
            CurrentDop = null;
        }
    }

    /// <summary>
    /// 同一衛星の複数周波数をすべて個別プロットすると
    /// 同一座標に点が重なるため、各衛星につき
    /// Freq が最小の 1 点だけを描画する。
    /// </summary>
    private static List<SatStatRecord> PrimaryPerSatellite(IEnumerable<SatStatRecord> epochRecords)
    {
        return epochRecords
            .GroupBy(r => r.SatId)
            .Select(g => g
                .OrderBy(r => r.Freq)              // Freq の小さいものを優先
                .First())
            .ToList();
    }

    private void UpdateCurrentEpoch()
    {
        if (_epochTimes.Count == 0) return;
        var ts = _epochTimes[_currentEpochIndex];
        var raw = _byEpoch[ts];
        var primary = PrimaryPerSatellite(raw);

        CurrentSatellites.Clear();
        int belowMask = 0;
        foreach (var r in primary)
        {
            // Counted over one record per satellite, so a satellite with several frequencies is
            // counted once.
            bool isBelowMask = r.Elevation < _maskAngleDeg;
            if (isBelowMask) belowMask++;

            // 仰角=90°が中心、0°が外周の極座標→デカルト変換。
            double azRad = r.Azimuth * Math.PI / 180.0;
            // With the default radius of 180, an elevation of 30° gives 180·60/90 = 120 px. An
            // azimuth of 90° then puts the point 120 px right of center, and 0° puts it 120 px
            // above center, so north is up and east is right.
            double radius = PlotRadius * (90.0 - r.Elevation) / 90.0;
            CurrentSatellites.Add(new SatellitePlotPoint
            {
                SatId = r.SatId,
                System = SatelliteSystemHelper.SystemFromSatId(r.SatId),
                X = CenterX + radius * Math.Sin(azRad),
                Y = CenterY - radius * Math.Cos(azRad),
                Elevation = r.Elevation,
                Azimuth = r.Azimuth,
                IsBelowMask = isBelowMask,
                IsValid = r.Valid && !isBelowMask,
                FixState = r.FixState,
                IsSlip = r.Slip
            });
        }
        BelowMaskCount = belowMask;

        // This filter matches CalculateSeries with validOnly set to true, so CurrentDop agrees
        // with the DopSeries entry for the same epoch.
        var usable = primary.Where(s => s.Valid && s.Elevation >= _maskAngleDeg).ToList();
        CurrentDop = _dopService.Calculate(ts, usable);
    }

    private void RecalculateDopSeries()
    {
        DopSeries.Clear();
        // Flattening the lookup passes every record back so that CalculateSeries can regroup them
        // by epoch.
        var all = _byEpoch.SelectMany(g => g);
        foreach (var dop in _dopService.CalculateSeries(all, _maskAngleDeg, true))
            DopSeries.Add(dop);
    }

    public ObservableCollection<DopResult> DopSeries { get; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
