/*
 * Checks a candidate Arena directory against a versioned manifest without writing to it. Each
 * selected file, or only the hydration-required ones when requiredOnly is set, is tested for
 * presence, exact size and SHA-256. Each GLOBAL.BSA record is bounds-checked against the container
 * and hashed in a streaming pass. Stamps of the files it read are compared at the end to catch
 * changes made while it ran. An optional progress callback receives (completed, total, label) once
 * at the start and after every check.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenviZa.ArenaRebuilt.Tool;

/// <summary>
/// Issues holds one entry per problem, and Result is PASS only when that list is empty and every
/// expected item was valid.
/// </summary>
public sealed class SourceValidationReport
{
    [JsonPropertyName("schema_id")] public string SchemaId { get; set; } = "ARENA_REBUILT_0_9_0_SOURCE_VALIDATION_RESULTS_V01";
    [JsonPropertyName("result")] public string Result { get; set; } = string.Empty;
    [JsonPropertyName("source_identity")] public string SourceIdentity { get; set; } = string.Empty;
    [JsonPropertyName("source_directory")] public string SourceDirectory { get; set; } = string.Empty;
    [JsonPropertyName("source_read_only")] public bool SourceReadOnly { get; set; }
    [JsonPropertyName("selected_files_expected")] public int SelectedFilesExpected { get; set; }
    [JsonPropertyName("selected_files_valid")] public int SelectedFilesValid { get; set; }
    [JsonPropertyName("bsa_records_expected")] public int BsaRecordsExpected { get; set; }
    [JsonPropertyName("bsa_records_valid")] public int BsaRecordsValid { get; set; }
    [JsonPropertyName("missing_files")] public int MissingFiles { get; set; }
    [JsonPropertyName("file_hash_mismatches")] public int FileHashMismatches { get; set; }
    [JsonPropertyName("file_size_mismatches")] public int FileSizeMismatches { get; set; }
    [JsonPropertyName("bsa_record_bounds_failures")] public int BsaRecordBoundsFailures { get; set; }
    [JsonPropertyName("bsa_record_hash_mismatches")] public int BsaRecordHashMismatches { get; set; }
    [JsonPropertyName("source_metadata_changed_during_validation")] public int SourceMetadataChangedDuringValidation { get; set; }
    [JsonPropertyName("issues")] public List<SourceValidationIssue> Issues { get; set; } = [];
}

public static class ArenaSourceValidator
{
    static string ResolveArenaRelative(string arenaDirectory,string manifestRelative)
    {
        var relative=manifestRelative.Replace('\\','/');
        if(relative.StartsWith("ARENA/",StringComparison.OrdinalIgnoreCase))relative=relative[6..];
        if(Path.IsPathRooted(relative)||relative.Split('/').Any(part=>part==".."))throw new InvalidDataException("Unsafe source-relative path: "+manifestRelative);
        return Path.GetFullPath(Path.Combine(arenaDirectory,relative.Replace('/',Path.DirectorySeparatorChar)));
    }
    public static SourceValidationReport Validate(SourceValidationManifest manifest,string sourceCandidate,bool requiredOnly=false,Action<int,int,string>? progress=null)
    {
        // The policy check runs before anything on disk is touched. The manifest must mark the
        // source read-only and carry exactly version "0.9.0".
        if(!manifest.SourceReadOnly||!string.Equals(manifest.Version,"0.9.0",StringComparison.Ordinal))throw new InvalidDataException("Public source-validation manifest policy/version is invalid.");
        // A candidate that cannot be normalized to an Arena directory throws, rather than being
        // reported as missing files.
        var root=ArenaSourceDiscovery.NormalizeArenaDirectory(sourceCandidate)??throw new DirectoryNotFoundException("Candidate does not contain ARENA/GLOBAL.BSA: "+sourceCandidate);
        var requirements=manifest.SelectedSourceFiles.Where(row=>!requiredOnly||row.RequiredForHydration).OrderBy(row=>row.RelativePath,StringComparer.Ordinal).ToList();
        var report=new SourceValidationReport{SourceIdentity=manifest.AcceptedContentIdentity,SourceDirectory=root,SourceReadOnly=true,SelectedFilesExpected=requirements.Count,BsaRecordsExpected=manifest.GlobalBsa.Records.Count};
        // total counts one check per file and one per record. With 3 files and 5 records, progress
        // runs from 0/8 to 8/8.
        int total=requirements.Count+manifest.GlobalBsa.Records.Count,completed=0;
        progress?.Invoke(completed,total,"SOURCE_VALIDATION_STARTED");
        Dictionary<string,FileStamp>stamps=new(StringComparer.OrdinalIgnoreCase);
        foreach(var requirement in requirements)
        {
            var path=ResolveArenaRelative(root,requirement.RelativePath);
            // A missing file is counted, reported and advanced in progress, but no stamp is taken,
            // since there is nothing to compare later.
            if(!File.Exists(path)){report.MissingFiles++;AddIssue(report,"MISSING_SOURCE_FILE",requirement.RelativePath,requirement.Sha256,"MISSING");completed++;progress?.Invoke(completed,total,"SOURCE_FILE:"+requirement.RelativePath);continue;}
            // The stamp is taken before hashing, so a change made while the file is being hashed
            // shows up in the final comparison.
            stamps[path]=Stamp(path);
            var info=new FileInfo(path);
            var sizeOk=info.Length==requirement.Bytes;
            // A size mismatch does not stop hashing, so one file can raise both a size issue and a
            // hash issue.
            if(!sizeOk){report.FileSizeMismatches++;AddIssue(report,"SOURCE_FILE_SIZE_MISMATCH",requirement.RelativePath,requirement.Bytes.ToString(),info.Length.ToString());}
            var actual=Sha256File(path);
            var hashOk=string.Equals(actual,requirement.Sha256,StringComparison.OrdinalIgnoreCase);
            if(!hashOk){report.FileHashMismatches++;AddIssue(report,"SOURCE_FILE_HASH_MISMATCH",requirement.RelativePath,requirement.Sha256,actual);}
            if(sizeOk&&hashOk)report.SelectedFilesValid++;
            completed++;progress?.Invoke(completed,total,"SOURCE_FILE:"+requirement.RelativePath);
        }
        var bsaPath=ResolveArenaRelative(root,manifest.GlobalBsa.RelativePath);
        if(File.Exists(bsaPath))
        {
            // TryAdd keeps any stamp already taken if GLOBAL.BSA also appears as a selected file.
            stamps.TryAdd(bsaPath,Stamp(bsaPath));
            completed=ValidateBsaRecords(bsaPath,manifest.GlobalBsa.Records,report,completed,total,progress);
        }
        else
        {
            // Without the container no record can be checked, so each one counts as a bounds
            // failure under a single GLOBAL_BSA_MISSING issue. Progress still jumps by the record
            // count so it reaches total.
            report.BsaRecordBoundsFailures+=manifest.GlobalBsa.Records.Count;
            AddIssue(report,"GLOBAL_BSA_MISSING",manifest.GlobalBsa.RelativePath,manifest.GlobalBsa.Sha256,"MISSING");
            completed+=manifest.GlobalBsa.Records.Count;progress?.Invoke(completed,total,"GLOBAL_BSA_RECORDS_UNAVAILABLE");
        }
        foreach(var (path,before) in stamps)
        {
            var after=Stamp(path);
            // The issue names only the file name, and its expected and actual values are the two
            // stamps' record text.
            if(after!=before){report.SourceMetadataChangedDuringValidation++;AddIssue(report,"SOURCE_METADATA_CHANGED_DURING_VALIDATION",Path.GetFileName(path),before.ToString(),after.ToString());}
        }
        // The counter checks are needed as well as the empty-issue check, for example when a
        // manifest lists no records but the counts still must agree.
        report.Result=report.Issues.Count==0&&report.SelectedFilesValid==report.SelectedFilesExpected&&report.BsaRecordsValid==report.BsaRecordsExpected?"PASS":"FAIL";
        return report;
    }
    static int ValidateBsaRecords(string bsaPath,IReadOnlyList<BsaRecordRequirement> requirements,SourceValidationReport report,int checksCompleted,int checksExpected,Action<int,int,string>? progress)
    {
        using var stream=new FileStream(bsaPath,FileMode.Open,FileAccess.Read,FileShare.Read);
        var buffer=new byte[1024*1024];
        foreach(var record in requirements.OrderBy(row=>row.RecordIndex))
        {
            // A negative offset or length, or a range reaching past the end of the container, is
            // recorded as an issue and skipped instead of throwing.
            if(record.RecordOffset<0||record.RecordLength<0||record.RecordOffset>stream.Length||record.RecordOffset+record.RecordLength>stream.Length)
            {
                report.BsaRecordBoundsFailures++;AddIssue(report,"GLOBAL_BSA_RECORD_BOUNDS_FAILURE",record.SourceRecordId,$"offset={record.RecordOffset};length={record.RecordLength};container<={stream.Length}","OUT_OF_BOUNDS");
                checksCompleted++;progress?.Invoke(checksCompleted,checksExpected,"GLOBAL_BSA_RECORD:"+record.SourceRecordId);continue;
            }
            stream.Position=record.RecordOffset;
            // A new SHA-256 is created for each record and disposed at the end of each iteration,
            // because of the using declaration inside the loop.
            using var incremental=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            int remaining=record.RecordLength;
            while(remaining>0)
            {
                int count=stream.Read(buffer,0,Math.Min(buffer.Length,remaining));
                // A short stream here throws out of Validate instead of being recorded as an
                // issue.
                if(count<=0)throw new EndOfStreamException("GLOBAL.BSA ended during bounded record read.");
                incremental.AppendData(buffer,0,count);remaining-=count;
            }
            // The hex is lowercased to match Sha256File's format, although the comparison below
            // ignores case anyway.
            var actualHash=Convert.ToHexString(incremental.GetHashAndReset()).ToLowerInvariant();
            if(!string.Equals(actualHash,record.Sha256,StringComparison.OrdinalIgnoreCase)){report.BsaRecordHashMismatches++;AddIssue(report,"GLOBAL_BSA_RECORD_HASH_MISMATCH",record.SourceRecordId,record.Sha256,actualHash);}
            else report.BsaRecordsValid++;
            checksCompleted++;progress?.Invoke(checksCompleted,checksExpected,"GLOBAL_BSA_RECORD:"+record.SourceRecordId);
        }
        // The caller continues counting progress from the returned value.
        return checksCompleted;
    }
    /// <summary>
    /// Sha256File hashes the entire file into lowercase hex. Stamp captures length, UTC write time
    /// and attributes. AddIssue appends one issue to the report.
    /// </summary>
    static FileStamp Stamp(string path){var info=new FileInfo(path);return new FileStamp(info.Length,info.LastWriteTimeUtc,info.Attributes);}    static string Sha256File(string path){using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();}    static void AddIssue(SourceValidationReport report,string kind,string identity,string expected,string actual)=>report.Issues.Add(new SourceValidationIssue{Kind=kind,Identity=identity,Expected=expected,Actual=actual});
    /// <summary>
    /// Value equality over the three fields is what lets after != before detect a change.
    /// </summary>
    sealed record FileStamp(long Length,DateTime LastWriteUtc,FileAttributes Attributes);
}
