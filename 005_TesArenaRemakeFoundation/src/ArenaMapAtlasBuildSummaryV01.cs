/*
 * Carries the outcome of one map atlas build run as plain values, including record counts, failed
 * map ids and the journal path.
 */
using System.Collections.Generic;

namespace TesArenaRemake.Foundation;


/// <summary>
/// Record equality compares FailedMapIds by reference, so two summaries holding separate lists with
/// the same ids are not equal.
/// </summary>
public sealed record ArenaMapAtlasBuildSummaryV01(
    string Schema,
    string Result,
    string CompilerId,
    string RunId,
    int SourceRecordsAttempted,
    int Passed,
    int Resumed,
    int Failed,
    IReadOnlyList<string> FailedMapIds,
    string JournalPath,
    int ProductionMapInstancesCreated);
