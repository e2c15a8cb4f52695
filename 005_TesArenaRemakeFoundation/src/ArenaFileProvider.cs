using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// Reads original files by name from one Arena folder: loose files in the folder first, then
    /// the entries of its GLOBAL.BSA. Names match case-insensitively, as on DOS; only bare file
    /// names are accepted, so nothing outside the folder can be reached.
    /// </summary>
    public sealed class ArenaFileProvider
    {
        private const string ArchiveName = "GLOBAL.BSA";
        private const int ArchiveEntrySize = 18;

        private readonly Dictionary<string, string> files;
        private readonly Dictionary<string, (long Offset, int Length, string Name)> archiveEntries;
        private readonly string archivePath;

        private ArenaFileProvider(string rootPath, Dictionary<string, string> files, string archivePath, Dictionary<string, (long Offset, int Length, string Name)> archiveEntries)
        {
            RootPath = rootPath;
            this.files = files;
            this.archivePath = archivePath;
            this.archiveEntries = archiveEntries;
        }

        public string RootPath { get; }

        /// <summary>
        /// Indexes the folder and the GLOBAL.BSA directory once; files added later are not seen.
        /// An archive whose directory does not account for its length exactly throws
        /// InvalidDataException.
        /// </summary>
        public static ArenaFileProvider Open(string rootPath)
        {
            if (string.IsNullOrWhiteSpace(rootPath)) throw new ArgumentException("ARENA_FILE_PROVIDER_ROOT_MISSING", nameof(rootPath));
            string root = Path.GetFullPath(rootPath);
            if (!Directory.Exists(root)) throw new DirectoryNotFoundException("ARENA_FILE_PROVIDER_ROOT_NOT_FOUND:" + root);
            var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string path in Directory.GetFiles(root, "*", SearchOption.TopDirectoryOnly))
                files.TryAdd(Path.GetFileName(path), path);
            var entries = new Dictionary<string, (long Offset, int Length, string Name)>(StringComparer.OrdinalIgnoreCase);
            files.TryGetValue(ArchiveName, out string archive);
            if (archive != null) ReadArchiveDirectory(archive, entries);
            return new ArenaFileProvider(root, files, archive, entries);
        }

        public bool Exists(string name) => TryResolve(name, out _, out _);

        public ArenaFileBlob ReadAllBytes(string name)
        {
            if (!TryRead(name, out ArenaFileBlob blob)) throw new FileNotFoundException("ARENA_SOURCE_FILE_NOT_FOUND", name);
            return blob;
        }

        public ArenaSourceSlice OpenReadOnly(string name)
        {
            if (!TryOpenReadOnly(name, out ArenaSourceSlice slice)) throw new FileNotFoundException("ARENA_SOURCE_FILE_NOT_FOUND", name);
            return slice;
        }

        public bool TryOpenReadOnly(string name, out ArenaSourceSlice slice)
        {
            slice = TryRead(name, out ArenaFileBlob blob) ? new ArenaSourceSlice(blob.RelativePath, blob.Bytes) : null;
            return slice != null;
        }

        private bool TryRead(string name, out ArenaFileBlob blob)
        {
            blob = null;
            if (!TryResolve(name, out string path, out (long Offset, int Length, string Name) entry)) return false;
            if (path != null)
            {
                blob = new ArenaFileBlob(Path.GetFileName(path), "LOOSE", File.ReadAllBytes(path));
                return true;
            }
            var bytes = new byte[entry.Length];
            using (var stream = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                stream.Position = entry.Offset;
                stream.ReadExactly(bytes, 0, bytes.Length);
            }
            blob = new ArenaFileBlob(entry.Name, ArchiveName, bytes, entry.Offset);
            return true;
        }

        private bool TryResolve(string name, out string path, out (long Offset, int Length, string Name) entry)
        {
            path = null;
            entry = default;
            if (string.IsNullOrWhiteSpace(name)) return false;
            // Only a bare file name is accepted; separators or ".." would reach outside the folder.
            if (name.IndexOfAny(new[] { '/', '\\', ':' }) >= 0 || name == "." || name == "..") return false;
            return files.TryGetValue(name, out path) || archiveEntries.TryGetValue(name, out entry);
        }

        /// <summary>
        /// GLOBAL.BSA: a 16-bit entry count, the entries' bytes back to back, then a directory of
        /// 18-byte rows (12-byte zero-padded name, a 16-bit field, 32-bit length) at the end. Entry
        /// offsets follow from the lengths in directory order. A name that repeats keeps its first
        /// entry.
        /// </summary>
        private static void ReadArchiveDirectory(string path, Dictionary<string, (long Offset, int Length, string Name)> entries)
        {
            byte[] archive = File.ReadAllBytes(path);
            if (archive.Length < 2) throw new InvalidDataException("GLOBAL_BSA_TRUNCATED");
            int count = archive[0] | archive[1] << 8;
            long directory = archive.LongLength - (long)count * ArchiveEntrySize;
            if (directory < 2) throw new InvalidDataException("GLOBAL_BSA_DIRECTORY_INVALID");
            long offset = 2;
            for (int index = 0; index < count; index++)
            {
                int row = checked((int)(directory + (long)index * ArchiveEntrySize));
                int nameLength = Array.IndexOf(archive, (byte)0, row, 12) is int zero and >= 0 ? zero - row : 12;
                string name = Encoding.ASCII.GetString(archive, row, nameLength);
                int length = BinaryPrimitives.ReadInt32LittleEndian(archive.AsSpan(row + 14, 4));
                if (length < 0 || offset + length > directory) throw new InvalidDataException("GLOBAL_BSA_ENTRY_OUT_OF_BOUNDS:" + name);
                entries.TryAdd(name, (offset, length, name));
                offset += length;
            }
            // The entries must fill the space between the count and the directory exactly.
            if (offset != directory) throw new InvalidDataException("GLOBAL_BSA_PAYLOAD_DIRECTORY_MISMATCH");
        }
    }
}
