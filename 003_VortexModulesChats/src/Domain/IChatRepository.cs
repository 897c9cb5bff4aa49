namespace Vortex.Modules.Chats.Domain;

public interface IChatRepository
{
    void Add(Chat chat);
    void Update(Chat chat);
    void Remove(Chat chat);
    Task<Chat?> GetByIdAsync(Guid id, CancellationToken cancellationToken);
    Task<Chat?> GetFavoritesAsync(Guid userId, CancellationToken cancellationToken);
    Task<List<Chat>> GetUserChatsAsync(Guid userId, CancellationToken cancellationToken);
}
