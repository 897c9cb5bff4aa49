using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Vortex.Modules.Chats.Domain;

public interface IMessageRepository
{
    void Add(Message message);
    /// <summary>
    /// Handlers treat null as an unknown id and skip it.
    /// </summary>
    Task<Message> GetByIdAsync(Guid id, CancellationToken cancellationToken);
    /// <summary>
    /// Pages a chat's messages by limit and offset.
    /// </summary>
    Task<List<Message>> GetChatMessagesAsync(Guid chatId, int limit, int offset, CancellationToken cancellationToken);
    /// <summary>
    /// A null chatId leaves the search unscoped to one chat.
    /// </summary>
    Task<List<Message>> SearchMessagesAsync(string query, Guid? chatId, CancellationToken cancellationToken);

    Task AddReadReceiptsAsync(Guid userId, List<Guid> messageIds, CancellationToken cancellationToken);
}
