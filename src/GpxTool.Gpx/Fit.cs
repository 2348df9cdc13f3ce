using System.Buffers.Binary;
using System.Xml.Linq;

namespace GpxTool.Gpx;

/// <summary>
/// A Garmin FIT activity, read for its track: the record messages' position, altitude and
/// time. Everything else the file holds - laps, sessions, heart rate - is stepped over by
/// the sizes its definitions give.
/// </summary>
static class Fit
{
    const int Record = 20;
    const byte Timestamp = 253, Latitude = 0, Longitude = 1, Altitude = 2, EnhancedAltitude = 78;

    static readonly DateTime Epoch = new(1989, 12, 31, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// A definition message: which global message a local type stands for, in which byte
    /// order, and its fields' numbers and sizes (developer fields by their size alone).
    /// </summary>
    sealed record Definition(int Global, bool BigEndian, (byte Number, int Size)[] Fields);

    internal static XDocument Read(byte[] data, string file)
    {
        if (data.Length < 12 || data[0] < 12 || data.AsSpan(8, 4).SequenceEqual(".FIT"u8) is false)
        {
            throw new InvalidDataException($"{file} is not a FIT file.");
        }
        int at = data[0];
        int end = Math.Min(data.Length, at + (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(4)));

        var definitions = new Definition?[16];
        var segment = new XElement(GpxDocument.Gpx11 + "trkseg");
        uint last = 0;
        while (at < end)
        {
            byte header = data[at++];
            if ((header & 0x80) != 0)
            {
                //
                // A compressed timestamp header: a data message whose time is the last one's
                // with its low five bits replaced, rolling over when they would go back.
                //
                uint offset = (uint)(header & 0x1F);
                uint time = (last & ~0x1Fu) + offset;
                if (offset < (last & 0x1F)) time += 0x20;
                at = Message(data, at, definitions[(header >> 5) & 0x03], time, segment, ref last);
            }
            else if ((header & 0x40) != 0)
            {
                bool big = data[at + 1] == 1;
                int global = big ? BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(at + 2))
                                 : BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at + 2));
                int count = data[at + 4];
                at += 5;
                var fields = new List<(byte, int)>();
                for (int i = 0; i < count; i++, at += 3) fields.Add((data[at], data[at + 1]));
                if ((header & 0x20) != 0)
                {
                    int developer = data[at++];
                    for (int i = 0; i < developer; i++, at += 3) fields.Add((255, data[at + 1]));
                }
                definitions[header & 0x0F] = new Definition(global, big, [.. fields]);
            }
            else
            {
                at = Message(data, at, definitions[header & 0x0F], null, segment, ref last);
            }
        }

        var gpx = GpxDocument.Fresh();
        gpx.Root!.Add(new XElement(GpxDocument.Gpx11 + "trk",
                                   new XElement(GpxDocument.Gpx11 + "name", Path.GetFileNameWithoutExtension(file)),
                                   segment));
        return gpx;
    }

    /// <summary>
    /// Steps over one data message, adding a point to the segment when it is a record with a
    /// position. Returns where the next message starts.
    /// </summary>
    static int Message(byte[] data, int at, Definition? definition, uint? time, XElement segment, ref uint last)
    {
        if (definition is null) throw new InvalidDataException("a FIT data message comes before its definition.");

        int? lat = null, lon = null;
        double? ele = null;
        foreach (var (number, size) in definition.Fields)
        {
            var field = data.AsSpan(at, size);
            at += size;
            if (number == Timestamp && size == 4)
            {
                time = U32(field, definition.BigEndian);
                continue;
            }
            if (definition.Global != Record) continue;

            switch (number)
            {
                case Latitude when size == 4 && S32(field, definition.BigEndian) is var v and not int.MaxValue:
                    lat = v;
                    break;
                case Longitude when size == 4 && S32(field, definition.BigEndian) is var v and not int.MaxValue:
                    lon = v;
                    break;
                case Altitude when size == 2 && ele is null && U16(field, definition.BigEndian) is var a and not 0xFFFF:
                    ele = a / 5.0 - 500;
                    break;
                case EnhancedAltitude when size == 4 && U32(field, definition.BigEndian) is var a and not 0xFFFFFFFF:
                    ele = a / 5.0 - 500;
                    break;
            }
        }

        if (time is { } t) last = t;
        if (lat is { } y && lon is { } x)
        {
            segment.Add(ForeignFormats.Point("trkpt", Degrees(y), Degrees(x), ele,
                                             time is { } seconds ? Epoch.AddSeconds(seconds) : null));
        }
        return at;
    }

    /// <summary>
    /// FIT gives positions in semicircles: 2^31 of them to 180 degrees.
    /// </summary>
    static double Degrees(int semicircles) => semicircles * (180.0 / 2147483648.0);

    static uint U32(Span<byte> b, bool big) => big ? BinaryPrimitives.ReadUInt32BigEndian(b) : BinaryPrimitives.ReadUInt32LittleEndian(b);

    static int S32(Span<byte> b, bool big) => big ? BinaryPrimitives.ReadInt32BigEndian(b) : BinaryPrimitives.ReadInt32LittleEndian(b);

    static ushort U16(Span<byte> b, bool big) => big ? BinaryPrimitives.ReadUInt16BigEndian(b) : BinaryPrimitives.ReadUInt16LittleEndian(b);
}
