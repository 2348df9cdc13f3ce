namespace GpxTool.Shell.ViewModels;

#region Types

/// <summary>The caret's fade, as numbers: the distance along the track as
/// drawn, and when it stops being the place to look.</summary>
public static class CaretFade
{
    /// <summary>Every point: its distance from the caret, through the window -
    /// dark up to near, clear from far on (the Edit option tab
    /// carries the two bounds).</summary>
    public static float[] Of(double[] distances, int caret, double near, double far)
    {
        if (distances.Length == 0)
        {
            return [];
        }
        // A caret out of range is clamped to the nearest end of the track.
        var from = distances[Math.Clamp(caret, 0, distances.Length - 1)];
        // With near 100 and far 300, a point 200 away gets (200 - 100) / 200 = 0.5. A point within
        // near gets 0, and one beyond far gets 1.
        return distances.Select(d => (float)Math.Clamp((Math.Abs(d - from) - near) / (far - near), 0, 1))
            .ToArray();
    }
}

#endregion
