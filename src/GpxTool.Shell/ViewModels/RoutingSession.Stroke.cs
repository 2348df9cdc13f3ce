using GpxTool.Providers.Routing;

namespace GpxTool.Shell.ViewModels;

public sealed partial class RoutingSession
{
    /// <summary>Catch up on every sample the stroke has taken since the last call: each new
    /// sample gets a leg, routed from the one before it.</summary>
    public void StrokeGrew(IReadOnlyList<(double Latitude, double Longitude)> stroke)
    {
        if (!Active || shell.Solo is not { Track.Count: > 0 } track)
        {
            return;
        }

        int caret = Math.Clamp(shell.Caret, 0, track.Track.Count - 1);
        if (SoloCommands.InsertsBefore(track, caret))
        {
            return;
        }

        double[] along = RouteGeometry.Along(stroke);
        int last = _legs.Count > 0 ? _legs[^1].Samples : 0;
        for (int next = last + 1; next < stroke.Count; next++)
        {
            if (along[next] - along[last] < StrokeSampleMetres)
            {
                continue;
            }

            bool first = _legs.Count == 0;

            // The first leg starts at the point under the caret, every later one at the sample
            // before it.
            (double Latitude, double Longitude) from = first ? At(track.Track[caret]) : stroke[last];
            double drawn = along[next] - along[last] + (first ? RouteGeometry.Metres(from, stroke[0]) : 0);
            (double Latitude, double Longitude)[] byHand = stroke
                .Skip(first ? 0 : last + 1)
                .Take(first ? next + 1 : next - last)
                .ToArray();
            _legs.Add((next, null)); // not yet the road's answer
            _ = Settle(_legs.Count - 1, from, byHand, drawn, _stroking);
            last = next;
        }
    }


    private async Task Settle(
        int leg, (double Latitude, double Longitude) from,
        (double Latitude, double Longitude)[] byHand, double drawn, int stroking)
    {
        (double Latitude, double Longitude) sample = byHand[^1];
        IReadOnlyList<(double, double)> settled;
        try
        {
            IReadOnlyList<(double, double)> answered = await Router().Route([from, sample]);
            (double Latitude, double Longitude) head = Snapped(answered[^1], sample);
            (double Latitude, double Longitude) tail = answered[^1];
            bool snapped = head.Latitude == tail.Latitude && head.Longitude == tail.Longitude;
            settled = snapped && RouteGeometry.Length(answered) <= DetourFactor * Math.Max(drawn, 1)
                ? [.. answered]

                // A sample the road did not reach, or a road answer over three times the metres
                // drawn, keeps the drawn arc.
                : byHand;
        }
        catch (Exception e) when (e is RoutingException or HttpRequestException or TaskCanceledException)
        {
            settled = byHand;
        }

        // The answer belongs to the stroke it was asked in.
        if (stroking != _stroking || leg >= _legs.Count)
        {
            return;
        }

        _legs[leg] = (_legs[leg].Samples, settled);
        Settled = SettledOf(_legs.Select(l => l.Route));
        Changed?.Invoke();
    }
}
