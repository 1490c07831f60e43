/*
 * Reads a ZIP file's central directory once into a list of entries, then streams single members
 * back out on demand. The ZipArchive constructor finds the end-of-central-directory record and
 * reads every member header into a ZipArchiveEntry. Each entry stores its path, its sizes, its
 * method and its local header offset. Open reopens the file by path, so no handle stays open after
 * construction. Only single-disk archives without Zip64 or encryption, using stored or deflate
 * members, are accepted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace System.IO.Compression
{
    public sealed class ZipArchive : IDisposable
    {
        internal readonly string PathName;
        public readonly List<ZipArchiveEntry> Entries = new List<ZipArchiveEntry>();
        internal ZipArchive(string path)
        {
            PathName = path;
            using (FileStream stream = File.OpenRead(path))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                // The end record is 22 bytes plus a comment of at most 65535 bytes, so the last
                // 65557 bytes always contain it.
                int tailLength = (int)Math.Min(stream.Length, 65557);
                stream.Position = stream.Length - tailLength;
                byte[] tail = reader.ReadBytes(tailLength);
                int directory = -1;
                // Scans backward and accepts a signature only where its comment length ends
                // exactly at the end of the file, so signature bytes inside a comment are skipped.
                for (int candidate = tailLength - 22; candidate >= 0; candidate--)
                    if (BitConverter.ToUInt32(tail, candidate) == 0x06054B50
                        && candidate + 22 + BitConverter.ToUInt16(tail, candidate + 20) == tailLength)
                    { directory = candidate; break; }
                // Nonzero disk numbers mean a multi-disk archive.
                if (directory < 0 || BitConverter.ToUInt16(tail, directory + 4) != 0
                    || BitConverter.ToUInt16(tail, directory + 6) != 0) throw new IOException("Invalid ZIP directory.");
                int totalEntries = BitConverter.ToUInt16(tail, directory + 10);
                // 65535 marks Zip64 totals, and the per-disk and overall counts must match for a
                // single-disk archive.
                if (totalEntries == 65535 || totalEntries != BitConverter.ToUInt16(tail, directory + 8))
                    throw new IOException("Unsupported ZIP directory.");
                long offset = BitConverter.ToUInt32(tail, directory + 16);
                if (offset >= stream.Length) throw new IOException("Invalid ZIP directory offset.");
                stream.Position = offset;
                for (int index = 0; index < totalEntries; index++)
                {
                    if (reader.ReadUInt32() != 0x02014B50) throw new IOException("Invalid ZIP member.");
                    reader.ReadUInt16(); reader.ReadUInt16();
                    int flags = reader.ReadUInt16(), method = reader.ReadUInt16();
                    // Skips the modification time and date, then the CRC-32.
                    reader.ReadUInt32(); reader.ReadUInt32();
                    long compressed = reader.ReadUInt32(), length = reader.ReadUInt32();
                    int nameLength = reader.ReadUInt16(), extraLength = reader.ReadUInt16(), commentLength = reader.ReadUInt16();
                    reader.ReadUInt16(); reader.ReadUInt16(); reader.ReadUInt32();
                    long entryOffset = reader.ReadUInt32();
                    // Rejects encrypted members, other methods, more than 256 MiB uncompressed or
                    // 512 MiB compressed, and local headers not placed before the central
                    // directory.
                    if ((flags & 1) != 0 || (method != 0 && method != 8)
                        || length > 268435456 || compressed > 536870912 || entryOffset >= offset)
                        throw new IOException("Unsupported ZIP member.");
                    string name = Encoding.UTF8.GetString(reader.ReadBytes(nameLength));
                    // Skipping the extra field and comment leaves the reader on the next record.
                    stream.Seek(extraLength + commentLength, SeekOrigin.Current);
                    Entries.Add(new ZipArchiveEntry(this, name, length, compressed, entryOffset, method));
                }
            }
        }
        public ZipArchiveEntry GetEntry(string name)
        {
            // The match is exact and case-sensitive, the first duplicate wins, and null is
            // returned when no entry matches.
            return Entries.Find(delegate(ZipArchiveEntry entry) { return entry.FullName == name; });
        }
        public void Dispose() { }
    }

    public static class ZipFile
    {
        public static ZipArchive OpenRead(string path) { return new ZipArchive(path); }
    }

    public sealed class ZipArchiveEntry
    {
        private readonly ZipArchive owner;
        private readonly long compressed, offset;
        private readonly int method;
        public readonly string FullName;
        public readonly long Length;
        internal ZipArchiveEntry(ZipArchive archive, string name, long length, long compressedLength, long headerOffset, int compressionMethod)
        { owner = archive; FullName = name; Length = length; compressed = compressedLength; offset = headerOffset; method = compressionMethod; }
        public Stream Open()
        {
            // Each call opens its own handle, so several members can be read at once, and the
            // returned stream belongs to the caller.
            FileStream stream = File.OpenRead(owner.PathName);
            try
            {
                stream.Position = offset;
                // The reader is not disposed, because that would close the stream the result still
                // reads.
                BinaryReader reader = new BinaryReader(stream);
                if (reader.ReadUInt32() != 0x04034B50) throw new IOException("Invalid local ZIP header.");
                // The local name and extra lengths at offset 26 may differ from the central ones,
                // so data starts at offset + 30 + name + extra.
                stream.Position = offset + 26;
                int nameLength = reader.ReadUInt16(), extraLength = reader.ReadUInt16();
                stream.Position = offset + 30 + nameLength + extraLength;
                // The compressed size bounds the raw read, and the outer wrapper applies the
                // declared uncompressed Length.
                Stream result = new LimitedStream(stream, compressed);
                if (method == 8) result = new DeflateStream(result, CompressionMode.Decompress);
                return new LimitedStream(result, Length);
            }
            catch { stream.Dispose(); throw; }
        }
        public void ExtractToFile(string path)
        {
            // CreateNew throws if the target already exists, so no file is overwritten.
            using (Stream input = Open()) using (FileStream output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                try
                {
                    input.CopyTo(output);
                    // A member that yields 900 bytes against a declared Length of 1000 is reported
                    // as truncated.
                    if (output.Length != Length) throw new IOException("Truncated ZIP member.");
                }
                // The partly written file is removed, so a later extraction to the same path can
                // create it again.
                catch { output.Dispose(); File.Delete(path); throw; }
            }
        }
    }
}
