/*
 * Copies a validated Arena source into a new output directory and records what was written.
 * Extract first requires a passing validation of the hydration-required files, then copies each
 * selected file whole and cuts each GLOBAL.BSA record out by offset and length. Each output is
 * re-hashed against the manifest. The source is then validated again, and size, write-time and
 * attribute stamps taken before any copy are compared with fresh ones. The report is marked PASS
 * or FAIL and saved as SOURCE_EXTRACTION_RESULTS.json inside the output directory.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenviZa.ArenaRebuilt.Tool;

/// <summary>
/// Serialized with the snake_case names below; Extract fills the counters and sets Result to "PASS"
/// or "FAIL".
/// </summary>
public sealed class SourceExtractionReport
{
    [JsonPropertyName("schema_id")] public string SchemaId { get; set; } = "ARENA_REBUILT_0_9_0_SOURCE_EXTRACTION_RESULTS_V01";
    [JsonPropertyName("result")] public string Result { get; set; } = string.Empty;
    [JsonPropertyName("source_identity")] public string SourceIdentity { get; set; } = string.Empty;
    [JsonPropertyName("source_directory")] public string SourceDirectory { get; set; } = string.Empty;
    [JsonPropertyName("output_directory")] public string OutputDirectory { get; set; } = string.Empty;
    [JsonPropertyName("source_read_only")] public bool SourceReadOnly { get; set; }
    [JsonPropertyName("source_post_validation")] public string SourcePostValidation { get; set; } = string.Empty;
    [JsonPropertyName("selected_files_expected")] public int SelectedFilesExpected { get; set; }
    [JsonPropertyName("selected_files_extracted")] public int SelectedFilesExtracted { get; set; }
    [JsonPropertyName("bsa_records_expected")] public int BsaRecordsExpected { get; set; }
    [JsonPropertyName("bsa_records_extracted")] public int BsaRecordsExtracted { get; set; }
    [JsonPropertyName("output_hash_mismatches")] public int OutputHashMismatches { get; set; }
    [JsonPropertyName("source_metadata_changed")] public int SourceMetadataChanged { get; set; }
    [JsonPropertyName("total_output_bytes")] public long TotalOutputBytes { get; set; }
    [JsonPropertyName("artifacts")] public List<SourceExtractionArtifact> Artifacts { get; set; } = [];
}

public static class ArenaSourceExtractor
{
    /// <summary>
    /// Manifest paths may carry a leading ARENA/ segment, which is stripped so they resolve under
    /// the given directory: "ARENA\DATA\X.INF" becomes "DATA/X.INF", joined with native separators.
    /// Rooted paths and any ".." segment throw.
    /// </summary>
    static string ResolveArenaRelative(string arenaDirectory,string manifestRelative){
        var r=manifestRelative.Replace('\\','/');
        if(r.StartsWith("ARENA/",StringComparison.OrdinalIgnoreCase))r=r[6..];
        if(Path.IsPathRooted(r)||r.Split('/').Any(part=>part==".."))throw new InvalidDataException("Unsafe source-relative path: "+manifestRelative);
        return Path.GetFullPath(Path.Combine(arenaDirectory,r.Replace('/',Path.DirectorySeparatorChar)));}
    public static SourceExtractionReport Extract(SourceValidationManifest manifest,string sourceCandidate,string outputDirectory)
    {
        // requiredOnly is true, so only hydration-required files, plus every BSA record, must
        // pass.
        var source=ArenaSourceValidator.Validate(manifest,sourceCandidate,true);
        if(source.Result!="PASS")throw new InvalidDataException("Source extraction requires a fully valid Arena source.");
        var output=Path.GetFullPath(outputDirectory);
        // A fresh directory is demanded so that no earlier output can be mixed into this run's
        // artifacts.
        if(Directory.Exists(output)||File.Exists(output))throw new IOException("Source extraction output must not already exist: "+output);
        Directory.CreateDirectory(output);
        // Ordinal ordering by path keeps the copy order and artifact order stable between runs.
        var requirements=manifest.SelectedSourceFiles.Where(row=>row.RequiredForHydration).OrderBy(row=>row.RelativePath,StringComparer.Ordinal).ToList();
        Dictionary<string,SourceStamp>before=new(StringComparer.OrdinalIgnoreCase);
        // Stamps are taken before anything is copied, so the final comparison covers the whole
        // extraction.
        foreach(var requirement in requirements){var candidateFile=ResolveArenaRelative(source.SourceDirectory,requirement.RelativePath);before[candidateFile]=Stamp(candidateFile);}
        var report=new SourceExtractionReport{SourceIdentity=source.SourceIdentity,SourceDirectory=source.SourceDirectory,OutputDirectory=output,SourceReadOnly=true,SelectedFilesExpected=requirements.Count,BsaRecordsExpected=manifest.GlobalBsa.Records.Count};
        foreach(var requirement in requirements)
        {
            var sourceFile=ResolveArenaRelative(source.SourceDirectory,requirement.RelativePath);
            var relative="SelectedFiles/"+requirement.RelativePath.Replace('\\','/');
            var destination=HydrationFileSystem.SafeChildPath(output,relative);
            WriteNewFromFile(sourceFile,destination);
            var actual=HydrationFileSystem.Sha256(destination);
            // On a size or hash mismatch the copied file stays on disk, but it is counted and not
            // listed as an artifact.
            if(new FileInfo(destination).Length!=requirement.Bytes||!string.Equals(actual,requirement.Sha256,StringComparison.OrdinalIgnoreCase))report.OutputHashMismatches++;
            else {report.SelectedFilesExtracted++;AddArtifact(report,"SELECTED_SOURCE_FILE",requirement.SourceFileId,relative,destination,actual);}
        }
        var bsaPath=ResolveArenaRelative(source.SourceDirectory,manifest.GlobalBsa.RelativePath);
        // TryAdd keeps the earlier stamp if GLOBAL.BSA is also among the selected files, so a
        // duplicate path does not throw.
        before.TryAdd(bsaPath,Stamp(bsaPath));
        using(var bsa=new FileStream(bsaPath,FileMode.Open,FileAccess.Read,FileShare.Read))
        foreach (var record in manifest.GlobalBsa.Records.OrderBy(row=>row.RecordIndex))
        {
            // GetFileName drops any directory part, so a name that changes here contained a
            // separator and is rejected.
            var safeName=Path.GetFileName(record.RecordName);
            if(!string.Equals(safeName,record.RecordName,StringComparison.Ordinal)||string.IsNullOrWhiteSpace(safeName))throw new InvalidDataException("Unsafe GLOBAL.BSA record name: "+record.RecordName);
            // D4 pads the index to at least four digits: index 7 and name "A.IMG" give
            // "BsaRecords/0007-A.IMG".
            var relative=$"BsaRecords/{record.RecordIndex:D4}-{safeName}";
            var destination=HydrationFileSystem.SafeChildPath(output,relative);
            WriteNewRange(bsa,record.RecordOffset,record.RecordLength,destination);
            var actual=HydrationFileSystem.Sha256(destination);
            if(new FileInfo(destination).Length!=record.RecordLength||!string.Equals(actual,record.Sha256,StringComparison.OrdinalIgnoreCase))report.OutputHashMismatches++;
            else {report.BsaRecordsExtracted++;AddArtifact(report,"GLOBAL_BSA_RECORD",record.SourceRecordId,relative,destination,actual);}
        }
        // A second full validation checks that the source still hashes correctly after being read.
        var post=ArenaSourceValidator.Validate(manifest,sourceCandidate,true);
        report.SourcePostValidation=post.Result;
        foreach(var (path,stamp) in before)if(Stamp(path)!=stamp)report.SourceMetadataChanged++;
        // PASS needs every expected file and record extracted, no mismatches, a passing
        // re-validation and unchanged stamps.
        report.Result=report.SelectedFilesExtracted==report.SelectedFilesExpected&&report.BsaRecordsExtracted==report.BsaRecordsExpected&&report.OutputHashMismatches==0&&report.SourcePostValidation=="PASS"&&report.SourceMetadataChanged==0?"PASS":"FAIL";
        JsonFile.WriteAtomicRetained(Path.Combine(output,"SOURCE_EXTRACTION_RESULTS.json"),report);
        return report;
    }
    static void AddArtifact(SourceExtractionReport report,string kind,string identity,string relative,string path,string hash)
    {
        // Only verified outputs reach here, so TotalOutputBytes sums just the artifacts that
        // matched.
        var length=new FileInfo(path).Length;report.TotalOutputBytes+=length;
        report.Artifacts.Add(new SourceExtractionArtifact{Kind=kind,SourceIdentity=identity,OutputRelativePath=relative,Bytes=length,Sha256=hash});
    }
    static void WriteNewFromFile(string source,string destination)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // The data is written to a process-tagged partial file and then moved into place, so the
        // final name only ever holds a complete, flushed copy.
        var partial=destination+".partial-"+Environment.ProcessId;
        if(File.Exists(partial)||File.Exists(destination))throw new IOException("Source extraction output collision: "+destination);
        using(var input=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read))
        using(var output=new FileStream(partial,FileMode.CreateNew,FileAccess.Write,FileShare.None)){input.CopyTo(output);output.Flush(true);}
        File.Move(partial,destination);
    }
    static void WriteNewRange(FileStream source,long offset,int length,string destination)
    {
        // offset is a long, so offset+length is computed in long. A record at offset 100 with
        // length 50 in a 120-byte container fails because 150 > 120.
        if(offset<0||length<0||offset+length>source.Length)throw new InvalidDataException("GLOBAL.BSA extraction range is outside the validated container.");
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        var partial=destination+".partial-"+Environment.ProcessId;
        if(File.Exists(partial)||File.Exists(destination))throw new IOException("BSA extraction output collision: "+destination);
        // The shared BSA stream is repositioned for each record, so records can be read in any
        // order.
        source.Position=offset; var buffer=new byte[1024*1024]; var remaining=length;
        using(var output=new FileStream(partial,FileMode.CreateNew,FileAccess.Write,FileShare.None))
        {
            // Read may return fewer bytes than asked, so the loop runs until remaining hits zero.
            // A 2.5 MiB record takes reads of 1, 1 and 0.5 MiB. A zero-byte read means the stream
            // ended early.
            while(remaining>0){var n=source.Read(buffer,0,Math.Min(buffer.Length,remaining)); if(n<=0)throw new EndOfStreamException("GLOBAL.BSA ended during bounded extraction."); output.Write(buffer,0,n);remaining-=n;}
            output.Flush(true);
        }
        File.Move(partial,destination);
    }
    static SourceStamp Stamp(string path)
    {
        var info=new FileInfo(path);
        return new SourceStamp(info.Length,info.LastWriteTimeUtc,info.Attributes);
    }
    /// <summary>
    /// Record equality compares all three values, which is what the before/after check relies on.
    /// </summary>
    sealed record SourceStamp(long Length,DateTime LastWriteUtc,FileAttributes Attributes);
}
