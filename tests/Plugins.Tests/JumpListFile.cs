using System.Text;
using OpenMcdf;

namespace Plugins.Tests;

/// <summary>Writes an .automaticDestinations-ms file: a compound file whose DestList stream holds a version-1
/// header and one entry per (path, last modified); the fields that the plugin does not read stay zero.</summary>
internal static class JumpListFile
{
    public static void Write(string file, params (string Path, DateTime Modified)[] entries)
    {
        using var data = new MemoryStream();
        using var writer = new BinaryWriter(data);
        writer.Write(1);
        writer.Write(entries.Length);
        writer.Write(new byte[24]);
        foreach (var (path, modified) in entries)
        {
            writer.Write(new byte[100]);
            writer.Write(modified.ToFileTime());
            writer.Write(-1);
            writer.Write((ushort)path.Length);
            writer.Write(Encoding.Unicode.GetBytes(path));
        }
        using var root = RootStorage.Create(file);
        using var stream = root.CreateStream("DestList");
        stream.Write(data.ToArray());
    }
}
