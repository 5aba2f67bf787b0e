using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BaselineSolver.Models;
namespace BaselineSolver.Services;
/// <summary>
/// AnalysisResult 기반 NetworkGraph 생성기 (기지점 선택 패치)
/// </summary>
public class NetworkGraphBuilder
{
    /// <summary>
    /// 단일 기지점 NetworkGraph 생성 (기존 호환)
    /// </summary>
    public static NetworkGraph BuildFromAnalysisResults(
        List<MainWindow.AnalysisResult> results,
        Dictionary<string, string> posFilePaths,
        int fixedPointNo)
    {
        return BuildFromAnalysisResults(results, posFilePaths, new List<int> { fixedPointNo });
    }
    /// <summary>
    /// 복수 기지점 NetworkGraph 생성
    /// fixedPointNos에 포함된 점들이 공통기선해석에서 고정점으로 처리됨
    /// </summary>
    public static NetworkGraph BuildFromAnalysisResults(
        List<MainWindow.AnalysisResult> results,
        Dictionary<string, string> posFilePaths,
        List<int> fixedPointNos)
    {
        // 하위 호환: FixedPointSetting 리스트 생성 후 위임
        var fixedSettings = results
            .Select((r, i) => new { r, no = i + 1 })
            .Where(x => fixedPointNos.Contains(x.no))
            .Select(x => new FixedPointSetting
            {
                PointNo = x.no,
                PointName = x.r.FileName,
                Source = CoordinateSource.PosFile,
                PosLat = x.r.Lat == "-" ? 0 : double.Parse(x.r.Lat),
                PosLon = x.r.Lon == "-" ? 0 : double.Parse(x.r.Lon),
                PosHeight = x.r.Hgt == "-" ? 0 : double.Parse(x.r.Hgt),
            })
            .ToList();
        return BuildFromAnalysisResults(results, posFilePaths, fixedSettings);
    }
    /// <summary>
    /// FixedPointSetting 기반 NetworkGraph 생성 (신규 주 진입점)
    /// KnownPoint 소스인 점은 사용자가 입력한 기지 좌표를 사용
    /// </summary>
    public static NetworkGraph BuildFromAnalysisResults(
        List<MainWindow.AnalysisResult> results,
        Dictionary<string, string> posFilePaths,
        List<FixedPointSetting> fixedSettings)
    {
        var graph = new NetworkGraph();
        int id = 1;
        // 1. 측점 생성 (NO 기준 그대로 유지)
        foreach (var result in results)
        {
            // Results whose latitude, longitude or height is "-" are dropped, so ids stay
            // consecutive among the kept points only and can differ from the NO numbering used by
            // fixedPointNos.
            if (result.Lat == "-" || result.Lon == "-" || result.Hgt == "-") continue;
            // 이 점이 기지점(관리 항목)인지 확인
            var setting = fixedSettings.FirstOrDefault(s => s.PointName == result.FileName);
            bool isFixed = setting != null;
            bool useKnownCoord = isFixed && setting!.Source == CoordinateSource.KnownPoint;
            // When a value is not "-", double.Parse uses the current culture here, while pos files
            // are parsed with the invariant culture.
            double lat = useKnownCoord ? setting!.KnownLat : double.Parse(result.Lat);
            double lon = useKnownCoord ? setting!.KnownLon : double.Parse(result.Lon);
            double hgt = useKnownCoord ? setting!.KnownHeight : double.Parse(result.Hgt);
            // KnownPoint 소스 기지점: 사용자 입력 표준편차 우선 적용
            // (pos 파일 분산 대신 지정한 신뢰도를 그대로 LS 공분산에 반영)
            double sdN = useKnownCoord ? setting!.KnownSdH : result.SdN;
            // KnownSdH is used for both north and east, so known points get equal horizontal
            // sigmas.
            double sdE = useKnownCoord ? setting!.KnownSdH : result.SdE;
            double sdU = useKnownCoord ? setting!.KnownSdV : result.SdU;
            var (X, Y, Z) = LLHToXYZ(lat, lon, hgt);
            var point = new SurveyPoint
            {
                Id = id,
                Name = result.FileName,
                Lat = lat, Lon = lon, Height = hgt,
                X = X, Y = Y, Z = Z,
                IsFixed = isFixed,
                SdN = sdN,
                SdE = sdE,
                SdU = sdU,
                // 상관계수는 분석 결과에서 읽음 (KnownPoint 기지점은 0)
                SdNE = useKnownCoord ? 0 : result.SdNE,
                SdEU = useKnownCoord ? 0 : result.SdEU,
                SdUN = useKnownCoord ? 0 : result.SdUN
            };
            graph.Points.Add(point);
            id++;
        }
        // With no usable points the graph returns with its counters left at their defaults, and
        // display normalization is never called on an empty list.
        if (graph.Points.Count == 0) return graph;
        CalculateDisplayCoordinates(graph);
        // 측점별 절대 XYZ 캐시 (point Id → ECEF XYZ)
        var pointAbsXyz = BuildPointAbsoluteXyzCache(graph.Points, posFilePaths);
        // 2. pos 파일에서 기선 추출
        int baselineId = 1;
        var baselinePairs = ExtractBaselinePairs(posFilePaths, graph.Points);
        foreach (var (fromPoint, toPoint, posKey) in baselinePairs)
        {
            // A failure on one baseline is logged and skipped, so the graph may hold fewer
            // baselines than pairs; the statistics below count only the baselines that were built.
            try
            {
                var baseline = CreateBaseline(baselineId++, fromPoint, toPoint, posKey, posFilePaths, pointAbsXyz);
                graph.Baselines.Add(baseline);
            }
            catch (Exception ex)
            {
                // 문제 발생 시 데스크톱 경로에 로그 저장
                var errorPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "netadj_debug_baseline_error.txt");
                File.AppendAllText(errorPath,
                    $"[{DateTime.Now:HH:mm:ss}] {fromPoint.Name}→{toPoint.Name} key={posKey}\n" +
                    $"  {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}\n\n", Encoding.UTF8);
            }
        }
        // 3. 통계 업데이트
        graph.TotalPoints = graph.Points.Count;
        graph.FixedPoints = graph.Points.Count(p => p.IsFixed);
        graph.TotalBaselines = graph.Baselines.Count;
        graph.IndependentBaselines = graph.CalculateIndependentBaselines();
        graph.Redundancy = graph.CalculateRedundancy();
        return graph;
    }
    /// <summary>
    /// 각 측점의 절대 XYZ를 구함 (기지점은 자체 XYZ, 자유점은 가장 가까운 pos Fix 평균 XYZ)
    /// </summary>
    private static Dictionary<int, (double X, double Y, double Z)> BuildPointAbsoluteXyzCache(
        List<SurveyPoint> points,
        Dictionary<string, string> posFilePaths)
    {
        var cache = new Dictionary<int, (double X, double Y, double Z)>();
        // pos 파일에서 Fix 평균 직접 수집 (키→XYZ)
        var posXyzList = new List<(string name, double X, double Y, double Z)>();
        var seenPosFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in posFilePaths)
        {
            // Several keys can point at the same file; it is read once and stored under the first
            // key seen.
            if (seenPosFiles.Add(kv.Value))
            {
                var fix = ReadFixMeanFromPosFile(kv.Value);
                if (fix.HasValue)
                {
                    var xyz = LLHToXYZ(fix.Value.lat, fix.Value.lon, fix.Value.hgt);
                    posXyzList.Add((kv.Key, xyz.X, xyz.Y, xyz.Z));
                }
            }
        }
        foreach (var pt in points)
        {
            if (pt.IsFixed)
            {
                cache[pt.Id] = (pt.X, pt.Y, pt.Z);
                continue;
            }
            // With no usable pos files, free points keep their own coordinates from the analysis
            // results.
            if (posXyzList.Count == 0)
            {
                cache[pt.Id] = (pt.X, pt.Y, pt.Z);
                continue;
            }
            // 자유점에 가장 가까운 pos Fix 평균 XYZ를 대표 좌표로 사용 (벡터 합산 없음)
            var nearest = posXyzList
                .Select(p => new { p.name, p.X, p.Y, p.Z,
                    dist = Math.Sqrt((p.X - pt.X)*(p.X - pt.X) + (p.Y - pt.Y)*(p.Y - pt.Y) + (p.Z - pt.Z)*(p.Z - pt.Z)) })
                .OrderBy(p => p.dist)
                .First();
            cache[pt.Id] = (nearest.X, nearest.Y, nearest.Z);
        }
        return cache;
    }
    /// <summary>
    /// 측점 이름으로 해당 pos 키를 찾음
    /// 이름 완전 일치 → 기선 시작점 일치 → 기선 끝점 일치 순으로 검색
    /// </summary>
    private static string? FindPosKeyForPoint(string pointName, Dictionary<string, string> posFilePaths, bool asRover)
    {
        // 이름 완전 일치 우선
        var exact = posFilePaths.Keys.FirstOrDefault(k =>
            k.Equals(pointName, StringComparison.OrdinalIgnoreCase));
        if (exact != null) return exact;
        // 기선 키에서 시작점으로 검색
        var baselineKey = posFilePaths.Keys.FirstOrDefault(k =>
            k.Contains('→') && k.Split('→')[0].Equals(pointName, StringComparison.OrdinalIgnoreCase));
        if (baselineKey != null) return baselineKey;
        // 끝점으로도 시도
        var reverseKey = posFilePaths.Keys.FirstOrDefault(k =>
            k.Contains('→') && k.Split('→')[1].Equals(pointName, StringComparison.OrdinalIgnoreCase));
        return reverseKey;
    }
    /// <summary>
    /// 기선 생성 - 기지점은 pos 파일 고정 좌표 사용
    /// </summary>
    private static Baseline CreateBaseline(
        int id,
        SurveyPoint fromPoint,
        SurveyPoint toPoint,
        string posKey,
        Dictionary<string, string> posFilePaths,
        Dictionary<int, (double X, double Y, double Z)> pointAbsXyz)
    {
        // session suffix 추출 ('|' 이후 부분)
        int pipeIdx = posKey.IndexOf('|');
        // The suffix keeps the leading '|'. For example, "A→B|s2" gives "|s2", so the EndsWith
        // test below matches only keys from the same session.
        string sessionSuffix = pipeIdx >= 0 ? posKey.Substring(pipeIdx) : "";
        // from 절대 XYZ: 같은 세션의 자체 pos Fix 평균 우선 (기지점 포함), 없으면 캐시 XYZ
        double fromX, fromY, fromZ;
        if (fromPoint.IsFixed && string.IsNullOrEmpty(sessionSuffix))
        {
            if (pointAbsXyz.TryGetValue(fromPoint.Id, out var fromAbs))
            {
                (fromX, fromY, fromZ) = fromAbs;
            }
            else
            {
                (fromX, fromY, fromZ) = (fromPoint.X, fromPoint.Y, fromPoint.Z);
            }
        }
        else if (!string.IsNullOrEmpty(sessionSuffix))
        {
            var fromName = fromPoint.Name;
            (double X, double Y, double Z)? fromXyz = null;
            foreach (var kv in posFilePaths)
            {
                var k = kv.Key;
                if (k.EndsWith(sessionSuffix))
                {
                    var namePart = k.Substring(0, k.Length - sessionSuffix.Length);
                    bool match = false;
                    if (namePart.Contains('→'))
                    {
                        var parts = namePart.Split('→');
                        match = parts.Length == 2 &&
                            (parts[1].Equals(fromName, StringComparison.OrdinalIgnoreCase) ||
                             parts[0].Equals(fromName, StringComparison.OrdinalIgnoreCase));
                        // A key where the from-point is the start of the pair is rejected; only
                        // keys where the from-point is the end point, or a single-point key, give
                        // its session position.
                        if (match && parts.Length == 2 && parts[0].Equals(fromName, StringComparison.OrdinalIgnoreCase))
                            match = false;
                    }
                    else
                    {
                        match = namePart.Equals(fromName, StringComparison.OrdinalIgnoreCase);
                    }
                    if (match)
                    {
                        var fromPos = ReadFixMeanFromPosFile(kv.Value);
                        if (fromPos.HasValue)
                        {
                            var xyz = LLHToXYZ(fromPos.Value.lat, fromPos.Value.lon, fromPos.Value.hgt);
                            fromXyz = (xyz.X, xyz.Y, xyz.Z);
                            // The first matching key in dictionary order wins; later matching
                            // sessions are not averaged in.
                            break;
                        }
                    }
                }
            }
            if (fromXyz.HasValue)
            {
                (fromX, fromY, fromZ) = fromXyz.Value;
            }
            else if (pointAbsXyz.TryGetValue(fromPoint.Id, out var fromAbs2))
            {
                (fromX, fromY, fromZ) = fromAbs2;
            }
            else
            {
                (fromX, fromY, fromZ) = (fromPoint.X, fromPoint.Y, fromPoint.Z);
            }
        }
        else
        {
            // 세션 없음: 캐시(pos Fix 평균 또는 기지점 XYZ) 사용
            if (pointAbsXyz.TryGetValue(fromPoint.Id, out var fromAbs3))
            {
                (fromX, fromY, fromZ) = fromAbs3;
            }
            else
            {
                (fromX, fromY, fromZ) = (fromPoint.X, fromPoint.Y, fromPoint.Z);
            }
        }
        // to 절대 XYZ: 자유점이면 해당 pos Fix 평균, 기지점이면 캐시 XYZ 사용
        double toX, toY, toZ;
        if (posFilePaths.TryGetValue(posKey, out var posFilePath) )
        {
            // The same pos file is read again below; each call parses the file anew.
            var toPos = ReadFixMeanFromPosFile(posFilePath);
            // A fixed to-point observed in this pos file also takes its observed mean, so the
            // vector is observed minus observed; the adjustment still holds it at its coordinates.
            if (toPos.HasValue)
            {
                var xyz = LLHToXYZ(toPos.Value.lat, toPos.Value.lon, toPos.Value.hgt);
                toX = xyz.X; toY = xyz.Y; toZ = xyz.Z;
            }
            else if (pointAbsXyz.TryGetValue(toPoint.Id, out var toAbs))
            {
                (toX, toY, toZ) = toAbs;
            }
            else
            {
                (toX, toY, toZ) = (toPoint.X, toPoint.Y, toPoint.Z);
            }
        }
        else
        {
            // pos 파일 없음: 캐시(pos Fix 평균 또는 기지점 XYZ) 사용
            if (pointAbsXyz.TryGetValue(toPoint.Id, out var toAbs))
            {
                (toX, toY, toZ) = toAbs;
            }
            else
            {
                (toX, toY, toZ) = (toPoint.X, toPoint.Y, toPoint.Z);
            }
        }
        // ΔX, ΔY, ΔZ: 양쪽 모두 pos 소스를 우선으로 계산
        double dx = toX - fromX;
        double dy = toY - fromY;
        double dz = toZ - fromZ;
        double length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        // 기선 불확실도: pos 파일 SDN/SDE/SDU (NEU → ECEF XYZ 변환)
        double oN = 0.02, oE = 0.02, oU = 0.03, oNE = 0.0, oEU = 0.0, oUN = 0.0;
        if (posFilePaths.TryGetValue(posKey, out var posPath))
        {
            var fixMean = ReadFixMeanFromPosFile(posPath);
            if (fixMean.HasValue)
            {
                oN = fixMean.Value.oN > 0 ? fixMean.Value.oN : 0.02;
                oE = fixMean.Value.oE > 0 ? fixMean.Value.oE : 0.02;
                oU = fixMean.Value.oU > 0 ? fixMean.Value.oU : 0.03;
                // The correlation terms are taken unchanged, even when a sigma has fallen back to
                // its default.
                oNE = fixMean.Value.oNE;
                oEU = fixMean.Value.oEU;
                oUN = fixMean.Value.oUN;
            }
        }
        // The NEU-to-ECEF rotation uses the to-point's latitude and longitude, not the
        // from-point's or the baseline midpoint.
        var (sxx, syy, szz, sxy, sxz, syz) = NeuToXyzCovariance(
            oN, oE, oU, oNE, oEU, oUN, toPoint.Lat, toPoint.Lon);
        return new Baseline
        {
            Id = id,
            FromPointId = fromPoint.Id,
            ToPointId = toPoint.Id,
            DX = dx, DY = dy, DZ = dz,
            Length = length,
            FixRate = posFilePaths.TryGetValue(posKey, out var ratePath) ? BaselineAutoRunnerService.CalcFixRate(ratePath) : 0,
            Sxx = sxx, Syy = syy, Szz = szz,
            Sxy = sxy, Sxz = sxz, Syz = syz
        };
    }
    /// <summary>
    /// pos 파일에서 Fix 해(Q=1)의 평균 좌표(위도/경도/높이) + 표준편차를 읽음
    /// 연속한 해 사이 수평 이동이 약 0.5m를 넘으면 새 클러스터로 나누고, 가장 큰 클러스터의 평균을 사용
    /// 반환: (lat, lon, hgt, oN, oE, oU, oNE, oEU, oUN)
    /// </summary>
    private static (double lat, double lon, double hgt, double oN, double oE, double oU, double oNE, double oEU, double oUN)? ReadFixMeanFromPosFile(string posFilePath)
    {
        if (!File.Exists(posFilePath)) return null;
        // 모든 Fix 해: (lat, lon, hgt, oN, oE, oU, oNE, oEU, oUN)
        var rawList = new List<(double lat, double lon, double hgt, double oN, double oE, double oU, double oNE, double oEU, double oUN)>();
        try
        {
            foreach (var line in File.ReadLines(posFilePath))
            {
                // Lines starting with '%' are header or comment lines and are skipped along with
                // blank lines.
                if (line.StartsWith("%") || string.IsNullOrWhiteSpace(line)) continue;
                var p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // Rows with fewer than 14 fields are skipped silently, and a row with any
                // unparsable numeric field is dropped whole.
                if (p.Length < 14) continue;
                // Column 5 is the solution quality flag; only rows with value 1 are kept, so float
                // or single solutions never enter the mean.
                if (!int.TryParse(p[5], out int mode) || mode != 1) continue;
                var ci = System.Globalization.CultureInfo.InvariantCulture;
                var ns = System.Globalization.NumberStyles.Float;
                if (double.TryParse(p[2], ns, ci, out double lat) &&
                    double.TryParse(p[3], ns, ci, out double lon) &&
                    double.TryParse(p[4], ns, ci, out double hgt) &&
                    double.TryParse(p[7], ns, ci, out double oN) &&
                    double.TryParse(p[8], ns, ci, out double oE) &&
                    double.TryParse(p[9], ns, ci, out double oU) &&
                    double.TryParse(p[10], ns, ci, out double oNE) &&
                    double.TryParse(p[11], ns, ci, out double oEU) &&
                    double.TryParse(p[12], ns, ci, out double oUN))
                {
                    rawList.Add((lat, lon, hgt, oN, oE, oU, oNE, oEU, oUN));
                }
            }
        }
        catch { return null; }
        // A file that exists but has no qualifying rows returns null, the same result as a missing
        // or unreadable file, so callers fall back to their defaults.
        if (!rawList.Any()) return null;
        // 해 전환 구간 분리: 연속한 해 사이 위경도 이동량이 임계값을 넘으면 새 클러스터 시작
        const double JUMP_THRESHOLD = 4.491555874955085e-06; // 약 0.5m
        var clusters = new List<List<(double lat, double lon, double hgt, double oN, double oE, double oU, double oNE, double oEU, double oUN)>>();
        var current = new List<(double lat, double lon, double hgt, double oN, double oE, double oU, double oNE, double oEU, double oUN)> { rawList[0] };
        for (int i = 1; i < rawList.Count; i++)
        {
            double dLat = rawList[i].lat - rawList[i - 1].lat;
            double dLon = rawList[i].lon - rawList[i - 1].lon;
            if (Math.Sqrt(dLat * dLat + dLon * dLon) > JUMP_THRESHOLD)
            {
                clusters.Add(current);
                current = new List<(double lat, double lon, double hgt, double oN, double oE, double oU, double oNE, double oEU, double oUN)>();
            }
            current.Add(rawList[i]);
        }
        clusters.Add(current);
        // 가장 많은 해를 가진 클러스터 선택
        var best = clusters.OrderByDescending(c => c.Count).First();
        // Only the largest cluster is averaged, so fixes from the minority clusters are ignored
        // rather than blended into the mean.
        return (best.Average(r => r.lat), best.Average(r => r.lon), best.Average(r => r.hgt),
                best.Average(r => r.oN), best.Average(r => r.oE), best.Average(r => r.oU),
                best.Average(r => r.oNE), best.Average(r => r.oEU), best.Average(r => r.oUN));
    }
    /// <summary>
    /// 위경도를 평균 중심 기준 평면 좌표로 변환하여 화면 표시 좌표 계산
    /// </summary>
    private static void CalculateDisplayCoordinates(NetworkGraph graph)
    {
        if (graph.Points.Count == 0) return;
        double centerLat = graph.Points.Average(p => p.Lat);
        double centerLon = graph.Points.Average(p => p.Lon);
        foreach (var pt in graph.Points)
        {
            // 111000 m per degree is a flat approximation, and it is good enough for display only.
            // For example, 0.001° of longitude at 37° latitude gives about 88.6 m.
            pt.DisplayX = (pt.Lon - centerLon) * 111000.0 * Math.Cos(centerLat * Math.PI / 180.0);
            // Y is negated so that north points up on screen, where Y grows downward.
            pt.DisplayY = -(pt.Lat - centerLat) * 111000.0;
        }
        NormalizeDisplayCoordinates(graph);
    }
    /// <summary>
    /// 표시 좌표를 100~900 범위로 정규화 (가로세로 비율 유지)
    /// </summary>
    private static void NormalizeDisplayCoordinates(NetworkGraph graph)
    {
        double minX = graph.Points.Min(p => p.DisplayX);
        double maxX = graph.Points.Max(p => p.DisplayX);
        double minY = graph.Points.Min(p => p.DisplayY);
        double maxY = graph.Points.Max(p => p.DisplayY);
        double range = Math.Max(maxX - minX, maxY - minY);
        // A guard against division by zero when all points coincide, as with a single point.
        if (range < 0.001) range = 1.0;
        foreach (var pt in graph.Points)
        {
            // Both axes are divided by the same range to keep the aspect ratio; the shorter axis
            // does not fill the whole 100–900 span.
            pt.DisplayX = (pt.DisplayX - minX) / range * 800.0 + 100.0;
            pt.DisplayY = (pt.DisplayY - minY) / range * 800.0 + 100.0;
        }
    }
    /// <summary>
    /// WGS84 위도/경도/타원체고 → ECEF XYZ 변환
    /// </summary>
    private static (double X, double Y, double Z) LLHToXYZ(double latDeg, double lonDeg, double height)
    {
        const double a = 6378137.0;
        const double e2 = 0.006694380022900787;
        double latRad = latDeg * Math.PI / 180.0;
        double lonRad = lonDeg * Math.PI / 180.0;
        double sinLat = Math.Sin(latRad);
        double cosLat = Math.Cos(latRad);
        // N is the prime vertical radius of curvature.
        double N = a / Math.Sqrt(1.0 - e2 * sinLat * sinLat);
        return ((N + height) * cosLat * Math.Cos(lonRad),
                (N + height) * cosLat * Math.Sin(lonRad),
                (N * (1.0 - e2) + height) * sinLat);
    }
    /// <summary>
    /// 동서남북 위치(mu_N, mu_E, mu_U) -> ECEF (X, Y, Z) 전파선(선형 근사 야코비안) 공분산 행렬 변환 계산
    /// </summary>
    private static (double xx, double yy, double zz, double xy, double xz, double yz) NeuToXyzCovariance(
        double sdN, double sdE, double sdU, double sdNE, double sdEU, double sdUN, double latDeg, double lonDeg)
    {
        // 수치 안정성을 위해 공분산 크기 제약 (|p| <= 0.8·sqrt(var_a·var_b)) 을 강제하여 양정치(PD) 유지
        double vN = sdN * sdN, vE = sdE * sdE, vU = sdU * sdU;
        // The pos file's cross terms are signed square roots of the covariances (m); squared
        // with their sign they are covariances (m²).
        sdNE *= Math.Abs(sdNE); sdEU *= Math.Abs(sdEU); sdUN *= Math.Abs(sdUN);
        // Each covariance is clamped to 0.8 of the product of the two standard deviations. For
        // example, with sdN 0.02 and sdE 0.03 the limit is 0.8·0.0006 = 0.00048, so a correlation
        // above 0.8 is cut to 0.8.
        double cNE = 0.8 * Math.Sqrt(vN * vE);
        double cEU = 0.8 * Math.Sqrt(vE * vU);
        double cUN = 0.8 * Math.Sqrt(vU * vN);
        // The clamped values replace the inputs before the matrix is built, so the correlation
        // terms stored in the pos file are never used unchanged when they exceed the limit.
        sdNE = Math.Max(-cNE, Math.Min(cNE, sdNE));
        sdEU = Math.Max(-cEU, Math.Min(cEU, sdEU));
        sdUN = Math.Max(-cUN, Math.Min(cUN, sdUN));
        double latRad = latDeg * Math.PI / 180.0;
        double lonRad = lonDeg * Math.PI / 180.0;
        double sinLat = Math.Sin(latRad), cosLat = Math.Cos(latRad);
        double sinLon = Math.Sin(lonRad), cosLon = Math.Cos(lonRad);
        // N(North), E(East), U(Up) 성분을 ECEF로 변환하는 회전 행렬 M
        double[,] M = {
            { -sinLat * cosLon, -sinLon,  cosLat * cosLon },
            { -sinLat * sinLon,  cosLon,  cosLat * sinLon },
            {  cosLat,          0.0,      sinLat }
        };
        // NEU 공분산 행렬 P_NEU
        double[,] P = {
            { vN,   sdNE, sdUN },
            { sdNE, vE,   sdEU },
            { sdUN, sdEU, vU }
        };
        // 전개산(Covariance Propagation): E = M * P * M^T
        double[,] MP = MatMul3x3(M, P);
        double[,] MT = Transpose3x3(M);
        double[,] E = MatMul3x3(MP, MT);
        // Diagonal terms are passed through Math.Abs, so a rounding-negative variance becomes
        // positive; off-diagonal terms keep their sign.
        return (Math.Abs(E[0, 0]), Math.Abs(E[1, 1]), Math.Abs(E[2, 2]), E[0, 1], E[0, 2], E[1, 2]);
    }
    /// <summary>3x3 행렬 곱셈</summary>
    private static double[,] MatMul3x3(double[,] A, double[,] B)
    {
        double[,] C = new double[3, 3];
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
                for (int k = 0; k < 3; k++)
                    C[i, j] += A[i, k] * B[k, j];
        return C;
    }
    /// <summary>3x3 행렬 전치(Transpose)</summary>
    private static double[,] Transpose3x3(double[,] A)
    {
        return new double[3, 3] {
            { A[0, 0], A[1, 0], A[2, 0] },
            { A[0, 1], A[1, 1], A[2, 1] },
            { A[0, 2], A[1, 2], A[2, 2] }
        };
    }
    /// <summary>
    /// pos 파일 이름 키 파싱
    /// session이 있으면 "fromPart→toPart|session", 없으면 "名前"
    /// 반환: (fromNameClean, toNameClean, sessionKey)
    /// </summary>
    private static (string fromName, string toName, string sessionKey) ParsePosKey(string key)
    {
        string sessionKey = "";
        string nameOnly = key;
        int pipeIdx = key.IndexOf('|');
        if (pipeIdx >= 0)
        {
            sessionKey = key.Substring(pipeIdx);
            nameOnly = key.Substring(0, pipeIdx);
        }
        if (nameOnly.Contains('→'))
        {
            var parts = nameOnly.Split('→');
            // Keys with more than one arrow give empty names, and callers skip them.
            if (parts.Length != 2) return ("", "", sessionKey);
            return (parts[0], parts[1], sessionKey);
        }
        else
        {
            // 단일 측점 pos 파일 (기선계산 측점 세션 파일 등)
            return ("", nameOnly, sessionKey);
        }
    }
    /// <summary>
    /// 기선 쌍 추출
    /// pos 파일 키 "A→B|session_prefix"는 별도의 세션으로 구분된 기선 파일입니다.
    /// 키 접미사(session prefix)가 다르면 서로 다른 기선으로 간주합니다.
    /// </summary>
    private static List<(SurveyPoint from, SurveyPoint to, string posKey)> ExtractBaselinePairs(
        Dictionary<string, string> posFilePaths,
        List<SurveyPoint> points)
    {
        var pairs = new List<(SurveyPoint from, SurveyPoint to, string posKey)>();
        var seen = new HashSet<string>();
        var fixedPoints = points.Where(p => p.IsFixed).ToList();
        var freePoints = points.Where(p => !p.IsFixed).ToList();
        // 실제 pos 파일에서 존재하는 별도 세션(base file)을 추적 (interleaved 파일 하나가 여러 키로 잡혀도 1번만 처리)
        var processedBasePosFiles = new HashSet<string>();
        // 1. pos 파일 키 스캔: '→'와 '|'를 모두 포함한 키에서 fixed-free, free-free 쌍 추출
        foreach (var key in posFilePaths.Keys.Where(k => k.Contains('→') && k.Contains('|')))
        {
            // TryGetValue always succeeds here because the key comes from the same dictionary.
            if (posFilePaths.TryGetValue(key, out var posPath))
            {
                var (fromNameClean, toNameClean, sessionKey) = ParsePosKey(key);
                if (string.IsNullOrEmpty(fromNameClean) || string.IsNullOrEmpty(toNameClean)) continue;

                var fromPt = points.FirstOrDefault(p => p.Name.Equals(fromNameClean, StringComparison.OrdinalIgnoreCase));
                var toPt = points.FirstOrDefault(p => p.Name.Equals(toNameClean, StringComparison.OrdinalIgnoreCase));
                if (fromPt == null || toPt == null || fromPt.Id == toPt.Id) continue;

                // 고정-고정 쌍은 제외
                if (!(toPt.IsFixed && fromPt.IsFixed))
                {
                    // 자유점 간 기선 필터: 낮은 ID(fromPt)에서 높은 ID(toPt)로 향하는 기선만 취함
                    // 기지점→자유점 기선은 같은 pos 파일의 자유점 간 기선이 이미 있으면 제외
                    if (!fromPt.IsFixed && !toPt.IsFixed && fromPt.Id >= toPt.Id) continue;
                    // Compares file paths, so a fixed–free key is dropped when the same file
                    // already gave a free–free pair earlier in the scan; the result depends on key
                    // order.
                    if (fromPt.IsFixed && !toPt.IsFixed && pairs.Any(r => !r.from.IsFixed && !r.to.IsFixed && posFilePaths.TryGetValue(r.posKey, out var p2) && p2 == posPath)) continue;
                    // The pair id includes the session suffix, so the same two points can form
                    // separate baselines in different sessions.
                    string pairId = $"{fromPt.Id}_{toPt.Id}{sessionKey}";
                    // The reverse of a pair already taken in the same session is the same vector.
                    if (seen.Contains($"{toPt.Id}_{fromPt.Id}{sessionKey}")) continue;
                    if (!seen.Contains(pairId)) {
                        string actualKey = posPath + sessionKey;
                        if (!fromPt.IsFixed && !toPt.IsFixed) {
                            // One free–free pair per file and session, even when several keys
                            // point at that file.
                            if (processedBasePosFiles.Contains(actualKey)) continue;
                            processedBasePosFiles.Add(actualKey);
                        }
                        seen.Add(pairId);
                        pairs.Add((fromPt, toPt, key));
                    }
                }
            }
        }
        // 2. 자유 측점에 자유점 기선이 없고 연결되지 않은 기지점이 있으면, 해당 자유 측점으로 끝나는 모든 pos 키로 기지점과 연결 (Wormhole)
        foreach (var freePt in freePoints)
        {
            var connectedFixedIds = pairs
                .Where(r => r.to.Id == freePt.Id)
                .Select(r => r.from.Id)
                .Where(id => fixedPoints.Any(fp => fp.Id == id))
                .ToHashSet();
            var fixedPointsNotConnected = fixedPoints.Where(fp => !connectedFixedIds.Contains(fp.Id)).ToList();
            // Fallback connection runs only for free points that are not the end of any free–free
            // pair and that lack a link to at least one fixed point.
            if (fixedPointsNotConnected.Any() && !pairs.Any(r => r.to.Id == freePt.Id && !r.from.IsFixed))
            {
                // 해당 자유 측점과 묶인 모든 pos 파일 키를 찾음
                var freePtPosKeys = posFilePaths.Keys
                    .Where(k => k.Contains('→') && k.Contains('|'))
                    .Where(k => {
                        var (_, toNameOnly, _) = ParsePosKey(k);
                        // ParsePosKey has already removed the suffix, so this split has no effect.
                        var toClean = toNameOnly.Split('|')[0]; // suffix 분리
                        return toClean.Equals(freePt.Name, StringComparison.OrdinalIgnoreCase);
                    })
                    .ToList();
                foreach (var fixedPt in fixedPointsNotConnected)
                {
                    foreach (var posKey in freePtPosKeys)
                    {
                        // Every such key links every unconnected fixed point, so one pos file can
                        // produce a baseline from each fixed point.
                        var (_, _, sessionKey) = ParsePosKey(posKey);
                        string pairId = $"{fixedPt.Id}_{freePt.Id}{sessionKey}";
                        if (!seen.Contains(pairId) && !seen.Contains($"{freePt.Id}_{fixedPt.Id}{sessionKey}"))
                        {
                            seen.Add(pairId);
                            pairs.Add((fixedPt, freePt, posKey));
                        }
                    }
                }
            }
        }
        // 3. 최후수단: '→' 없는 단일 측점 키만 있는 경우 (하위 호환 폴백)
        if (pairs.Count == 0)
        {
            foreach (var key in posFilePaths.Keys.Where(k => !k.Contains('→')))
            {
                var (_, toName, sessionKey) = ParsePosKey(key);
                if (string.IsNullOrEmpty(toName)) continue;
                var toPt = points.FirstOrDefault(p => p.Name.Equals(toName, StringComparison.OrdinalIgnoreCase));
                if (toPt == null || toPt.IsFixed) continue;
                foreach (var fixedPt in fixedPoints)
                {
                    string pairId = $"{fixedPt.Id}_{toPt.Id}{sessionKey}";
                    if (!seen.Contains(pairId))
                    {
                        seen.Add(pairId);
                        pairs.Add((fixedPt, toPt, key));
                    }
                }
            }
        }
        return pairs;
    }
}
