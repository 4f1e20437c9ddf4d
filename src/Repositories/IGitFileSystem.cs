using System.IO;
using EvraNix.FileSystem;

namespace EvraNix.Ide.Repositories;

/// <summary>
/// Async, path-validated file system over a git repository's working tree. Every method
/// takes a <see cref="GitPath"/> (which already carries repo identity + cached absolute
/// path), so callers cannot accidentally point a write at an arbitrary OS location —
/// only paths that build validated through a known repository's <see cref="GitPath"/>
/// are accepted.
/// </summary>
public interface IGitFileSystem
{
    /// <summary>
    /// All paths are GitPath values, so each operation stays within one repository root.
    /// </summary>
    Task<string> ReadAllTextAsync(GitPath path, CancellationToken ct = default);
    Task<byte[]> ReadAllBytesAsync(GitPath path, CancellationToken ct = default);
    Task WriteAllTextAsync(GitPath path, string content, CancellationToken ct = default);
    Task WriteAllBytesAsync(GitPath path, byte[] bytes, CancellationToken ct = default);
    bool FileExists(GitPath path);

    /// <summary>
    /// Ensures the parent directory of <paramref name="path"/> exists, creating it (and
    /// any intermediate directories) if it doesn't. No-op when it already exists or when
    /// the path targets the repository root.
    /// </summary>
    void EnsureParentDirectory(GitPath path);

    // ── extended ops ────────────────────────────────────────────────────────

    bool DirectoryExists(GitPath path);
    /// <summary>
    /// Use DeleteDirectory for directories.
    /// </summary>
    void DeleteFile(GitPath path);
    /// <param name="recursive">true → delete a non-empty directory and its contents.</param>
    void DeleteDirectory(GitPath path, bool recursive = false);
    /// <summary>Move (rename) a file. Both paths must resolve under the same repository
    /// root. The destination's parent directory is created if needed.</summary>
    void MoveFile(GitPath source, GitPath destination);
    /// <summary>Move (rename) a directory to <paramref name="destination"/>. Destination
    /// parent created; fails if the destination already exists.</summary>
    void MoveDirectory(GitPath source, GitPath destination);
    /// <summary>
    /// Unlike the move methods, this does not say whether parent directories are created.
    /// </summary>
    void CreateDirectory(GitPath path);
    /// <summary>
    /// Returns plain strings, not GitPath values, so results have to be wrapped again before they
    /// are passed back in.
    /// </summary>
    string[] GetFiles(GitPath directoryPath);
    string[] GetDirectories(GitPath directoryPath);
    /// <summary>Open a (validated) file path for reading, e.g. a LibGit2Sharp clone source.</summary>
    Stream OpenRead(GitPath path);

    /// <summary>File extension, normalised via <see cref="FileExtension"/>.</summary>
    FileExtension GetExtension(GitPath path);

    /// <summary>File size in bytes.</summary>
    long GetFileSize(GitPath path);
}
