// Stand-in for the outside jump-list reader that the custom-title plugin imports
// (JumpList.JumpList.LoadAutoJumplist and JumpList.Automatic.AutomaticDestination).
// Written from the file format: an .automaticDestinations-ms file is an OLE compound
// file whose "DestList" stream holds a 32-byte header and then one entry per recent item.
using System.Buffers.Binary;
using System.Text;
using JumpList.Automatic;
using OpenMcdf;

namespace JumpList
{
    public static class JumpList
    {
        public static AutomaticDestination LoadAutoJumplist(string path)
        {
            byte[] data;
            using (var root = RootStorage.OpenRead(path))
            using (var stream = root.OpenStream("DestList"))
            {
                data = new byte[stream.Length];
                stream.ReadExactly(data);
            }
            return new AutomaticDestination(path, ReadDestList(data));
        }

        // Header: version (1 = Windows 7/8, 3 or 4 = Windows 10 and later), entry count,
        // pinned count, a counter, last entry number, action count: 32 bytes in all.
        // Entry: checksum (8), four droid GUIDs (64), NetBIOS name (16), entry number (4),
        // unknown (4), access score (4), last modified FILETIME (8), pin status (4); then
        // version 1: path length in UTF-16 units (2) and the path;
        // version 3/4: unknown (4), access count (4), unknown (8), path length (2), path, unknown (4).
        private static List<DestListEntry> ReadDestList(ReadOnlySpan<byte> data)
        {
            var version = BinaryPrimitives.ReadInt32LittleEndian(data);
            var count = BinaryPrimitives.ReadInt32LittleEndian(data[4..]);
            var pathLengthAt = version == 1 ? 112 : 128;
            var trailer = version == 1 ? 0 : 4;
            var entries = new List<DestListEntry>(count);
            var offset = 32;
            for (var i = 0; i < count; i++)
            {
                var entry = data[offset..];
                var lastModified = DateTimeOffset.FromFileTime(BinaryPrimitives.ReadInt64LittleEndian(entry[100..]));
                var pathLength = BinaryPrimitives.ReadUInt16LittleEndian(entry[pathLengthAt..]) * 2;
                var path = Encoding.Unicode.GetString(entry.Slice(pathLengthAt + 2, pathLength));
                entries.Add(new DestListEntry(path, lastModified));
                offset += pathLengthAt + 2 + pathLength + trailer;
            }
            return entries;
        }
    }
}

namespace JumpList.Automatic
{
    public class AutomaticDestination(string sourceFile, List<DestListEntry> destListEntries)
    {
        public string SourceFile { get; } = sourceFile;
        public AppIdInfo AppId { get; } = new(Path.GetFileNameWithoutExtension(sourceFile));
        public List<DestListEntry> DestListEntries { get; } = destListEntries;
    }

    public class AppIdInfo(string appId)
    {
        public string AppId { get; } = appId;
    }

    public class DestListEntry(string path, DateTimeOffset lastModified)
    {
        public string Path { get; } = path;
        public DateTimeOffset LastModified { get; } = lastModified;
    }
}
