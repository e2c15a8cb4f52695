/*
 * Keeps a text file next to a ".bak" copy and reads it back with a fallback to that copy. A write
 * goes to a uniquely named temp file that is flushed to disk and then swapped into place. When a
 * primary already exists, File.Replace turns the previous primary into the backup; on a first
 * write the new content is also copied into a fresh backup. A read tries the primary and then the
 * backup, checking each with a caller-supplied validator, and writes a valid backup back over the
 * primary. The result is reported as one of the disposition constants.
 */
using System;
using System.IO;
using System.Security;
using System.Text;
using System.Text.Json;

namespace TesArenaRemake.Foundation.GameStart
{
    public static class ArenaNativeFileRecoveryV01
    {
        /// <summary>
        /// These dispositions are produced by TryReadValidated: the first three accompany a true
        /// return and the last two accompany a false return.
        /// </summary>
        public const string PrimaryLoaded = "PRIMARY_LOADED";
        public const string BackupRecovered = "BACKUP_RECOVERED";
        public const string BackupLoadedRestoreFailed = "BACKUP_LOADED_PRIMARY_RESTORE_FAILED";
        public const string Missing = "MISSING";
        public const string Unrecoverable = "UNRECOVERABLE";

        public static string BackupPath(string primaryPath)
        {
            // RequirePath rejects null or whitespace first; for example "save.json" maps to
            // "save.json.bak".
            return RequirePath(primaryPath) + ".bak";
        }

        public static void WriteAtomic(string primaryPath, string content)
        {
            string primary = RequirePath(primaryPath);
            if (content == null) { throw new ArgumentNullException("content"); }
            // GetFullPath stops a bare file name from producing an empty directory name, which
            // CreateDirectory would reject; GetDirectoryName returns null for a root path, which
            // triggers the throw.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(primary)) ??
                throw new InvalidOperationException("NATIVE_FILE_DIRECTORY_REQUIRED"));

            // The GUID suffix in "N" format is 32 hex digits, so concurrent writers get distinct
            // temp names; WriteDurable opens with CreateNew and would fail on an existing name.
            string temp = primary + ".tmp-" + Guid.NewGuid().ToString("N");
            string backup = BackupPath(primary);
            try
            {
                WriteDurable(temp, content);
                if (File.Exists(primary))
                {
                    // The previous primary becomes the backup, so after this the backup holds the
                    // older version and not the new content.
                    File.Replace(temp, primary, backup, true);
                }
                else
                {
                    File.Move(temp, primary);
                    // An existing backup is left untouched, and the first write only creates one
                    // when none exists.
                    if (!File.Exists(backup))
                    {
                        string bootstrap = backup + ".tmp-" + Guid.NewGuid().ToString("N");
                        try
                        {
                            // The backup is written under its own temp name and then moved, so a
                            // partly written file never appears under the ".bak" name.
                            WriteDurable(bootstrap, content);
                            File.Move(bootstrap, backup);
                        }
                        finally
                        {
                            if (File.Exists(bootstrap)) { File.Delete(bootstrap); }
                        }
                    }
                }
            }
            finally
            {
                // After a successful swap or move the temp file is gone, so this only clears
                // leftovers from a failed step; the exception still propagates.
                if (File.Exists(temp)) { File.Delete(temp); }
            }
        }

        /// <summary>
        /// Same as the overload below, but it discards the validation failure text.
        /// </summary>
        public static bool TryReadValidated(
            string primaryPath,
            Func<string, bool> validator,
            out string content,
            out string disposition)
        {
            return TryReadValidated(primaryPath, validator, out content, out disposition, out _);
        }

        public static bool TryReadValidated(
            string primaryPath,
            Func<string, bool> validator,
            out string content,
            out string disposition,
            out string validationFailure)
        {
            string primary = RequirePath(primaryPath);
            if (validator == null) { throw new ArgumentNullException("validator"); }
            string backup = BackupPath(primary);
            // Presence is recorded before any read so that a false result can tell Missing, where
            // neither file existed, from Unrecoverable.
            bool primaryWasPresent = File.Exists(primary);
            bool backupWasPresent = File.Exists(backup);
            bool anyCandidatePresent = primaryWasPresent || backupWasPresent;

            bool primaryValid = TryReadCandidate(primary, validator, out content, out string primaryFailure);
            if (primaryValid)
            {
                disposition = PrimaryLoaded;
                validationFailure = "";
                return true;
            }

            bool backupValid = TryReadCandidate(
                backup,
                validator,
                out content,
                out string backupFailure);
            if (!backupValid)
            {
                content = "";
                disposition = anyCandidatePresent ? Unrecoverable : Missing;
                // The primary's reason takes precedence. For example, if the primary was rejected
                // and the backup is absent, the reason is "VALIDATION_REJECTED".
                validationFailure = primaryWasPresent ? primaryFailure :
                    backupWasPresent ? backupFailure : "";
                return false;
            }
            validationFailure = "";

            // A failed restore does not fail the load, because the validated backup content is
            // still returned.
            try
            {
                RestorePrimary(primary, content);
                disposition = BackupRecovered;
            }
            catch (Exception exception) when (IsFileError(exception))
            {
                disposition = BackupLoadedRestoreFailed;
            }
            return true;
        }

        private static bool TryReadCandidate(
            string path,
            Func<string, bool> validator,
            out string content,
            out string validationFailure)
        {
            content = "";
            validationFailure = "";
            // An absent file yields false with an empty failure text.
            if (!File.Exists(path)) { return false; }

            try
            {
                content = File.ReadAllText(path, Encoding.UTF8);
                if (validator(content)) { return true; }
                content = "";
                validationFailure = "VALIDATION_REJECTED";
                return false;
            }
            catch (Exception exception) when (
                IsFileError(exception) ||
                exception is JsonException ||
                exception is InvalidDataException ||
                exception is InvalidOperationException ||
                exception is ArgumentException)
            {
                content = "";
                validationFailure = exception.Message;
                return false;
            }
        }

        private static void RestorePrimary(string primary, string content)
        {
            string temp = primary + ".recovery-" + Guid.NewGuid().ToString("N");
            try
            {
                WriteDurable(temp, content);
                if (File.Exists(primary))
                {
                    // A null backup argument keeps the ".bak" file being recovered from unchanged.
                    File.Replace(temp, primary, null, true);
                }
                else
                {
                    File.Move(temp, primary);
                }
            }
            finally
            {
                if (File.Exists(temp)) { File.Delete(temp); }
            }
        }

        /// <summary>
        /// CreateNew fails if the path exists. WriteThrough together with Flush(true) pushes the
        /// bytes to disk before returning, and UTF8Encoding(false) writes no byte order mark.
        /// </summary>
        private static void WriteDurable(string path, string content)
        {
            using FileStream stream = new FileStream(
                path,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                65536,
                FileOptions.WriteThrough);
            using StreamWriter writer = new StreamWriter(
                stream,
                new UTF8Encoding(false),
                65536,
                true);
            writer.Write(content);
            writer.Flush();
            stream.Flush(true);
        }

        private static string RequirePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("NATIVE_FILE_PATH_REQUIRED", "path");
            }
            return path;
        }

        /// <summary>
        /// These are the exception types treated as ordinary file failures rather than programming
        /// errors.
        /// </summary>
        private static bool IsFileError(Exception exception)
        {
            return exception is IOException ||
                exception is UnauthorizedAccessException ||
                exception is SecurityException ||
                exception is NotSupportedException;
        }
    }
}
