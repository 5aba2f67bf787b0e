/*
 * Loads two grid files into static fields and answers point queries by bilinear interpolation.
 * LoadParameters reads geoid.txt into a 2-D array plus its origin and spacing, and reads
 * semidyna.txt into a dictionary keyed by mesh-node position. Each query method loads on first use
 * and retries on every call while loading fails. Both grids share one loaded state: an I/O or
 * format failure in either file clears both. Bilinear is the common last step, weighting the four
 * surrounding values by the point's fractional position inside the cell.
 */
using System.IO;
using System.Globalization;

namespace BaselineSolver.Services
{
    /// <summary>
    /// ジオイド高と地殻変動補正量（セミ・ダイナミック補正）を国土地理院のパラメータファイルから補間する。
    /// geoid.txt: ジオイドモデルの格子ファイル（ASC 形式）。1行目が
    ///   南端緯度 西端経度 緯度間隔 経度間隔 緯度方向点数 経度方向点数 …（度）、
    ///   以降は南の行から北へ、各行は西から東への値（m、999 は欠測）。
    /// semidyna.txt: 地殻変動補正パラメータ。データ行は「メッシュコード dB(秒) dL(秒) dH(m)」で、
    ///   メッシュコード（3次メッシュ）の南西端が格子点。その他の行（ヘッダ）は読み飛ばす。
    /// どちらも格子を囲む4点の双一次補間で、4点がそろわない位置は null。
    /// </summary>
    public static class GeoidCorrection
    {
        private const double Missing = 999.0;

        /// <summary>
        /// Row index runs south to north and column index west to east, in the order the file lists
        /// values; the field stays null until a load succeeds.
        /// </summary>
        private static double[,]? _geoid;
        private static double _south, _west, _dLat, _dLon;

        /// <summary>キー: (緯度 30″単位, 100°E からの経度 45″単位)</summary>
        private static Dictionary<(int, int), (double dB, double dL, double dH)>? _semiDyna;
        /// <summary>
        /// Node spacing in key units, found from the loaded keys; with a node every 30″ of
        /// latitude, the latitude step is 1.
        /// </summary>
        private static int _stepLat, _stepLon;

        public static bool IsParametersLoaded() => _geoid != null && _semiDyna != null;

        /// <summary>両ファイルを読み込む。どちらかが無いか読めなければ false。</summary>
        public static bool LoadParameters()
        {
            // Cleared first so that a failed reload does not leave the previous grids in use.
            _geoid = null;
            _semiDyna = null;
            var dir = GeoidParameterDownloader.GetParameterDirectoryPath();
            try
            {
                LoadGeoid(Path.Combine(dir, "geoid.txt"));
                LoadSemiDyna(Path.Combine(dir, "semidyna.txt"));
            }
            catch (Exception ex) when (ex is IOException or FormatException or UnauthorizedAccessException)
            {
                _geoid = null;
                _semiDyna = null;
            }
            return IsParametersLoaded();
        }

        private static void LoadGeoid(string path)
        {
            var tokens = File.ReadAllText(path)
                .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            double Num(int i) => double.Parse(tokens[i], CultureInfo.InvariantCulture);
            _south = Num(0); _west = Num(1); _dLat = Num(2); _dLon = Num(3);
            int rows = (int)Num(4), cols = (int)Num(5);
            // ヘッダの残り（種別・版名）を飛ばし、末尾から rows×cols 個を格子値とする
            int first = tokens.Length - rows * cols;
            // Fewer than six leading tokens would mean the values overlap the six numeric header
            // fields. For example, a 3×4 grid in a file of 20 tokens gives first = 8, so tokens 6
            // and 7 are the skipped header text.
            if (first < 6) throw new FormatException("geoid.txt の格子値が不足しています");
            var grid = new double[rows, cols];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    grid[r, c] = Num(first + r * cols + c);
            _geoid = grid;
        }

