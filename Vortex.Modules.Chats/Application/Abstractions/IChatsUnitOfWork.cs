namespace Vortex.Modules.Chats.Application.Abstractions;

/// <summary>
/// Saves what the module's repositories changed in one go.
/// </summary>
public interface IChatsUnitOfWork
{
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}
