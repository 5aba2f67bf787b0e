/*
 * Holds the data behind the main window's result grid and its JSON export. A per-session result
 * row raises change notifications so a bound grid can refresh derived values, and a plain position
 * record holds one solution epoch. WGS84 helpers chain together: EnuToLlh moves the origin to
 * ECEF, rotates a local east/north/up offset into ECEF and converts back through the iterative
 * EcefToLlh, while EcefDeltaToNeu rotates an ECEF difference into north/east/up for
 * CheckPerformanceCriteria to test. The exporter asks the user for a path, serializes the export
 * container with null members omitted, and writes it as UTF-8, returning the path or null.
 */
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;
using System.Windows.Media;
using BaselineSolver.Models;
using BaselineSolver.Services;

namespace BaselineSolver;

public partial class MainWindow : System.Windows.Window
{
    // NormeTro-style analysis result for single session
    public class AnalysisResult : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Only properties with backing fields raise this event. FileName through SdUN, StartTime
        /// and EndTime are auto-properties, so a bound grid does not see changes made to them after
        /// binding.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// The null-conditional invoke makes raising a notification a no-op when nothing is
        /// subscribed, so setters are harmless before the row is bound.
        /// </summary>
        private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));

        /// <summary>
        /// Lat, Lon and Hgt are kept as text; GroundHeight parses Hgt on every read instead of
        /// storing a number.
        /// </summary>
        public string? FileName { get; set; }
        public string? FixRate { get; set; }
        public string? Status { get; set; }
        public string? Lat { get; set; }
        public string? Lon { get; set; }
        public string? Hgt { get; set; }
        public double SdN { get; set; }
        public double SdE { get; set; }
        public double SdU { get; set; }
        public double SdNE { get; set; }
        public double SdEU { get; set; }
        public double SdUN { get; set; }
        
        // アンテナ高関連プロパティ（変更通知付き - DataGridで自動更新）
        private double _geoidHeight;
        /// <summary>
        /// Together with _geoidHeight, this is one of the two numeric inputs to GroundHeight, and
        /// both default to zero until set.
        /// </summary>
        private double _antennaHeight;
        
        /// <summary>
        /// The setter also announces GroundHeight because that value is computed from this field;
        /// without the second notification the ground-height column would keep showing the old
        /// result.
        /// </summary>
        public double GeoidHeight 
        { 
            get => _geoidHeight; 
            set 
            { 
                // Double inequality means assigning the same value raises nothing, but NaN never
                // equals itself, so assigning NaN raises both notifications every time.
                if (_geoidHeight != value) 
                { 
                    _geoidHeight = value; 
                    OnPropertyChanged(nameof(GeoidHeight));
                    OnPropertyChanged(nameof(GroundHeight));
                }
            }
        }
        /// <summary>
        /// This mirrors GeoidHeight: a changed antenna height notifies both its own column and the
        /// derived GroundHeight column.
        /// </summary>
        public double AntennaHeight 
        { 
            get => _antennaHeight; 
            set 
            { 
                if (_antennaHeight != value) 
                { 
                    _antennaHeight = value; 
                    OnPropertyChanged(nameof(AntennaHeight));
                    OnPropertyChanged(nameof(GroundHeight));
                }
            }
        }

        // 地盤高の計算プロパティ
        public string GroundHeight
        {
            get
            {
                // TryParse uses the current culture and fails on null or non-numeric text, in
                // which case the column shows "-" instead of throwing.
                if (double.TryParse(Hgt, out var ell))
                {
                    // Ground height is ellipsoid height minus antenna height minus geoid height.
                    // For example, Hgt "45.1234", antenna 1.5 and geoid 36.7 give 6.9234, returned
                    // as "6.9234" because F4 formats to four decimals.
                    var ground = ell - _antennaHeight - _geoidHeight;
                    return ground.ToString("F4");
                }
                return "-";
            }
        }
        
        // 測位データ関連プロパティ（変更通知付き）
        private int? _satelliteCountG;
        private int? _satelliteCountR;
        private int? _satelliteCountE;
        private int? _satelliteCountB;
        private string? _pointNo;
        private string? _solutionType;
        private double? _planeX;
        private double? _planeY;
        private double? _deltaX;
        private double? _deltaY;
        private double? _deltaZ;
        private double? _distance;
        private double? _coordinateX;
        private double? _coordinateY;
        private double? _ellipsoidHeight;
        private double? _height;
        private double? _sigmaHorizontal;
        private double? _sigmaVertical;
        private double? _pdop;
        private double? _baselineLength;
        
        /// <summary>
        /// Each compact property raises only its own name and skips the event when the value is
        /// unchanged. Nullable comparison treats null and any number as different, so clearing a
        /// value still notifies. None of these properties feed GroundHeight.
        /// </summary>
        public int? SatelliteCountG { get => _satelliteCountG; set { if (_satelliteCountG != value) { _satelliteCountG = value; OnPropertyChanged(nameof(SatelliteCountG)); } } }
        public int? SatelliteCountR { get => _satelliteCountR; set { if (_satelliteCountR != value) { _satelliteCountR = value; OnPropertyChanged(nameof(SatelliteCountR)); } } }
        public int? SatelliteCountE { get => _satelliteCountE; set { if (_satelliteCountE != value) { _satelliteCountE = value; OnPropertyChanged(nameof(SatelliteCountE)); } } }
        public int? SatelliteCountB { get => _satelliteCountB; set { if (_satelliteCountB != value) { _satelliteCountB = value; OnPropertyChanged(nameof(SatelliteCountB)); } } }
        /// <summary>
        /// String != compares contents ordinally, so setting an equal string held in a different
        /// instance raises no notification.
        /// </summary>
        public string? PointNo { get => _pointNo; set { if (_pointNo != value) { _pointNo = value; OnPropertyChanged(nameof(PointNo)); } } }
        public string? SolutionType { get => _solutionType; set { if (_solutionType != value) { _solutionType = value; OnPropertyChanged(nameof(SolutionType)); } } }
        public double? PlaneX { get => _planeX; set { if (_planeX != value) { _planeX = value; OnPropertyChanged(nameof(PlaneX)); } } }
        public double? PlaneY { get => _planeY; set { if (_planeY != value) { _planeY = value; OnPropertyChanged(nameof(PlaneY)); } } }
        public double? DeltaX { get => _deltaX; set { if (_deltaX != value) { _deltaX = value; OnPropertyChanged(nameof(DeltaX)); } } }
        public double? DeltaY { get => _deltaY; set { if (_deltaY != value) { _deltaY = value; OnPropertyChanged(nameof(DeltaY)); } } }
        public double? DeltaZ { get => _deltaZ; set { if (_deltaZ != value) { _deltaZ = value; OnPropertyChanged(nameof(DeltaZ)); } } }
        public double? Distance { get => _distance; set { if (_distance != value) { _distance = value; OnPropertyChanged(nameof(Distance)); } } }
        public double? CoordinateX { get => _coordinateX; set { if (_coordinateX != value) { _coordinateX = value; OnPropertyChanged(nameof(CoordinateX)); } } }
        public double? CoordinateY { get => _coordinateY; set { if (_coordinateY != value) { _coordinateY = value; OnPropertyChanged(nameof(CoordinateY)); } } }
        public double? EllipsoidHeight { get => _ellipsoidHeight; set { if (_ellipsoidHeight != value) { _ellipsoidHeight = value; OnPropertyChanged(nameof(EllipsoidHeight)); } } }
        public double? Height { get => _height; set { if (_height != value) { _height = value; OnPropertyChanged(nameof(Height)); } } }
        public double? SigmaHorizontal { get => _sigmaHorizontal; set { if (_sigmaHorizontal != value) { _sigmaHorizontal = value; OnPropertyChanged(nameof(SigmaHorizontal)); } } }
        public double? SigmaVertical { get => _sigmaVertical; set { if (_sigmaVertical != value) { _sigmaVertical = value; OnPropertyChanged(nameof(SigmaVertical)); } } }
        public double? Pdop { get => _pdop; set { if (_pdop != value) { _pdop = value; OnPropertyChanged(nameof(Pdop)); } } }
        public double? BaselineLength { get => _baselineLength; set { if (_baselineLength != value) { _baselineLength = value; OnPropertyChanged(nameof(BaselineLength)); } } }
        
        // セッションの開始・終了時刻（カレンダー選択用）
        public DateTime StartTime { get; set; } = DateTime.MinValue;
        public DateTime EndTime { get; set; } = DateTime.MinValue;
    }

    /// <summary>
    /// Holds one parsed solution epoch as a plain mutable object with no change notification. The
    /// two sigma values are nullable, unlike the Sd fields, so an epoch can lack them.
    /// </summary>
    public class PosRecord
    {
        public DateTime Time { get; set; }
        public double Lat { get; set; }
        public double Lon { get; set; }
        public double Hgt { get; set; }
        public int Q { get; set; }
        public int Ns { get; set; }
        public double SdN { get; set; }
        public double SdE { get; set; }
        public double SdU { get; set; }
        public double SdNE { get; set; }
        public double SdEU { get; set; }
        public double SdUN { get; set; }
        public double Ratio { get; set; }
        public double? SigmaHorizontal { get; set; }
        public double? SigmaVertical { get; set; }
    }
    
    // =========================================================================
    // NormeTro形式検査データ構造定義
    // =========================================================================
    
    /// <summary>
    /// 座標変換ユーティリティ（WGS84楕円体上の座標計算）
    /// </summary>
    public static class GeoConverter
    {
        // WGS84楕円体パラメータ
        private const double a = 6378137.0;           // 赤道半径
        /// <summary>
        /// The flattening is the WGS84 defining value, and the semi-major axis above is its
        /// equatorial radius in metres.
        /// </summary>
        private const double f = 1.0 / 298.257223563; // 扁平率
        /// <summary>
        /// The squared first eccentricity is derived from the flattening as 2f − f², about
        /// 0.00669438. Every conversion below uses this value, so it must stay consistent with a
        /// and f.
        /// </summary>
        private const double e2 = 2 * f - f * f;      // 第一離心率の2乗
        
        /// <summary>
        /// The public methods take and return degrees, while Math trigonometry needs radians, so
        /// every entry and exit point passes through these two helpers.
        /// </summary>
        private static double DegToRad(double deg) => deg * Math.PI / 180.0;
        private static double RadToDeg(double rad) => rad * 180.0 / Math.PI;
        
        /// <summary>
        /// 緯度経度高さ(度,度,m)をECEF座標(x,y,z)[m]に変換
        /// </summary>
        public static (double X, double Y, double Z) LlhToEcef(double latDeg, double lonDeg, double h)
        {
            var lat = DegToRad(latDeg);
            var lon = DegToRad(lonDeg);
            var sinLat = Math.Sin(lat);
            var cosLat = Math.Cos(lat);
            var sinLon = Math.Sin(lon);
            var cosLon = Math.Cos(lon);
            
            // N is the prime-vertical radius of curvature at this latitude. At latitude 0 the sine
            // is zero, so N equals a, 6378137 m.
            var N = a / Math.Sqrt(1.0 - e2 * sinLat * sinLat);
            
            // Worked example: latitude 0, longitude 0, height 0 gives (6378137, 0, 0). This point
            // lies on the X axis, and the (1 − e2) factor in z shortens the polar axis.
            var x = (N + h) * cosLat * cosLon;
            var y = (N + h) * cosLat * sinLon;
            var z = (N * (1.0 - e2) + h) * sinLat;
            
            return (x, y, z);
        }
        
        /// <summary>
        /// ECEF座標(x,y,z)[m]を緯度経度高さ(度,度,m)に変換
        /// 反復法を使用
        /// </summary>
        public static (double LatDeg, double LonDeg, double H) EcefToLlh(double x, double y, double z)
        {
            // Atan2 gives the correct quadrant for longitude. On the Z axis, where x and y are
            // both zero, it returns 0, so longitude is arbitrary at the poles.
            var lon = Math.Atan2(y, x);
            var p = Math.Sqrt(x * x + y * y);
            // The first guess treats the height as zero. The loop below then refines latitude
            // using the curvature at the current estimate.
            var lat0 = Math.Atan2(z, p * (1.0 - e2)); // 初期推定
            
            double lat = lat0;
            double prevLat;
            // The loop repeats until latitude changes by no more than 1e-12 rad between passes. It
            // has no iteration cap, so termination relies on the fixed-point update converging.
            do
            {
                prevLat = lat;
                var sinLat = Math.Sin(lat);
                var N = a / Math.Sqrt(1.0 - e2 * sinLat * sinLat);
                lat = Math.Atan2(z + e2 * N * sinLat, p);
            } while (Math.Abs(lat - prevLat) > 1e-12);
            
            var sinLat2 = Math.Sin(lat);
            var N2 = a / Math.Sqrt(1.0 - e2 * sinLat2 * sinLat2);
            // Height is measured along the normal as p / cos(lat) − N. Near ±90° both p and
            // cos(lat) approach zero, so this quotient becomes sensitive there.
            var h = p / Math.Cos(lat) - N2;
            
            // Both angles are converted back to degrees; longitude falls in the range from −180
            // through 180.
            return (RadToDeg(lat), RadToDeg(lon), h);
        }
        
        /// <summary>
        /// ENU座標(東寄り,北寄り,上寄り)を原点からの緯度経度高さに変換
        /// </summary>
        public static (double LatDeg, double LonDeg, double H) EnuToLlh(
            double refLat, double refLon, double refHgt,
            double e, double n, double u)
        {
            // 原点ECEF
            var (x0, y0, z0) = LlhToEcef(refLat, refLon, refHgt);
            
            // 回転行列成分
            var lat = DegToRad(refLat);
            // The rotation uses the origin's geodetic latitude and longitude, so it is valid for
            // offsets small enough that the local frame at the origin still applies.
            var lon = DegToRad(refLon);
            var sinLat = Math.Sin(lat);
            var cosLat = Math.Cos(lat);
            var sinLon = Math.Sin(lon);
            var cosLon = Math.Cos(lon);
            
            // ENU -> ECEF 回転
            var dx = -sinLon * e - sinLat * cosLon * n + cosLat * cosLon * u;
            var dy = cosLon * e - sinLat * sinLon * n + cosLat * sinLon * u;
            var dz = cosLat * n + sinLat * u;
            
            // The rotated offset is added to the origin's ECEF position and the sum is converted
            // back, so the returned height is ellipsoidal, not relative to the origin.
            return EcefToLlh(x0 + dx, y0 + dy, z0 + dz);
        }

        /// <summary>
        /// ECEF の差(dx,dy,dz)[m]を原点の緯度経度における北・東・上方向(m)に回転する
        /// </summary>
        public static (double dN, double dE, double dU) EcefDeltaToNeu(
            double originLatDeg, double originLonDeg, double dx, double dy, double dz)
        {
            // This is the inverse of the rotation in EnuToLlh, but its output order is north,
            // east, up rather than the east, north, up order EnuToLlh takes, so arguments must not
            // be passed across unchanged.
            var lat = DegToRad(originLatDeg);
            var lon = DegToRad(originLonDeg);
            var sinLat = Math.Sin(lat);
            var cosLat = Math.Cos(lat);
            var sinLon = Math.Sin(lon);
            var cosLon = Math.Cos(lon);

            // At latitude 0 and longitude 0 these rows give dN = dz, dE = dy and dU = dx, which
            // undoes the EnuToLlh example. The rows are orthonormal, so the length of the
            // difference is preserved.
            var dN = -sinLat * cosLon * dx - sinLat * sinLon * dy + cosLat * dz;
            var dE = -sinLon * dx + cosLon * dy;
            var dU = cosLat * cosLon * dx + cosLat * sinLon * dy + sinLat * dz;
            return (dN, dE, dU);
        }

        /// <summary>
        /// 基線ベクトル較差の性能判定（m）：水平は Δn・Δe とも 15mm 以内、高さは Δu が 50mm 以内
        /// </summary>
        public static (bool horizOk, bool vertOk) CheckPerformanceCriteria(double dn, double de, double du)
        {
            // The limits are in metres and inclusive: 15 mm horizontal and 50 mm vertical. For
            // example, dn 0.012, de −0.016 and du 0.030 give horizOk false, because |de| exceeds
            // 0.015, and vertOk true.
            const double HorizLimit = 0.015;
            const double VertLimit = 0.050;
            // The horizontal check tests each component separately rather than their combined
            // length, so 0.015 in both dn and de passes even though the combined offset is about
            // 21 mm.
            return (Math.Abs(dn) <= HorizLimit && Math.Abs(de) <= HorizLimit, Math.Abs(du) <= VertLimit);
        }
    }
    
    /// <summary>
    /// NormeTro形式での検査プロジェクト情報
    /// </summary>
    public class NormeTroProject
    {
        /// <summary>測量閉区間名（必須）</summary>
        [JsonPropertyName("project_name")]
        public string? ProjectName { get; set; }
        
        /// <summary>観測年月日（必須）</summary>
        [JsonPropertyName("observation_date")]
        public string? ObservationDate { get; set; }
        
        /// <summary>受信方法</summary>
        [JsonPropertyName("method")]
        public string? Method { get; set; }
        
        /// <summary>検査対象点</summary>
        [JsonPropertyName("reference_point")]
        public string? ReferencePoint { get; set; }
        
        /// <summary>使用測量機器</summary>
        [JsonPropertyName("equipment")]
        public string? Equipment { get; set; }
        
        /// <summary>作業者氏名</summary>
        [JsonPropertyName("operator")]
        public string? Operator { get; set; }
        
        /// <summary>検査者氏名</summary>
        [JsonPropertyName("checker")]
        public string? Checker { get; set; }
        
        /// <summary>天候（晴,曇,雨,雪,霧）</summary>
        [JsonPropertyName("weather")]
        public string? Weather { get; set; }
        
        /// <summary>作業班</summary>
        [JsonPropertyName("work_team")]
        public string? WorkTeam { get; set; }
        
        /// <summary>共通メモ</summary>
        [JsonPropertyName("common_memo")]
        public string? CommonMemo { get; set; }
        
        /// <summary>固定点平面直角座標系X座標[m]（8桁）</summary>
        [JsonPropertyName("fixed_coord_x")]
        public string? FixedCoordX { get; set; }
        
        /// <summary>固定点平面直角座標系Y座標[m]（9桁）</summary>
        [JsonPropertyName("fixed_coord_y")]
        public string? FixedCoordY { get; set; }
        
        /// <summary>固定点標高[m]（小数点以下3桁）</summary>
        [JsonPropertyName("fixed_height")]
        public string? FixedHeight { get; set; }
        
        /// <summary>固定点楕円体高[m]（小数点以下3桁）</summary>
        [JsonPropertyName("fixed_ellipsoid_h")]
        public string? FixedEllipsoidH { get; set; }
        
        /// <summary>固定点ジオイド高[m]（小数点以下3桁）</summary>
        [JsonPropertyName("fixed_geoid_h")]
        public string? FixedGeoidH { get; set; }
        
        /// <summary>座標系番号（0=平面直角座標系）</summary>
        [JsonPropertyName("coord_sys_no")]
        public string? CoordSysNo { get; set; }
        
        /// <summary>ジオイドモデル名</summary>
        [JsonPropertyName("geoid_name")]
        public string? GeoidName { get; set; }
    }
    
    /// <summary>
    /// NormeTro形式での各点データ（解析結果）
    /// </summary>
    public class NormeTroRecord
    {
        /// <summary>測点名</summary>
        [JsonPropertyName("point_name")]
        public string? PointName { get; set; }
        
        /// <summary>点番号</summary>
        [JsonPropertyName("point_no")]
        public string? PointNo { get; set; }
        
        /// <summary>受信開始時刻</summary>
        [JsonPropertyName("start_time")]
        public string? StartTime { get; set; }
        
        /// <summary>受信終了時刻</summary>
        [JsonPropertyName("end_time")]
        public string? EndTime { get; set; }
        
        /// <summary>アンテナ高[m]</summary>
        [JsonPropertyName("antenna_height")]
        public double? AntennaHeight { get; set; }
        
        /// <summary>受信時の天候</summary>
        [JsonPropertyName("weather")]
        public string? Weather { get; set; }
        
        /// <summary>備考</summary>
        [JsonPropertyName("memo")]
        public string? Memo { get; set; }
        
        /// <summary>GPS可視衛星数</summary>
        [JsonPropertyName("sat_g")]
        public int? SatG { get; set; }
        
        /// <summary>GLONASS可視衛星数</summary>
        [JsonPropertyName("sat_r")]
        public int? SatR { get; set; }
        
        /// <summary>Galileo可視衛星数</summary>
        [JsonPropertyName("sat_e")]
        public int? SatE { get; set; }
        
        /// <summary>BeiDou可視衛星数</summary>
        [JsonPropertyName("sat_b")]
        public int? SatB { get; set; }
        
        /// <summary>使用衛星数</summary>
        [JsonPropertyName("sat_count")]
        public int? SatCount { get; set; }
        
        /// <summary>測位解種類（FIX/FLOAT/SINGLE/DGPS）</summary>
        [JsonPropertyName("solution_type")]
        public string? SolutionType { get; set; }
        
        /// <summary>ΔX[m]</summary>
        [JsonPropertyName("delta_x")]
        public double? DeltaX { get; set; }
        
        /// <summary>ΔY[m]</summary>
        [JsonPropertyName("delta_y")]
        public double? DeltaY { get; set; }
        
        /// <summary>ΔZ[m]</summary>
        [JsonPropertyName("delta_z")]
        public double? DeltaZ { get; set; }
        
        /// <summary>距離[m]</summary>
        [JsonPropertyName("dist_s")]
        public double? DistS { get; set; }
        
        /// <summary>E（経度）</summary>
        [JsonPropertyName("coord_x")]
        public double? CoordX { get; set; }
        
        /// <summary>N（緯度）</summary>
        [JsonPropertyName("coord_y")]
        public double? CoordY { get; set; }
        
        /// <summary>楕円体高[m]</summary>
        [JsonPropertyName("ellipsoid_h")]
        public double? EllipsoidH { get; set; }
        
        /// <summary>標高[m]（楕円体高-ジオイド高）</summary>
        [JsonPropertyName("geoid_h")]
        public double? GeoidH { get; set; }
        
        /// <summary>地盤高[m]（標高-アンテナ高）</summary>
        [JsonPropertyName("altitude")]
        public double? Altitude { get; set; }
        
        /// <summary>水平精度（1σ）[m]</summary>
        [JsonPropertyName("sigma_horz")]
        public double? SigmaHorz { get; set; }
        
        /// <summary>垂直精度（1σ）[m]</summary>
        [JsonPropertyName("sigma_vert")]
        public double? SigmaVert { get; set; }
        
        /// <summary>位置状態（-3=即時解 -2=PPK FIX -1=Float 0=単独測位）</summary>
        [JsonPropertyName("fix_status")]
        public string? FixStatus { get; set; }
        
        /// <summary>PDOP値</summary>
        [JsonPropertyName("pdop")]
        public double? Pdop { get; set; }
        
        /// <summary>基線長[m]</summary>
        [JsonPropertyName("baseline_length")]
        public double? BaselineLength { get; set; }
        
        /// <summary>固定・未知区分（0=固定点 1=未知点）</summary>
        [JsonPropertyName("fix_no")]
        public string? FixNo { get; set; }
        
        /// <summary>平面直角座標X[m]</summary>
        [JsonPropertyName("plane_x")]
        public double? PlaneX { get; set; }
        
        /// <summary>平面直角座標Y[m]</summary>
        [JsonPropertyName("plane_y")]
        public double? PlaneY { get; set; }
        
        /// <summary>平面直角座標DX[m]（固定点との差）</summary>
        [JsonPropertyName("plane_delta_x")]
        public double? PlaneDeltaX { get; set; }
        
        /// <summary>平面直角座標DY[m]（固定点との差）</summary>
        [JsonPropertyName("plane_delta_y")]
        public double? PlaneDeltaY { get; set; }
    }
    
    /// <summary>
    /// NormeTro出力形式の全データ（外部連携用インターフェース）
    /// </summary>
    public class NormeTroExportData
    {
        /// <summary>ファイル形式バージョン</summary>
        [JsonPropertyName("normetro_format")]
        public string FormatVersion => "1.0";
        
        /// <summary>出力元システム</summary>
        [JsonPropertyName("generated_by")]
        public string GeneratedBy => "NormeTro Sigma";
        
        /// <summary>出力日時</summary>
        [JsonPropertyName("generated_at")]
        public string GeneratedAt => DateTime.Now.ToString("O");
        
        /// <summary>プロジェクト情報</summary>
        [JsonPropertyName("project")]
        public NormeTroProject? Project { get; set; }
        
        /// <summary>各点解析データ</summary>
        [JsonPropertyName("records")]
        public List<NormeTroRecord>? Records { get; set; }
    }
    
    /// <summary>
    /// NormeTro形式でのデータ出力
    /// </summary>
    public static class NormeTroExporter
    {
        /// <summary>
        /// 保存ダイアログを表示してNormeTro形式で出力
        /// </summary>
        public static string? ExportWithDialog(NormeTroExportData data)
        {
            // The suggested file name carries the local date and time to the second. DefaultExt is
            // appended only when the user types a name without an extension, so choosing the JSON
            // filter and typing "x" still yields "x.normetro".
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "NormeTro形式で保存",
                Filter = "NormeTroファイル (*.normetro)|*.normetro|JSONファイル (*.json)|*.json",
                DefaultExt = ".normetro",
                FileName = $"normetro_{DateTime.Now:yyyyMMdd_HHmmss}"
            };
            
            // ShowDialog returns a nullable bool, and anything but true (cancel or close) returns
            // null before any file is touched. A caller therefore cannot tell a cancel from a
            // failed write by the return value alone.
            if (dlg.ShowDialog() != true) return null;
            
            try
            {
                // Serialization runs before the file is opened, so an exception while building the
                // JSON leaves any existing file at that path intact.
                var json = SerializeToJson(data);
                // WriteAllText replaces an existing file. With Encoding.UTF8 it also writes a
                // byte-order mark at the start of the file, which a reader of the export must
                // accept.
                File.WriteAllText(dlg.FileName, json, Encoding.UTF8);
                return dlg.FileName;
            }
            catch (Exception ex)
            {
                // On any write or serialization failure the exception message is shown modally and
                // null is returned, the same result as a cancelled dialog.
                System.Windows.MessageBox.Show($"ファイル保存エラー:\n{ex.Message}", "エラー", 
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return null;
            }
        }
        
        private static string SerializeToJson(NormeTroExportData data)
        {
            // Options are built fresh on each export. Every property in the export types carries
            // JsonPropertyName, which takes precedence over the snake_case policy, so the policy
            // would only name properties added later without the attribute.
            var options = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
                WriteIndented = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                Encoder = JavaScriptEncoder.Create(UnicodeRanges.All)
            };
            return JsonSerializer.Serialize(data, options);
        }
    }
}
