/*
 * Reads report cover details from gnss_report_input.json on the user's desktop into a
 * GnssReportInputInfo. A missing, unreadable or malformed file falls back to the class defaults.
 * The JSON is first bound to a private class whose properties are all nullable, then mapped field
 * by field.
 */
using System;
using System.IO;
using System.Text.Json;

namespace BaselineSolver.Services
{
    /// <summary>GnssReport入力情報の読み込み</summary>
    public class GnssReportInputInfo
    {
        public string ProjectName { get; set; } = "";
        public string AreaName { get; set; } = "";
        public string PlanOrg { get; set; } = "";
        public string WorkOrg { get; set; } = "";
        public string Inspector { get; set; } = "";
        public string ChiefEngineer { get; set; } = "";
        public string Operator { get; set; } = "";
        public string Period { get; set; } = "";
        public string AdjDate { get; set; } = "";
        public string Grade { get; set; } = "3級";
        public string CoordSys { get; set; } = "Ⅱ";
    }

    /// <summary>
    /// デスクトップに置かれた gnss_report_input.json を読み込む
    /// レポート条件（作業名、作業期間、作業者等）を外部から入力できるようにする
    /// </summary>
    public static class GnssReportInputLoader
    {
        /// <summary>
        /// Computed once, when the class is first used, from the current user's Desktop folder.
        /// </summary>
        private static readonly string JsonPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            "gnss_report_input.json");

        /// <summary>JSONからGnssReportInputInfoを読み込み</summary>
        public static GnssReportInputInfo Load()
        {
            // With no file, every field takes its class default, including Grade 3級 and CoordSys
            // Ⅱ.
            if (!File.Exists(JsonPath))
                return new GnssReportInputInfo();

            try
            {
                var json = File.ReadAllText(JsonPath);
                var root = JsonSerializer.Deserialize<GnssReportJsonRoot>(json);
                // A file whose content is just the JSON literal null deserialises to null and also
                // gets the defaults.
                if (root == null) return new GnssReportInputInfo();

                // Missing keys arrive as null and are replaced here. With default serializer
                // options, keys must match the property names exactly, including case, or they are
                // ignored.
                return new GnssReportInputInfo
                {
                    ProjectName = root.ProjectName ?? "",
                    AreaName = root.AreaName ?? "",
                    PlanOrg = root.PlanOrg ?? "",
                    WorkOrg = root.WorkOrg ?? "",
                    Inspector = root.Inspector ?? "",
                    ChiefEngineer = root.ChiefEngineer ?? "",
                    Operator = root.Operator ?? "",
                    Period = root.Period ?? "",
                    AdjDate = root.AdjDate ?? "",
                    Grade = root.Grade ?? "3級",
                    CoordSys = root.CoordSys ?? "Ⅱ",
                };
            }
            catch
            {
                // Every exception, whether from reading or from parsing, is swallowed, so a broken
                // file gives the same result as a missing one.
                return new GnssReportInputInfo();
            }
        }

        /// <summary>
        /// Nullable properties let both absent keys and explicit JSON nulls arrive as null, so the
        /// defaults are applied in one place.
        /// </summary>
        private class GnssReportJsonRoot
        {
            public string? ProjectName { get; set; }
            public string? AreaName { get; set; }
            public string? PlanOrg { get; set; }
            public string? WorkOrg { get; set; }
            public string? Inspector { get; set; }
            public string? ChiefEngineer { get; set; }
            public string? Operator { get; set; }
            public string? Period { get; set; }
            public string? AdjDate { get; set; }
            public string? Grade { get; set; }
            public string? CoordSys { get; set; }
        }
    }
}
