/*
 * Maps GitPath values to concrete file system paths through the injected IGitPath and hands the
 * work to System.IO File, Directory, Path and FileInfo. Every member except GetExtension resolves
 * its path first. GetExtension reads the extension from the GitPath itself and never touches disk.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using EvraNix.FileSystem;

namespace EvraNix.Ide.Repositories;

public class GitFileSystem : IGitFileSystem
{
    private IGitPath _gitPath;
    public GitFileSystem(IGitPath gitPath)
    {
        _gitPath = gitPath;
    }

    public Task<string> ReadAllTextAsync(GitPath path, CancellationToken ct = default)
        => File.ReadAllTextAsync(_gitPath.Resolve(path), ct);

    public Task<byte[]> ReadAllBytesAsync(GitPath path, CancellationToken ct = default)
        => File.ReadAllBytesAsync(_gitPath.Resolve(path), ct);

    public Task WriteAllTextAsync(GitPath path, string content, CancellationToken ct = default)
        => File.WriteAllTextAsync(_gitPath.Resolve(path), content, ct);

    public Task WriteAllBytesAsync(GitPath path, byte[] bytes, CancellationToken ct = default)
        => File.WriteAllBytesAsync(_gitPath.Resolve(path), bytes, ct);

    public bool FileExists(GitPath path)
        => File.Exists(_gitPath.Resolve(path));

    public bool DirectoryExists(GitPath path)
        => Directory.Exists(_gitPath.Resolve(path));

    /// <summary>
    /// For a path that resolves to "/repo/a/b.txt", this creates "/repo/a" and any missing
    /// ancestors; an existing directory is left as is.
    /// </summary>
    public void EnsureParentDirectory(GitPath path)
    {
        var dir = Path.GetDirectoryName(_gitPath.Resolve(path));
        // GetDirectoryName yields null for a root and empty when there is no directory part, so
        // nothing is created then.
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
    }

    public void DeleteFile(GitPath path)
        => File.Delete(_gitPath.Resolve(path));

    /// <summary>
    /// With recursive left false, Directory.Delete throws if the directory still has entries.
    /// </summary>
    public void DeleteDirectory(GitPath path, bool recursive = false)
        => Directory.Delete(_gitPath.Resolve(path), recursive);

    /// <summary>
    /// This File.Move overload throws if the destination file already exists.
    /// </summary>
    public void MoveFile(GitPath source, GitPath destination)
        => File.Move(_gitPath.Resolve(source), _gitPath.Resolve(destination));

    public void MoveDirectory(GitPath source, GitPath destination)
        => Directory.Move(_gitPath.Resolve(source), _gitPath.Resolve(destination));

    public void CreateDirectory(GitPath path)
        => Directory.CreateDirectory(_gitPath.Resolve(path));

    /// <summary>
    /// Returns resolved path strings built from the resolved directory, not GitPath values.
    /// </summary>
    public string[] GetFiles(GitPath directoryPath)
        => Directory.GetFiles(_gitPath.Resolve(directoryPath));

    public string[] GetDirectories(GitPath directoryPath)
        => Directory.GetDirectories(_gitPath.Resolve(directoryPath));

    /// <summary>
    /// The caller owns the returned stream and must dispose it.
    /// </summary>
    public Stream OpenRead(GitPath path)
        => File.OpenRead(_gitPath.Resolve(path));

    public FileExtension GetExtension(GitPath path)
        => path.Path.Extension;

    /// <summary>
    /// FileInfo.Length throws if the file does not exist.
    /// </summary>
    public long GetFileSize(GitPath path)
        => new FileInfo(_gitPath.Resolve(path)).Length;
}
