/*
 * Carries out five file and directory commands on a repository's working tree and records each one
 * as an event on that repository's stream. Each Handle method checks that the path exists (or does
 * not), changes the disk through the file-system service, and then appends an event stamped with
 * UTC time. The explicit Execute members adapt each Handle to the handler interface, and the
 * untyped Execute picks one of them by command type. RegisterHandlers puts the class into
 * dependency injection and wraps every command interface in an attribute validator.
 */
using MicroPlumberd;
using MicroPlumberd.Services;
using Microsoft.Extensions.DependencyInjection;
using EvraNix.Ide.Git;

namespace EvraNix.Ide.Repositories;

[CommandHandler]
public class IoCommandHandler(IPlumberInstance plumber, IGitFileSystem fs) : IServiceTypeRegister,
    ICommandHandler<GitRepositoryId, AddFile>,
    ICommandHandler<GitRepositoryId, AddDirectory>,
    ICommandHandler<GitRepositoryId, DeleteFile>,
    ICommandHandler<GitRepositoryId, DeleteDirectory>,
    ICommandHandler<GitRepositoryId, RenameFileOrDirectory>
{
    /// <summary>
    /// Refuses to overwrite an existing file. It creates any missing parent folders before writing,
    /// so a nested path such as "a/b/c.txt" works even when "a/b" is new.
    /// </summary>
    public async Task Handle(GitRepositoryId id, AddFile cmd)
    {
        var path = new GitPath(id, cmd.RelativePath);

        if (fs.FileExists(path))
        {
            throw new InvalidOperationException($"File already exists: {cmd.RelativePath}");
        }

        fs.EnsureParentDirectory(path);
        // A null InitialContent gives an empty file rather than failing.
        await fs.WriteAllTextAsync(path, cmd.InitialContent ?? string.Empty);

        var evt = new FileAdded
        {
            RepositoryId = id,
            RelativePath = cmd.RelativePath,
            AddedAt = DateTime.UtcNow
        };

        // The event is appended only after the disk write returns. If the write throws, no event
        // is recorded.
        await plumber.AppendEvent(evt, id);
    }

    public async Task Handle(GitRepositoryId id, AddDirectory cmd)
    {
        var path = new GitPath(id, cmd.RelativePath);

        if (fs.DirectoryExists(path))
        {
            throw new InvalidOperationException($"Directory already exists: {cmd.RelativePath}");
        }

        // The existence check above looks only for a directory at this path.
        fs.CreateDirectory(path);

        var evt = new DirectoryAdded
        {
            RepositoryId = id,
            RelativePath = cmd.RelativePath,
            AddedAt = DateTime.UtcNow
        };

        await plumber.AppendEvent(evt, id);
    }

    public async Task Handle(GitRepositoryId id, DeleteFile cmd)
    {
        var path = new GitPath(id, cmd.RelativePath);

        if (!fs.FileExists(path))
        {
            // The relative path is passed as the exception's file name, so callers can read it
            // without parsing the message.
            throw new FileNotFoundException($"File not found: {cmd.RelativePath}", cmd.RelativePath);
        }

        fs.DeleteFile(path);

        var evt = new FileDeleted
        {
            RepositoryId = id,
            RelativePath = cmd.RelativePath,
            DeletedAt = DateTime.UtcNow
        };

        await plumber.AppendEvent(evt, id);
    }

    public async Task Handle(GitRepositoryId id, DeleteDirectory cmd)
    {
        var path = new GitPath(id, cmd.RelativePath);

        if (!fs.DirectoryExists(path))
        {
            throw new DirectoryNotFoundException($"Directory not found: {cmd.RelativePath}");
        }

        // Recursive deletion removes the directory together with everything inside it, so
        // non-empty directories can be deleted.
        fs.DeleteDirectory(path, recursive: true);

        var evt = new DirectoryDeleted
        {
            RepositoryId = id,
            RelativePath = cmd.RelativePath,
            DeletedAt = DateTime.UtcNow
        };

        await plumber.AppendEvent(evt, id);
    }

    public async Task Handle(GitRepositoryId id, RenameFileOrDirectory cmd)
    {
        var oldPath = new GitPath(id, cmd.OldRelativePath);
        var newPath = new GitPath(id, cmd.NewRelativePath);

        // The target is checked as both a file and a directory, so a rename never lands on
        // anything already present. This check runs before the source is examined. A missing
        // source with an occupied target therefore reports the target error.
        if (fs.FileExists(newPath) || fs.DirectoryExists(newPath))
        {
            throw new InvalidOperationException($"Target already exists: {cmd.NewRelativePath}");
        }

        // The disk decides which kind of move to use. A file at the old path wins over a
        // directory, and if neither exists the command fails and no event is appended.
        if (fs.FileExists(oldPath))
        {
            fs.MoveFile(oldPath, newPath);
        }
        else if (fs.DirectoryExists(oldPath))
        {
            fs.MoveDirectory(oldPath, newPath);
        }
        else
        {
            throw new FileNotFoundException($"Source not found: {cmd.OldRelativePath}", cmd.OldRelativePath);
        }

        // The event records both paths but not whether a file or a directory was moved.
        var evt = new FileOrDirectoryRenamed
        {
            RepositoryId = id,
            OldRelativePath = cmd.OldRelativePath,
            NewRelativePath = cmd.NewRelativePath,
            RenamedAt = DateTime.UtcNow
        };

        await plumber.AppendEvent(evt, id);
    }

    /// <summary>
    /// These commands produce no result, so each adapter returns null. Exceptions from Handle pass
    /// through unchanged.
    /// </summary>
    async Task<object?> ICommandHandler<GitRepositoryId, AddFile>.Execute(GitRepositoryId id, AddFile cmd)
    {
        await Handle(id, cmd);
        return null;
    }

    async Task<object?> ICommandHandler<GitRepositoryId, AddDirectory>.Execute(GitRepositoryId id, AddDirectory cmd)
    {
        await Handle(id, cmd);
        return null;
    }

    async Task<object?> ICommandHandler<GitRepositoryId, DeleteFile>.Execute(GitRepositoryId id, DeleteFile cmd)
    {
        await Handle(id, cmd);
        return null;
    }

    async Task<object?> ICommandHandler<GitRepositoryId, DeleteDirectory>.Execute(GitRepositoryId id, DeleteDirectory cmd)
    {
        await Handle(id, cmd);
        return null;
    }

    async Task<object?> ICommandHandler<GitRepositoryId, RenameFileOrDirectory>.Execute(GitRepositoryId id, RenameFileOrDirectory cmd)
    {
        await Handle(id, cmd);
        return null;
    }

    /// <summary>
    /// Untyped entry point that routes each command through the single-type handler interface for
    /// its type, passing the string id. A command of any other type yields null instead of an
    /// exception.
    /// </summary>
    public async Task<object?> Execute(string id, object command)
    {
        return command switch
        {
            AddFile c => await ((ICommandHandler<AddFile>)this).Execute(id, c),
            AddDirectory c => await ((ICommandHandler<AddDirectory>)this).Execute(id, c),
            DeleteFile c => await ((ICommandHandler<DeleteFile>)this).Execute(id, c),
            DeleteDirectory c => await ((ICommandHandler<DeleteDirectory>)this).Execute(id, c),
            RenameFileOrDirectory c => await ((ICommandHandler<RenameFileOrDirectory>)this).Execute(id, c),
            _ => null
        };
    }

    /// <summary>
    /// These five types are exposed as CommandTypes. The return and fault lists are empty because
    /// no command here has a result or a declared fault.
    /// </summary>
    private static readonly Type[] _commandTypes =
        [typeof(AddFile), typeof(AddDirectory), typeof(DeleteFile), typeof(DeleteDirectory), typeof(RenameFileOrDirectory)];

    private static readonly Type[] _returnTypes = [];
    private static readonly Type[] _faultTypes = [];

    static IServiceCollection IServiceTypeRegister.RegisterHandlers(IServiceCollection services, bool scoped)
    {
        // In scoped mode each of the five interfaces gets its own registration of the class. A
        // scope therefore builds a separate handler for each interface it resolves, and each one
        // is wrapped by the validator.
        if (scoped)
        {
            services.AddScoped<ICommandHandler<AddFile>, IoCommandHandler>()
                .Decorate<ICommandHandler<AddFile>, CommandHandlerAttributeValidator<AddFile>>();
            services.AddScoped<ICommandHandler<AddDirectory>, IoCommandHandler>()
                .Decorate<ICommandHandler<AddDirectory>, CommandHandlerAttributeValidator<AddDirectory>>();
            services.AddScoped<ICommandHandler<DeleteFile>, IoCommandHandler>()
                .Decorate<ICommandHandler<DeleteFile>, CommandHandlerAttributeValidator<DeleteFile>>();
            services.AddScoped<ICommandHandler<DeleteDirectory>, IoCommandHandler>()
                .Decorate<ICommandHandler<DeleteDirectory>, CommandHandlerAttributeValidator<DeleteDirectory>>();
            services.AddScoped<ICommandHandler<RenameFileOrDirectory>, IoCommandHandler>()
                .Decorate<ICommandHandler<RenameFileOrDirectory>, CommandHandlerAttributeValidator<RenameFileOrDirectory>>();
        }
        else
        {
            // In singleton mode one shared instance is registered first. The five interfaces
            // resolve to that instance, and each is then decorated with its validator.
            services.AddSingleton<IoCommandHandler>();
            services.AddSingleton<ICommandHandler<AddFile>>(sp => sp.GetRequiredService<IoCommandHandler>());
            services.Decorate<ICommandHandler<AddFile>, CommandHandlerAttributeValidator<AddFile>>();
            services.AddSingleton<ICommandHandler<AddDirectory>>(sp => sp.GetRequiredService<IoCommandHandler>());
            services.Decorate<ICommandHandler<AddDirectory>, CommandHandlerAttributeValidator<AddDirectory>>();
            services.AddSingleton<ICommandHandler<DeleteFile>>(sp => sp.GetRequiredService<IoCommandHandler>());
            services.Decorate<ICommandHandler<DeleteFile>, CommandHandlerAttributeValidator<DeleteFile>>();
            services.AddSingleton<ICommandHandler<DeleteDirectory>>(sp => sp.GetRequiredService<IoCommandHandler>());
            services.Decorate<ICommandHandler<DeleteDirectory>, CommandHandlerAttributeValidator<DeleteDirectory>>();
            services.AddSingleton<ICommandHandler<RenameFileOrDirectory>>(sp => sp.GetRequiredService<IoCommandHandler>());
            services.Decorate<ICommandHandler<RenameFileOrDirectory>, CommandHandlerAttributeValidator<RenameFileOrDirectory>>();
        }
        // Returned so that registrations can be chained.
        return services;
    }

    static IEnumerable<Type> IServiceTypeRegister.CommandTypes => _commandTypes;
    static IEnumerable<Type> IServiceTypeRegister.ReturnTypes => _returnTypes;
    static IEnumerable<Type> IServiceTypeRegister.FaultTypes => _faultTypes;
}
