using System.Xml.Linq;

namespace GpxTool.Gpx;

/// <summary>
/// The elements things were last read from, to find again what else each carried when the
/// things are written back. An edit makes new things rather than changing them, so a thing
/// is known again by being itself, or by its place, or by a second key (a time, a name) - or,
/// failing all of them, by standing where one was taken out: the one moved in a drag.
/// </summary>
sealed class Sources<T>(IReadOnlyList<(T Thing, XElement Element)> read,
                        Func<T, (double, double)> place, Func<T, object?> other) where T : class
{
    /// <summary>
    /// The element each thing's other data comes from, each element given once; null for a
    /// thing that is new.
    /// </summary>
    public XElement?[] Match(IReadOnlyList<T> things)
    {
        var taken = new bool[read.Count];
        var found = new int[things.Count];
        Array.Fill(found, -1);

        var own = new Dictionary<T, int>(ReferenceEqualityComparer.Instance);
        for (var i = read.Count - 1; i >= 0; i--) own[read[i].Thing] = i;
        Pass(t => own.TryGetValue(t, out var i) ? [i] : []);

        var byPlace = Enumerable.Range(0, read.Count).ToLookup(i => place(read[i].Thing));
        Pass(t => byPlace[place(t)]);

        var byOther = Enumerable.Range(0, read.Count).ToLookup(i => other(read[i].Thing));
        Pass(t => other(t) is { } key ? byOther[key] : []);

        var last = -1;
        for (var i = 0; i < things.Count; i++)
        {
            if (found[i] < 0 && last + 1 < read.Count && !taken[last + 1])
            {
                taken[found[i] = last + 1] = true;
            }
            if (found[i] >= 0) last = found[i];
        }
        return [.. found.Select(i => i < 0 ? null : read[i].Element)];

        void Pass(Func<T, IEnumerable<int>> candidates)
        {
            for (var i = 0; i < things.Count; i++)
            {
                if (found[i] >= 0) continue;
                var at = candidates(things[i]).FirstOrDefault(c => !taken[c], -1);
                if (at < 0) continue;
                found[i] = at;
                taken[at] = true;
            }
        }
    }
}
