using System;
using System.Collections.Generic;
using System.IO;

namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// Reads original files by name from one source folder. Names match case-insensitively, as on
    /// DOS, and only files directly in the folder are found; a path that leaves the folder is
    /// refused.
    /// </summary>
    public sealed class ArenaFileProvider
    {
        private readonly Dictionary<string, string> files;

        private ArenaFileProvider(string rootPath, Dictionary<string, string> files)
        {
            RootPath = rootPath;
            this.files = files;
        }

        public string RootPath { get; }

        /// <summary>
        /// Indexes the folder once; files added later are not seen by this provider.
        /// </summary>
        public static ArenaFileProvider Open(string rootPath)
        {
            if (string.IsNullOrWhiteSpace(rootPath)) throw new ArgumentException("ARENA_FILE_PROVIDER_ROOT_MISSING", nameof(rootPath));
            string root = Path.GetFullPath(rootPath);
            if (!Directory.Exists(root)) throw new DirectoryNotFoundException("ARENA_FILE_PROVIDER_ROOT_NOT_FOUND:" + root);
            var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string path in Directory.GetFiles(root, "*", SearchOption.TopDirectoryOnly))
                files.TryAdd(Path.GetFileName(path), path);
            return new ArenaFileProvider(root, files);
        }

        public bool Exists(string name) => TryResolve(name, out _);

        public ArenaFileBlob ReadAllBytes(string name)
        {
            if (!TryResolve(name, out string path)) throw new FileNotFoundException("ARENA_SOURCE_FILE_NOT_FOUND", name);
            return new ArenaFileBlob(Path.GetFileName(path), "LOOSE", File.ReadAllBytes(path));
        }

        public ArenaSourceSlice OpenReadOnly(string name)
        {
            if (!TryOpenReadOnly(name, out ArenaSourceSlice slice)) throw new FileNotFoundException("ARENA_SOURCE_FILE_NOT_FOUND", name);
            return slice;
        }

        public bool TryOpenReadOnly(string name, out ArenaSourceSlice slice)
        {
            if (!TryResolve(name, out string path))
            {
                slice = null;
                return false;
            }
            slice = new ArenaSourceSlice(Path.GetFileName(path), File.ReadAllBytes(path));
            return true;
        }

        private bool TryResolve(string name, out string path)
        {
            path = null;
            if (string.IsNullOrWhiteSpace(name)) return false;
            // Only a bare file name is accepted; separators or ".." would reach outside the folder.
            if (name.IndexOfAny(new[] { '/', '\\', ':' }) >= 0 || name == "." || name == "..") return false;
            return files.TryGetValue(name, out path);
        }
    }
}
