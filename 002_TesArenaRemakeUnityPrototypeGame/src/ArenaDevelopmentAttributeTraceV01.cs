using System;
using System.IO;
using System.Text;
using System.Text.Json;
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    /// <summary>
    /// Development-only Unity sink.  Cold application startup never touches it;
    /// the value is injected immediately before a real Start Game transaction.
    /// </summary>
    public sealed class ArenaDevelopmentAttributeTraceV01
    {
        public const string RelativeDirectory = "ArenaDevelopmentAttributeTraceV01";
        public const string FileName = "ATTRIBUTE_TRACE_V01.jsonl";
        public const bool CompileTimeEnabled =
#if ARENA_ATTRIBUTE_TRACE_V01 && (UNITY_EDITOR || DEVELOPMENT_BUILD)
            true;
#else
            false;
#endif

        private static readonly JsonSerializerOptions JsonOptions =
            new JsonSerializerOptions { WriteIndented = false };

        private readonly Action<string> writeLine;
        private readonly ArenaAttributeTraceDeduplicatorV01 deduplicator = new ArenaAttributeTraceDeduplicatorV01();

        public ArenaDevelopmentAttributeTraceV01(
            string persistentDataRoot,
            string buildIdentity,
            bool requestedEnabled = true,
            Action<string> testLineWriter = null)
        {
            if (String.IsNullOrWhiteSpace(persistentDataRoot))
                throw new ArgumentException(
                    "Persistent trace root is required.",
                    nameof(persistentDataRoot));
            BuildIdentity = buildIdentity ?? "";
            OutputPath = Path.Combine(
                persistentDataRoot,
                RelativeDirectory,
                FileName);
            Enabled = CompileTimeEnabled && requestedEnabled;
            if (!Enabled) return;
            if (testLineWriter != null)
            {
                writeLine = testLineWriter;
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(OutputPath));
            writeLine = line => File.AppendAllText(
                OutputPath,
                line + Environment.NewLine,
                new UTF8Encoding(false));
        }

        public bool Enabled { get; }
        public string BuildIdentity { get; }
        public string OutputPath { get; }
        public int AcceptedEventCount => deduplicator.AcceptedCount;

        /// <summary>
        /// Emits one exactly bounded nested-transaction event.  The caller is
        /// responsible for injecting the transaction value only for the real
        /// Start Game entry transaction and for passing the prior state hash.
        /// </summary>
        public bool Emit(ArenaAttributeTraceEventV01 traceEvent, string transactionIdentity)
        {
            if (!Enabled) return false;
            if (!String.Equals(
                traceEvent.BuildIdentity,
                BuildIdentity,
                StringComparison.Ordinal))
                throw new InvalidDataException(
                    "Attribute trace build identity does not match its owning sink.");
            if (!deduplicator.TryAccept(traceEvent.EventId, transactionIdentity))
                return false;
            writeLine(JsonSerializer.Serialize(traceEvent, JsonOptions));
            return true;
        }
    }
}
