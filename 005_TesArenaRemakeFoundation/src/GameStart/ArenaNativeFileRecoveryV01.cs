/*
 * Keeps a text file paired with a ".bak" sibling so that its content can still be read after the
 * primary is lost or damaged. WriteAtomic writes the content to a unique temporary file with
 * write-through, then swaps it into place and turns the previous primary into the backup.
 * TryReadValidated reads the primary through a caller's validator, falls back to the backup, and
 * rewrites the primary from a good backup. The public string constants report which of these paths
 * a read took. An exception built by IncompatibleData stops the read from falling back to the
 * backup.
 */
using System;
using System.IO;
using System.Security;
using System.Text;

namespace TesArenaRemake.Foundation.GameStart
{
    public static class ArenaNativeFileRecoveryV01
    {
        public const string PrimaryLoaded = "PRIMARY_LOADED";
        public const string BackupRecovered = "BACKUP_RECOVERED";
        public const string BackupLoadedRestoreFailed = "BACKUP_LOADED_PRIMARY_RESTORE_FAILED";
        public const string Missing = "MISSING";
        public const string Unrecoverable = "UNRECOVERABLE";
        /// <summary>
        /// TryReadCandidate looks up this key in Exception.Data and treats the failure as
        /// incompatible only when the stored value is the bool true.
        /// </summary>
        private const string IncompatibleDataKey = "ArenaNativeFileRecoveryV01.IncompatibleData";

        /// <summary>
        /// A validator throws the exception built here when the content can be read but cannot be
        /// used. TryReadValidated then returns Unrecoverable for the primary and does not try the
        /// backup.
        /// </summary>
        internal static InvalidDataException IncompatibleData(string message)
        {
            InvalidDataException exception = new InvalidDataException(message);
            exception.Data[IncompatibleDataKey] = true;
            return exception;
        }

        /// <summary>
        /// For example, "save.json" becomes "save.json.bak".
        /// </summary>
        public static string BackupPath(string primaryPath)
        {
            return RequirePath(primaryPath) + ".bak";
        }

        public static void Delete(string primaryPath)
        {
            string primary = RequirePath(primaryPath);
            string backup = BackupPath(primary);
            if (File.Exists(primary)) File.Delete(primary);
            if (File.Exists(backup)) File.Delete(backup);
            // Both paths are checked again after the deletes, and the method throws if either file
            // is still present.
            if (File.Exists(primary) || File.Exists(backup)) throw new IOException("NATIVE_FILE_DELETE_INCOMPLETE");
        }

