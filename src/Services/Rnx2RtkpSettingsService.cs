/*
 * Stores rnx2rtkp settings as indented JSON in a per-user local application data folder. Before a
 * run, it checks that the base coordinate type agrees with the base station type.
 */
using System;
using System.IO;
using System.Text.Json;
using BaselineSolver.Models;
using BaselineSolver.Enums;

namespace BaselineSolver.Services
{
    public static class Rnx2RtkpSettingsService
    {
        private static readonly string SettingsDir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BaselineSolver");
        private static readonly string SettingsPath =
            Path.Combine(SettingsDir, "rnx2rtkp.settings.json");

        public static void Save(Rnx2RtkpSettings settings)
        {
            // Created on every save, since the folder may not exist yet; an existing folder is
            // left as it is.
            Directory.CreateDirectory(SettingsDir);
            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(SettingsPath, json);
        }

        public static Rnx2RtkpSettings? Load()
        {
            // Null means no settings have been saved yet; malformed JSON throws from the
            // deserializer.
            if (!File.Exists(SettingsPath)) return null;
            var json = File.ReadAllText(SettingsPath);
            return JsonSerializer.Deserialize<Rnx2RtkpSettings>(json);
        }

        public static void ValidateForExecution(Rnx2RtkpSettings s)
        {
            // Only BaseRtcm must use Auto. Every other type, RoverRtcm included, must not use it,
            // and either breach throws.
            if (s.BaseStationType == BaseStationType.BaseRtcm)
            {
                if (s.BasePosType != BasePosType.Auto)
                    throw new InvalidOperationException("RTCM/VRS では基準点座標タイプは auto 固定です");
            }
            else
            {
                if (s.BasePosType == BasePosType.Auto)
                    throw new InvalidOperationException("固定基準点では basepos=auto は使用できません");
            }
        }
    }
}
