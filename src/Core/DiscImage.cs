/*
 * Decides whether a chosen .cue or .bin holds the expected track 1. DiscIdentity reads the
 * accepted sizes and MD5s from game.toml's [disc] table. Inspect then checks, in order, that the
 * file exists, the cue's FILE line, whole sectors and a listed size, and reaches Verified only
 * through an MD5 that LauncherState already caches. Inspect never hashes: a right-size track with
 * no cached hash comes back NeedsHash, Md5 reads the whole track, and WithMd5 turns that hash into
 * the verdict.
 */
using System.Security.Cryptography;

namespace LorbeNex.Core;

/// <summary>What a right track 1 of SLES-02193 is, as game.toml's [disc] names it.</summary>
public sealed class DiscIdentity
{
    /// <summary>
    /// Accepted track-1 lengths in bytes; Inspect turns any other length into UnknownVersion before
    /// hashing, so an empty list rejects every disc.
    /// </summary>
    public IReadOnlyList<long> Sizes { get; init; } = [];
    public IReadOnlyList<string> Md5s { get; init; } = [];
    public string Source { get; init; } = "game.toml names none";

    /// <summary>[disc] track1_sizes (integers, bytes) and track1_md5s (hex strings).</summary>
    public static DiscIdentity From(TomlTable gameToml, string? gameTomlPath)
    {
        TomlTable? disc = gameToml.Table("disc");
        // A missing table or key, or a value that isn't an array, gives an empty list; OfType
        // drops entries of another type, so [2352, "x"] gives sizes [2352].
        var sizes = (disc?.GetValueOrDefault("track1_sizes") as List<object>)?.OfType<long>().ToList() ?? [];
        var md5s = (disc?.GetValueOrDefault("track1_md5s") as List<object>)?.OfType<string>().ToList() ?? [];
        // One non-empty list is enough to name the file as the source.
        return sizes.Count == 0 && md5s.Count == 0
            ? new DiscIdentity()
            : new DiscIdentity { Sizes = sizes, Md5s = md5s, Source = gameTomlPath ?? "game.toml" };
    }
}

/// <summary>A disc image as the launcher found it: the chosen file, its track 1 and what the check says.</summary>
public sealed record DiscInfo(string? Path, string? TrackFile, long Size, DateTime ModifiedUtc, DiscStatus Status, string Detail)
{
    public bool Playable => Status == DiscStatus.Verified;
}

public static class DiscImage
{
    /// <summary>
    /// Raw CD sector size: a .bin track stores every sector at this length, headers included.
    /// </summary>
    public const int SectorSize = 2352;

