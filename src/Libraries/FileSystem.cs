using System.Text.Json.Serialization;

namespace EvraNix.FileSystem;

/// <summary>
/// A full, normalised path on this machine; JSON as a plain string.
/// </summary>
[JsonConverter(typeof(JsonParsableConverter.JsonParsableConverter<AbsolutePath>))]
public readonly record struct AbsolutePath : IParsable<AbsolutePath>
{
    private readonly string? _value;

    private AbsolutePath(string value) => _value = value;

    public int Length => ToString().Length;

    public static explicit operator AbsolutePath(string path) => new(Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)));
    public static implicit operator string(AbsolutePath path) => path.ToString();
    public static implicit operator string?(AbsolutePath? path) => path?.ToString();

    /// <summary>
    /// Compares whole path segments, so "/data/repos" starts with "/data" but not with "/dat".
    /// </summary>
    public bool StartsWith(AbsolutePath other)
    {
        var prefix = Path.TrimEndingDirectorySeparator(other.ToString());
        return ToString() == prefix || ToString().StartsWith(prefix + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            || prefix == Path.GetPathRoot(prefix);
    }

    public static AbsolutePath operator +(AbsolutePath root, RelativePath path)
        => string.IsNullOrEmpty(path) ? root : (AbsolutePath)Path.Combine(root, path);

    public static RelativePath operator -(AbsolutePath path, AbsolutePath root)
    {
        var relative = Path.GetRelativePath(root, path);
        return relative == "." ? default(RelativePath) : relative.Replace(Path.DirectorySeparatorChar, '/');
    }

    public static AbsolutePath Parse(string s, IFormatProvider? provider) => (AbsolutePath)s;

    public static bool TryParse(string? s, IFormatProvider? provider, out AbsolutePath result)
    {
        result = s is null ? default : (AbsolutePath)s;
        return s is not null;
    }

    public override string ToString() => _value ?? string.Empty;
}

/// <summary>
/// A '/'-separated path inside a repository. The default value is the empty path.
/// </summary>
[JsonConverter(typeof(JsonParsableConverter.JsonParsableConverter<RelativePath>))]
public readonly record struct RelativePath : IParsable<RelativePath>
{
    private readonly string? _value;

    public RelativePath(string path) => _value = path.Replace('\\', '/').Trim('/');

    public FileExtension Extension => new(Path.GetExtension(ToString()));

    public static implicit operator RelativePath(string path) => new(path);
    public static implicit operator string(RelativePath path) => path.ToString();

    public static RelativePath Parse(string s, IFormatProvider? provider) => new(s);

    public static bool TryParse(string? s, IFormatProvider? provider, out RelativePath result)
    {
        result = s is null ? default : new RelativePath(s);
        return s is not null;
    }

    public override string ToString() => _value ?? string.Empty;
}

/// <summary>
/// A file extension in lower case with its leading dot, e.g. ".cs"; empty when there is none.
/// </summary>
public readonly record struct FileExtension
{
    private readonly string? _value;

    public FileExtension(string extension)
        => _value = string.IsNullOrEmpty(extension) ? string.Empty : "." + extension.TrimStart('.').ToLowerInvariant();

    public override string ToString() => _value ?? string.Empty;
}

public static class FileSystemPath
{
    /// <summary>
    /// Expands a leading "~" to the home folder and makes the path absolute.
    /// </summary>
    public static string Resolve(string path)
    {
        if (path == "~" || path.StartsWith("~/") || path.StartsWith("~\\"))
            path = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + path[1..];
        return (AbsolutePath)path;
    }
}
