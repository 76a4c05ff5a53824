/*
 * Modules are given as triples of path, base and size, and the stream offsets are computed up
 * front. The 32-byte header and two 12-byte directory entries are followed by a 168-byte exception
 * stream, then the module list and the length-prefixed UTF-16 names.
 */
using System.IO;
using System.Text;

/// <summary>Writes small minidumps: an exception stream and a module list, as Windows lays them out.</summary>
static class Dumps
{
    public static void Write(string path, uint code, ulong address, params object[] modules)
    {
        // modules: name, base, size, ...
        int count = modules.Length / 3;
        using (BinaryWriter w = new BinaryWriter(File.Create(path)))
        {
            // With one module the exception stream starts at 56, the module list at 224 and the
            // names at 224 + 4 + 108 = 336.
            uint exc = 32 + 24, mods = exc + 168, names = mods + 4 + 108 * (uint)count;
            w.Write(0x504D444Du); w.Write(0xA793u); w.Write(2u); w.Write(32u); w.Write(0u); w.Write(0u); w.Write(0ul);
            w.Write(6u); w.Write(168u); w.Write(exc);
            w.Write(4u); w.Write(4u + 108u * (uint)count); w.Write(mods);
            w.Write(1u); w.Write(0u); w.Write(code); w.Write(0u); w.Write(0ul); w.Write(address); w.Write(0u); w.Write(0u);
            // Pads the exception stream to its 168 bytes: 8 bytes of thread fields, 32 of record
            // and 128 of padding.
            w.Write(new byte[120 + 8]);
            w.Write((uint)count);
            uint at = names;
            for (int i = 0; i < count; i++)
            {
                // Each 108-byte module entry holds its base, size and the offset of its name.
                w.Write((ulong)modules[i * 3 + 1]); w.Write((uint)modules[i * 3 + 2]); w.Write(0u); w.Write(0u); w.Write(at);
                w.Write(new byte[84]);
                // Each name takes a 4-byte length, its UTF-16 bytes and a 2-byte terminator.
                at += 4 + (uint)Encoding.Unicode.GetByteCount((string)modules[i * 3]) + 2;
            }
            for (int i = 0; i < count; i++)
            {
                byte[] n = Encoding.Unicode.GetBytes((string)modules[i * 3]);
                w.Write((uint)n.Length); w.Write(n); w.Write((ushort)0);
            }
        }
    }

    public const string Nvidia = @"C:\Windows\System32\DriverStore\FileRepository\nv.inf\nvwgf2umx.dll";
}
