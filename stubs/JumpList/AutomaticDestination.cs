// Stand-in for the jump-list library: an automatic destinations file (*.automaticDestinations-ms) is a
// compound file; OpenMcdf reads it, and this reads the entries of its DestList stream (path, last modified).
using System.Text;
using OpenMcdf;

namespace JumpList.Automatic;

public class AutomaticDestination
{
    private const int HeaderSize = 32;

    public string SourceFile { get; }

    public IReadOnlyList<DestListEntry> DestListEntries { get; }

    public AutomaticDestination(string sourceFile)
    {
        SourceFile = sourceFile;
        using var root = RootStorage.OpenRead(sourceFile);
        using var stream = root.OpenStream("DestList");
        var data = new byte[stream.Length];
        stream.ReadExactly(data);
        DestListEntries = ReadEntries(data);
    }

    // The header's first field is the layout version; its second, the number of entries. Each entry holds
    // ids and the host name in its first 88 bytes, then the entry number, a count, the last-modified FILETIME
    // and the pin state; version 3 on adds three fields before the path's length (UTF-16 characters) and
    // four bytes after the path.
    private static DestListEntry[] ReadEntries(byte[] data)
    {
        var version = BitConverter.ToInt32(data, 0);
        var count = BitConverter.ToInt32(data, 4);
        var entries = new DestListEntry[count];
        var offset = HeaderSize;
        for (var i = 0; i < count; i++)
        {
            var lastModified = DateTime.FromFileTimeUtc(BitConverter.ToInt64(data, offset + 96));
            var lengthOffset = offset + (version >= 3 ? 124 : 108);
            var pathLength = BitConverter.ToUInt16(data, lengthOffset) * 2;
            var path = Encoding.Unicode.GetString(data, lengthOffset + 2, pathLength);
            entries[i] = new DestListEntry(path, lastModified);
            offset = lengthOffset + 2 + pathLength + (version >= 3 ? 4 : 0);
        }
        return entries;
    }
}

public record DestListEntry(string Path, DateTime LastModified);
