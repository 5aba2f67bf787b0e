#nullable enable

namespace BaselineSolver.ViewModels;

/// <summary>
/// Current map interaction mode for the baseline network editor.
/// </summary>
public enum EditorMode
{
    /// <summary> Default pan/zoom and select mode. </summary>
    Select,

    /// <summary> User is drawing a baseline by clicking from-point then to-point. </summary>
    AddBaseline,

    /// <summary> User is deleting baselines by clicking on them. </summary>
    Delete
}
