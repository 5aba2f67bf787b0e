using System.Collections.ObjectModel;

namespace BaselineSolver.Models
{
    /// <summary>
    /// 同時観測セッション（同じ時間帯に観測した点の組）
    /// </summary>
    public class ObservationSession
    {
        public ObservationSession(string sessionName)
        {
            SessionName = sessionName;
        }

        public string SessionName { get; set; }
        /// <summary>
        /// For BaselineCount, 4 points give 6 pairs, and 0 or 1 point gives 0.
        /// </summary>
        public ObservableCollection<SessionPoint> Points { get; } = new();

        /// <summary>点の全組合せ数 n(n-1)/2</summary>
        public int BaselineCount => Points.Count * (Points.Count - 1) / 2;
    }
}