    /// <summary>Finds track 1 of a .cue or .bin and checks it by size, then by the MD5 cached in launcher.json.</summary>
    public static DiscInfo Inspect(string? path, DiscIdentity identity, LauncherState state)
    {
        if (path is null)
            return new(null, null, 0, default, DiscStatus.Missing, "No disc image chosen. Choose your LORVAVEX Mayhem (SLES-02193) .cue or .bin.");
        if (!File.Exists(path))
            return new(path, null, 0, default, DiscStatus.Missing, $"The disc image isn't there any more: {path}. Choose it again.");

        string track = path;
        // Only a .cue extension, in any case, is read as a cue sheet; any other file is taken as
        // the track itself.
        if (Path.GetExtension(path).Equals(".cue", StringComparison.OrdinalIgnoreCase))
        {
            string? named = CueTrack(path);
            if (named is null)
                return new(path, null, 0, default, DiscStatus.NotADisc, $"{Path.GetFileName(path)} names no track (no FILE line). Choose the .cue that came with the .bin.");
            // The FILE name is relative to the .cue's folder; GetFullPath makes TrackFile absolute
            // and resolves segments such as ..
            track = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path)!, named));
            if (!File.Exists(track))
                return new(path, track, 0, default, DiscStatus.NotADisc, $"The .cue's track 1 ({named}) isn't beside it. Put the .bin back, or choose the .bin itself.");
        }

        var file = new FileInfo(track);
        // A zero-length file would pass the modulo test, so it is rejected apart. Example: 7,056
        // bytes is 3 × 2352 and passes; an 11-byte file leaves 11 over and fails.
        if (file.Length == 0 || file.Length % SectorSize != 0)
            return new(path, track, file.Length, file.LastWriteTimeUtc, DiscStatus.NotADisc,
                $"{file.Name} isn't a disc image: {file.Length:N0} bytes is not a whole number of {SectorSize:N0}-byte sectors. Choose the .cue or .bin of the disc.");
        var info = new DiscInfo(path, track, file.Length, file.LastWriteTimeUtc, DiscStatus.NeedsHash, "Checking the disc image…");
        // Size comes before any hash, so a wrong disc is turned away without its contents being
        // read.
        if (!identity.Sizes.Contains(file.Length))
            return info with { Status = DiscStatus.UnknownVersion,
                Detail = $"This disc's track 1 is {file.Length:N0} bytes, which is not LORVAVEX Mayhem (Europe), SLES-02193 ({string.Join(" / ", identity.Sizes.Select(s => s.ToString("N0")))} bytes expected). Choose that disc's image." };
        return state.CachedMd5(track, file.Length, file.LastWriteTimeUtc) is { } md5 ? WithMd5(info, md5, identity) : info;
    }

    /// <summary>The track's first FILE line, as written in the .cue, or null.</summary>
    private static string? CueTrack(string cue)
    {
        // Only the first FILE line counts; later tracks of a multi-file cue are never looked at.
        foreach (string raw in File.ReadLines(cue))
        {
            string line = raw.Trim();
            if (!line.StartsWith("FILE ", StringComparison.OrdinalIgnoreCase))
                continue;
            string rest = line[5..].Trim();
            // FILE "name with spaces.bin" BINARY, or FILE name.bin BINARY
            if (rest.StartsWith('"'))
            {
                // close > 1 rejects an empty quoted name, and an unclosed quote (IndexOf gives -1)
                // returns null too.
                int close = rest.IndexOf('"', 1);
                return close > 1 ? rest[1..close] : null;
            }
            // Unquoted, the name ends at the first space, so FILE t.bin BINARY gives t.bin.
            return rest.Split(' ', 2)[0];
        }
        return null;
    }

    /// <summary>The lower-case hex MD5 of a file, reporting progress as a fraction 0..1.</summary>
    public static string Md5(string file, Action<double>? onProgress, CancellationToken cancel = default)
    {
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
        using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        var buffer = new byte[1 << 20];
        // Length is floored at 1 so the fraction never divides by zero; an empty file reports
        // nothing, since the loop never runs.
        long done = 0, length = Math.Max(1, stream.Length);
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            // Checked after each read of up to 1 MiB; it throws OperationCanceledException, and
            // the using declarations still dispose the stream and the hash.
            cancel.ThrowIfCancellationRequested();
            md5.AppendData(buffer, 0, read);
            done += read;
            // done grows to the file's length, so the last report is 1.0 when the file doesn't
            // change while it is read.
            onProgress?.Invoke((double)done / length);
        }
        return Convert.ToHexStringLower(md5.GetHashAndReset());
    }

    /// <summary>Verified when game.toml lists the MD5 (any case), else UnknownVersion naming it.</summary>
    public static DiscInfo WithMd5(DiscInfo disc, string md5, DiscIdentity identity) =>
        identity.Md5s.Contains(md5, StringComparer.OrdinalIgnoreCase)
            ? disc with { Status = DiscStatus.Verified, Detail = $"Verified: LORVAVEX Mayhem (Europe), SLES-02193 (MD5 {md5})." }
            : disc with { Status = DiscStatus.UnknownVersion,
                Detail = $"This disc's track 1 has the right size but MD5 {md5}, which is not SLES-02193's. It may be damaged or another release: choose a clean image." };
}
