/*
 * Builds the folder path ExternalTools/Geoid under the application base directory;
 * GeoidCorrection.LoadParameters reads both parameter files from there.
 */
using System.IO;

namespace BaselineSolver.Services
{
    /// <summary>
    /// 国土地理院のジオイド・地殻変動補正パラメータファイル（geoid.txt / semidyna.txt）の置き場所。
    /// ファイル自体は利用者が国土地理院から入手してここに置く。
    /// </summary>
    public static class GeoidParameterDownloader
    {
        public static string GetParameterDirectoryPath() =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExternalTools", "Geoid");
    }
}
