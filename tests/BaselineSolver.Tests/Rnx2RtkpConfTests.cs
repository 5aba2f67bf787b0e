/*
 * Checks that the settings view model turns its text fields into Rnx2RtkpSettings and that
 * Rnx2RtkpConfBuilder writes those settings as key = value conf lines. It also checks that Load
 * fills the screen again and that validation ties the base station type to the base position type.
 * Keys parses the conf text so each test can assert single keys.
 */
using BaselineSolver.Enums;
using BaselineSolver.Models;
using BaselineSolver.Services;
using BaselineSolver.ViewModels;
using Xunit;

namespace BaselineSolver.Tests;

/// <summary>Settings screen → Rnx2RtkpSettings → rnx2rtkp conf text, and the conf that rnx2rtkp accepts.</summary>
public class Rnx2RtkpConfTests
{
    /// <summary>
    /// Splits only at the first '=', drops lines without one, and trims both sides. ToDictionary
    /// throws on a repeated key, so each test also checks that no key is written twice.
    /// </summary>
    private static Dictionary<string, string> Keys(string conf) => conf
        .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(l => l.Split('=', 2)).Where(p => p.Length == 2)
        .ToDictionary(p => p[0].Trim(), p => p[1].Trim());

    [Fact]
    public void ViewModelSettingsWithBaseCoordinatesWriteAFixedBase()
    {
        // The values of the main window's debug builder
        var vm = new Rnx2RtkpConfigViewModel
        {
            PosMode = "static", Frequency = "2", ElMask = "15", UseGPS = true, UseGAL = true, UseQZS = false,
            ArMode = "fix-and-hold", ArThres = "3.0", ArReset = true, IonoOpt = "brdc", TropOpt = "saas",
            BasePos1 = "31.824057963", BasePos2 = "130.59959832", BasePos3 = "314.66763836"
        };

        var keys = Keys(Rnx2RtkpConfBuilder.Build(vm.Settings));

        Assert.Equal("3", keys["pos1-posmode"]);
        // Each key has its own number format: elmask with one decimal, arthres with two.
        Assert.Equal("15.0", keys["pos1-elmask"]);
        Assert.Equal("9", keys["pos1-navsys"]);            // GPS(1) + GAL(8)
        Assert.Equal("3.00", keys["pos2-arthres"]);
        Assert.Equal("llh", keys["ant2-postype"]);
        Assert.Equal("31.824057963", keys["ant2-pos1"]);
        // Latitude keeps nine decimals, while the height 314.66763836 is rounded to five decimals.
        Assert.Equal("314.66764", keys["ant2-pos3"]);
        Assert.Equal("residual", keys["out-outstat"]);
        // Without a PCV file path, neither the receiver antenna file nor posopt2 is written.
        Assert.False(keys.ContainsKey("file-rcvantfile"));
        Assert.False(keys.ContainsKey("pos1-posopt2"));
    }

    [Fact]
    public void WithoutBaseCoordinatesTheBaseComesFromTheRinexHeader()
    {
        var settings = new Rnx2RtkpConfigViewModel { PosMode = "kinematic", UseBDS = true }.Settings;

        Assert.Equal(BaseStationType.BaseRtcm, settings.BaseStationType);
        Rnx2RtkpSettingsService.ValidateForExecution(settings);
        var keys = Keys(Rnx2RtkpConfBuilder.Build(settings));
        Assert.Equal("2", keys["pos1-posmode"]);
        Assert.Equal("rinexhead", keys["ant2-postype"]);
        // 57 = 1 + 8 + 16 + 32. Only BDS was switched on here, so GPS, GAL and QZS come from the
        // defaults.
        Assert.Equal("57", keys["pos1-navsys"]);           // GPS + GAL + QZS + BDS
        // A non-numeric field makes reading Settings throw FormatException.
        Assert.Throws<FormatException>(() => _ = new Rnx2RtkpConfigViewModel { ElMask = "abc" }.Settings);
    }

    [Fact]
    public void SavedSettingsFillTheScreenAgain()
    {
        var saved = new Rnx2RtkpConfigViewModel { PosMode = "static", BasePos1 = "35.1", BasePos2 = "139.2", BasePos3 = "40" }.Settings;
        var vm = new Rnx2RtkpConfigViewModel();
        vm.Load(saved);
        Assert.Equal("static", vm.PosMode);
        Assert.Equal("139.2", vm.BasePos2);
        // The reloaded screen must rebuild settings that give identical conf text.
        Assert.Equal(Rnx2RtkpConfBuilder.Build(saved), Rnx2RtkpConfBuilder.Build(vm.Settings));
    }

    [Fact]
    public void KnownBaseAntennasAndPcvFileReachTheConf()
    {
        // What DualUbxSessionService sets per baseline
        var s = new Rnx2RtkpSettings
        {
            BaseStationType = BaseStationType.Fixed, BasePosType = BasePosType.LLH,
            BasePos1 = 35, BasePos2 = 139, BasePos3 = 50,
            PcvFilePath = "/tmp/pcv.atx", RoverAntType = "TRM55971.00", RoverDome = "NONE", RoverAntDeltaU = 1.5,
            BaseAntType = "AOAD/M_T", BaseDome = "NONE"
        };

        // Building from the clone shows that the antenna and PCV fields survive Clone.
        var keys = Keys(Rnx2RtkpConfBuilder.Build(s.Clone()));

        Assert.Equal("llh", keys["ant2-postype"]);
        Assert.Equal("35.000000000", keys["ant2-pos1"]);
        Assert.Equal("/tmp/pcv.atx", keys["file-rcvantfile"]);
        Assert.Equal("on", keys["pos1-posopt2"]);
        // Antenna type and dome are joined by one space, and the height offset is written with
        // four decimals.
        Assert.Equal("TRM55971.00 NONE", keys["ant1-anttype"]);
        Assert.Equal("1.5000", keys["ant1-antdelu"]);
        Assert.Equal("AOAD/M_T NONE", keys["ant2-anttype"]);
    }

    [Fact]
    public void ValidationTiesRtcmToAutoAndFixedBasesToCoordinates()
    {
        // An RTCM base must take its position automatically and a fixed base must have
        // coordinates, so both mismatches throw.
        Assert.Throws<InvalidOperationException>(() => Rnx2RtkpSettingsService.ValidateForExecution(
            new Rnx2RtkpSettings { BaseStationType = BaseStationType.BaseRtcm, BasePosType = BasePosType.LLH }));
        Assert.Throws<InvalidOperationException>(() => Rnx2RtkpSettingsService.ValidateForExecution(
            new Rnx2RtkpSettings { BaseStationType = BaseStationType.PrivateFixed, BasePosType = BasePosType.Auto }));
    }
}
