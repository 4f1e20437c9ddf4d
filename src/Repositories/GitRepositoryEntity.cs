/*
 * Mutable, change-notifying model of a repository. Every property setter goes through SetField,
 * which stores the value and raises PropertyChanged only when the value actually differs.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using EvraNix.FileSystem;
using EvraNix.Ide.Git;

namespace EvraNix.Ide.Repositories;

public class GitRepositoryEntity : INotifyPropertyChanged
{
    private GitRepositoryId _id;
    private string _name = string.Empty;
    private string _repositoryUrl = string.Empty;
    /// <summary>
    /// Stays null until a local path is assigned.
    /// </summary>
    private AbsolutePath? _localPath;
    /// <summary>
    /// Starts at GitRepoStatus's default value, not at the explicit NotCloned default used by the
    /// aggregate state.
    /// </summary>
    private GitRepoStatus _status;
    private string? _currentBranch;
    private string? _currentCommit;
    private DateTime? _lastPulledAt;
    private string? _errorMessage;
    private GitAuthType _authType;
    /// <summary>
    /// Holds the credential string as given; this class performs no encryption itself.
    /// </summary>
    private string? _encryptedCredentials;
    private bool _isDeleted;

    public GitRepositoryId Id
    {
        get => _id;
        set => SetField(ref _id, value);
    }

    public string Name
    {
        get => _name;
        set => SetField(ref _name, value);
    }

    public string RepositoryUrl
    {
        get => _repositoryUrl;
        set => SetField(ref _repositoryUrl, value);
    }

    public AbsolutePath? LocalPath
    {
        get => _localPath;
        set => SetField(ref _localPath, value);
    }

    public GitRepoStatus Status
    {
        get => _status;
        set => SetField(ref _status, value);
    }

    public string? CurrentBranch
    {
        get => _currentBranch;
        set => SetField(ref _currentBranch, value);
    }

    public string? CurrentCommit
    {
        get => _currentCommit;
        set => SetField(ref _currentCommit, value);
    }

    public DateTime? LastPulledAt
    {
        get => _lastPulledAt;
        set => SetField(ref _lastPulledAt, value);
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        set => SetField(ref _errorMessage, value);
    }

    public GitAuthType AuthType
    {
        get => _authType;
        set => SetField(ref _authType, value);
    }

    public string? EncryptedCredentials
    {
        get => _encryptedCredentials;
        set => SetField(ref _encryptedCredentials, value);
    }

    public bool IsDeleted
    {
        get => _isDeleted;
        set => SetField(ref _isDeleted, value);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName supplies the name of the calling property when no name is passed.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Compares values with the default equality comparer, so strings compare by content. Setting
    /// Name to "a" twice raises PropertyChanged once; the second call returns false.
    /// </summary>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        // The field is assigned before the event is raised, so handlers read the new value.
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
