/*
 * Models one file or folder of a working copy as a bindable tree node. Name, Status and
 * ChildrenLoaded go through SetField, which raises PropertyChanged only when the value changes.
 * Nodes link down through Children and up through Parent, and FindByPath searches only the loaded
 * part of the tree.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using EvraNix.Ide.Git;
using EvraNix.Observable;

namespace EvraNix.Ide.Repositories;

/// <summary>
/// One file or folder of a working copy's tree in <see cref="RepositoryIo"/>.
/// </summary>
public class FileNode : INotifyPropertyChanged
{
    private string _name = string.Empty;
    private GitFileStatus _status;
    private bool _childrenLoaded;

    public string Name
    {
        get => _name;
        set => SetField(ref _name, value);
    }

    /// <summary>'/'-separated path from the repository root.</summary>
    public string RelativePath { get; init; } = string.Empty;

    public bool IsDirectory { get; init; }

    public GitFileStatus Status
    {
        get => _status;
        set => SetField(ref _status, value);
    }

    public bool ChildrenLoaded
    {
        get => _childrenLoaded;
        set => SetField(ref _childrenLoaded, value);
    }

    /// <summary>
    /// Kept out of JSON because Children already hold this node's descendants, and following Parent
    /// from them would loop back up the tree.
    /// </summary>
    [JsonIgnore]
    public FileNode? Parent { get; init; }

    public ObservableCollection<FileNode> Children { get; } = new();

    /// <summary>
    /// This node or the loaded descendant at the given path; null when none is loaded there.
    /// </summary>
    public FileNode? FindByPath(string relativePath)
    {
        if (RelativePath == relativePath)
            return this;
        // Appending "/" compares whole segments: a node at "src" searches its children for
        // "src/a.cs" but not for "srcx/a.cs", which skips every other branch.
        if (!relativePath.StartsWith(RelativePath + "/", StringComparison.Ordinal))
            return null;
        return Children.Select(c => c.FindByPath(relativePath)).FirstOrDefault(n => n != null);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // An equal value returns false without raising PropertyChanged, so bound views are not
        // refreshed needlessly.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