        public static void WriteAtomic(string primaryPath, string content)
        {
            string primary = RequirePath(primaryPath);
            if (content == null) throw new ArgumentNullException("content");
            // GetFullPath gives a relative path a directory. GetDirectoryName returns null for a
            // root path, which throws here before anything is written.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(primary)) ?? throw new InvalidOperationException("NATIVE_FILE_DIRECTORY_REQUIRED"));
            // The GUID "N" format is 32 hex digits without hyphens, so each call gets its own
            // name. This matters because WriteDurable opens with CreateNew and fails if the file
            // already exists.
            string temp = primary + ".tmp-" + Guid.NewGuid().ToString("N");
            string backup = BackupPath(primary);
            try
            {
                WriteDurable(temp, content);
                // File.Replace moves the old primary to the backup. After this, the .bak holds the
                // previous version, not the content just written.
                if (File.Exists(primary)) File.Replace(temp, primary, backup, true);
                else
                {
                    File.Move(temp, primary);
                    // On a first write, a backup with the same content is written through its own
                    // temporary file. An existing .bak is left untouched.
                    if (!File.Exists(backup))
                    {
                        string backupTemp = backup + ".tmp-" + Guid.NewGuid().ToString("N");
                        try { WriteDurable(backupTemp, content); File.Move(backupTemp, backup); }
                        finally { if (File.Exists(backupTemp)) File.Delete(backupTemp); }
                    }
                }
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// Same read, with the failure text thrown away.
        /// </summary>
        public static bool TryReadValidated(string primaryPath, Func<string, bool> validator, out string content, out string disposition)
        {
            return TryReadValidated(primaryPath, validator, out content, out disposition, out _);
        }

        /// <summary>
        /// Outcomes: a valid primary gives PrimaryLoaded. An incompatible primary gives
        /// Unrecoverable. Otherwise the backup is tried: if it fails, the result is Missing only
        /// when neither file existed, else Unrecoverable. A valid backup returns true and the
        /// primary is rewritten from it.
        /// </summary>
        public static bool TryReadValidated(string primaryPath, Func<string, bool> validator, out string content, out string disposition, out string validationFailure)
        {
            string primary = RequirePath(primaryPath);
            if (validator == null) throw new ArgumentNullException("validator");
            string backup = BackupPath(primary);
            bool primaryExists = File.Exists(primary);
            bool backupExists = File.Exists(backup);
            // Existence is sampled before any read and only chooses between Missing and
            // Unrecoverable.
            bool recoveryCopyExists = primaryExists || backupExists;
            string primaryFailure;
            bool primaryIncompatible;
            if (TryReadCandidate(primary, validator, out content, out primaryFailure, out primaryIncompatible))
            {
                disposition = PrimaryLoaded;
                validationFailure = "";
                return true;
            }
            if (primaryIncompatible)
            {
                content = "";
                disposition = Unrecoverable;
                validationFailure = primaryFailure;
                return false;
            }
            string backupFailure;
            bool backupIncompatible;
            if (!TryReadCandidate(backup, validator, out content, out backupFailure, out backupIncompatible))
            {
                content = "";
                disposition = recoveryCopyExists ? Unrecoverable : Missing;
                // The primary's reason wins when the primary exists. For example, with the primary
                // absent and the backup rejected, the result is "VALIDATION_REJECTED" from the
                // backup.
                validationFailure = primaryExists ? primaryFailure : (backupExists ? backupFailure : "");
                return false;
            }
            validationFailure = "";
            // A file error while restoring still returns true with the backup content. Other
            // exception types propagate.
            try { RestorePrimary(primary, content); disposition = BackupRecovered; }
            catch (Exception exception) when (IsFileError(exception)) { disposition = BackupLoadedRestoreFailed; }
            return true;
        }

        /// <summary>
        /// Returns false with empty content when the file is absent, fails to read, is rejected by
        /// the validator, or the validator throws one of the listed types. In those cases the
        /// exception message becomes the failure text. Any other exception type propagates to the
        /// caller.
        /// </summary>
        private static bool TryReadCandidate(string path, Func<string, bool> validator, out string content, out string validationFailure, out bool incompatible)
        {
            content = "";
            validationFailure = "";
            incompatible = false;
            if (!File.Exists(path)) return false;
            try
            {
                content = File.ReadAllText(path, Encoding.UTF8);
                if (!validator(content)) { content = ""; validationFailure = "VALIDATION_REJECTED"; return false; }
                return true;
            }
            catch (Exception exception) when (IsFileError(exception) || exception is System.Text.Json.JsonException || exception is InvalidDataException || exception is InvalidOperationException || exception is ArgumentException)
            {
                content = ""; validationFailure = exception.Message;
                object value = exception.Data[IncompatibleDataKey];
                incompatible = value is bool && (bool)value;
                return false;
            }
        }

        private static void RestorePrimary(string primary, string content)
        {
            // Uses a different suffix from WriteAtomic's temporary files.
            string temp = primary + ".recovery-" + Guid.NewGuid().ToString("N");
            try
            {
                WriteDurable(temp, content);
                // With a null backup name, the damaged primary is overwritten without being saved,
                // so the existing .bak stays as it is.
                if (File.Exists(primary)) File.Replace(temp, primary, null, true);
                else File.Move(temp, primary);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// CreateNew fails if the path exists. WriteThrough together with Flush(true) pushes the
        /// bytes to disk before returning. UTF8Encoding(false) writes no byte order mark. leaveOpen
        /// is true, so the stream is closed by its own using.
        /// </summary>
        private static void WriteDurable(string path, string content)
        {
            using FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough);
            using StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false), 65536, true);
            writer.Write(content); writer.Flush(); stream.Flush(true);
        }

        private static string RequirePath(string path)
        {
            // Null, empty and whitespace-only paths are all rejected.
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("NATIVE_FILE_PATH_REQUIRED", "path");
            return path;
        }

        private static bool IsFileError(Exception exception)
        {
            // These exception types count as file errors, which a read treats as a failed
            // candidate and a restore treats as BackupLoadedRestoreFailed.
            return exception is IOException || exception is UnauthorizedAccessException || exception is SecurityException || exception is NotSupportedException;
        }
    }
}
