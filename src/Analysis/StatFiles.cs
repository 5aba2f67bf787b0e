#nullable enable

using System;

namespace BaselineSolver.Analysis;

/// <summary> Record from a solution position statistics file (.stat). </summary>
/// <param name="Epoch"> GPS time epoch for this solution record. </param>
/// <param name="X"> ECEF X coordinate (metres). </param>
/// <param name="Y"> ECEF Y coordinate (metres). </param>
/// <param name="Z"> ECEF Z coordinate (metres). </param>
/// <param name="Q"> Solution quality: 1=FIX, 2=FLOAT. </param>
/// <param name="NumSat"> Number of satellites used in the solution. </param>
/// <param name="SdE"> Standard deviation of east component (metres). </param>
/// <param name="SdN"> Standard deviation of north component (metres). </param>
/// <param name="SdU"> Standard deviation of up component (metres). </param>
/// <param name="Age"> Age of differential correction (seconds). </param>
/// <param name="Ratio"> Ambiguity validation ratio (AR ratio). </param>
public record PosStatRecord(
    DateTime Epoch,
    double X, double Y, double Z,
    int Q, int NumSat,
    double SdE, double SdN, double SdU,
    double Age, double Ratio);

/// <summary> Record from a satellite status file. </summary>
/// <param name="Epoch"> Epoch timestamp. </param>
/// <param name="SatId"> Satellite identifier (e.g. "G01", "R02"). </param>
/// <param name="Freq"> Frequency number. </param>
/// <param name="Azimuth"> Satellite azimuth angle (degrees). </param>
/// <param name="Elevation"> Satellite elevation angle (degrees). </param>
/// <param name="ResPseudorange"> Pseudorange residual (metres). </param>
/// <param name="ResCarrier"> Carrier-phase residual (metres). </param>
/// <param name="Valid"> Whether the observation is marked valid. </param>
/// <param name="FixState"> Integer fixing state. </param>
/// <param name="Slip"> Cycle-slip detected in this epoch. </param>
/// <param name="Snr"> Signal-to-noise ratio (dBHz). </param>
/// <param name="LockCount"> Number of consecutive epochs with lock. </param>
/// <param name="OutageCount"> Number of outages encountered. </param>
public record SatStatRecord(
    DateTime Epoch,
    string SatId, int Freq,
    double Azimuth, double Elevation,
    double ResPseudorange, double ResCarrier,
    bool Valid, int FixState, bool Slip,
    double Snr, int LockCount, int OutageCount);