        private static void LoadSemiDyna(string path)
        {
            var nodes = new Dictionary<(int, int), (double, double, double)>();
            foreach (var line in File.ReadLines(path))
            {
                var p = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                // Only lines whose first field is an eight-character integer count as data; header
                // lines and unreadable lines are skipped without error.
                if (p.Length < 4 || p[0].Length != 8 || !int.TryParse(p[0], out _)) continue;
                if (!double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var dB) ||
                    !double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var dL) ||
                    !double.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var dH)) continue;
                var m = p[0];
                int D(int i) => m[i] - '0';
                // Turns the mesh code digits into counts of 30″ latitude steps and 45″ longitude
                // steps. For example, code 53394611 gives lat 53·80 + 4·10 + 1 = 4281 and lon
                // 39·80 + 6·10 + 1 = 3181.
                int latUnits = (D(0) * 10 + D(1)) * 80 + D(4) * 10 + D(6);
                int lonUnits = (D(2) * 10 + D(3)) * 80 + D(5) * 10 + D(7);
                // A repeated mesh code overwrites the earlier entry.
                nodes[(latUnits, lonUnits)] = (dB, dL, dH);
            }
            if (nodes.Count == 0) throw new FormatException("semidyna.txt にパラメータがありません");
            _stepLat = MinStep(nodes.Keys.Select(k => k.Item1));
            _stepLon = MinStep(nodes.Keys.Select(k => k.Item2));
            _semiDyna = nodes;
        }

        /// <summary>格子間隔 = 相異なる座標値の最小差（1点だけなら 1 単位）</summary>
        private static int MinStep(IEnumerable<int> values)
        {
            var v = values.Distinct().OrderBy(x => x).ToList();
            // For example, latitude keys 4280, 4281 and 4283 give gaps of 1 and 2, so the step is
            // 1.
            return v.Count < 2 ? 1 : v.Zip(v.Skip(1), (a, b) => b - a).Min();
        }

        /// <summary>ジオイド高（m）。範囲外・欠測は null。</summary>
        public static double? CalculateGeoidHeight(double latDeg, double lonDeg)
        {
            if (_geoid == null && !LoadParameters()) return null;
            var g = _geoid!;
            // These are fractional grid indices from the south-west corner. For example, with
            // _south 20 and _dLat 1/60, latitude 35.5042 gives y ≈ 930.25: row 930, with 0.25 left
            // for interpolation.
            double y = (latDeg - _south) / _dLat, x = (lonDeg - _west) / _dLon;
            int r = (int)Math.Floor(y), c = (int)Math.Floor(x);
            // Floor makes positions south or west of the grid negative, so they are rejected here
            // instead of truncating to row 0.
            if (r < 0 || c < 0 || r >= g.GetLength(0) || c >= g.GetLength(1)) return null;
            // On the last row or column the neighbour index is clamped, so the same edge values
            // are used twice.
            int r1 = Math.Min(r + 1, g.GetLength(0) - 1), c1 = Math.Min(c + 1, g.GetLength(1) - 1);
            double[] v = { g[r, c], g[r, c1], g[r1, c], g[r1, c1] };
            // A single missing corner (999 or more) makes the whole cell unusable.
            if (v.Any(x => x >= Missing)) return null;
            return Bilinear(v, y - r, x - c);
        }

        /// <summary>標高 = 楕円体高 − ジオイド高 − アンテナ高（m）</summary>
        public static double? CalculateElevation(double latDeg, double lonDeg, double ellipsoidHeight, double antennaHeight)
        {
            var n = CalculateGeoidHeight(latDeg, lonDeg);
            return n.HasValue ? ellipsoidHeight - n.Value - antennaHeight : null;
        }

        /// <summary>地殻変動補正量（dB・dL は秒、dH は m）。パラメータ範囲外は null。</summary>
        public static (double? dLat, double? dLon, double? dH) GetCrustDeformation(double latDeg, double lonDeg)
        {
            if (_semiDyna == null && !LoadParameters()) return (null, null, null);
            // Converts degrees into the same units as the dictionary keys: 120 steps of 30″ per
            // degree of latitude, and 80 steps of 45″ per degree of longitude east of 100°E.
            double y = latDeg * 120.0, x = (lonDeg - 100.0) * 80.0;
            // Snaps down to the node at or below the point on a grid of the detected step; for
            // example, step 1 and y = 4200.4 give r = 4200 and ty = 0.4.
            int r = (int)Math.Floor(y / _stepLat) * _stepLat, c = (int)Math.Floor(x / _stepLon) * _stepLon;
            var keys = new[] { (r, c), (r, c + _stepLon), (r + _stepLat, c), (r + _stepLat, c + _stepLon) };
            // All four surrounding nodes must exist, so a point at the edge of coverage or beside
            // a gap gets no correction.
            if (!keys.All(_semiDyna!.ContainsKey)) return (null, null, null);
            var n = keys.Select(k => _semiDyna[k]).ToArray();
            double ty = (y - r) / _stepLat, tx = (x - c) / _stepLon;
            return (Bilinear(n.Select(p => p.dB).ToArray(), ty, tx),
                    Bilinear(n.Select(p => p.dL).ToArray(), ty, tx),
                    Bilinear(n.Select(p => p.dH).ToArray(), ty, tx));
        }

        /// <summary>v = {南西, 南東, 北西, 北東}、ty・tx は南西からの比率</summary>
        private static double Bilinear(double[] v, double ty, double tx) =>
            (1 - ty) * ((1 - tx) * v[0] + tx * v[1]) + ty * ((1 - tx) * v[2] + tx * v[3]);
    }
}
