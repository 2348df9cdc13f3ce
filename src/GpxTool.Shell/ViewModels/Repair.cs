using System;
using GpxTool.Core;

namespace GpxTool.Shell.ViewModels;

/// <summary>One thing the selection can <em>do</em> to a track — named and explained.
///
/// The readout says what the selection's ends <em>are</em>, and for a region that is half the
/// truth: the stretch he kept is not the track until something has made it one. This is what
/// made the verdict: the options for each end that left a complete track, re-verified — so
/// choosing one never rediscovers what everything came from, and <see cref="Run"/> is only a
/// path from the selection that built it.
///
/// <c>Variant</c> is the track the result is — his selection on the layer he had, copied.
/// Building the copy from a fresh read of the file keeps the click re-entrant; the rejected
/// bearing is named next to what is kept, because "from that one" reads nearly the same as
/// "from this one" until the other is on the ground.
/// </summary>
public sealed record Repair(
    string Id,
    OpenTrack Variant,
    JunctionEnd End,
    string Label,
    string Tip,
    /// <summary>Where that end now stands — for the preview until you leave it.</summary>
    (double Latitude, double Longitude)? Lands,
    Action Run);
