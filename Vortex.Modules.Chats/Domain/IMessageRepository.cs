/*
 * Declares the storage contract for chat messages: adding and fetching single messages, paging and
 * searching them, recording read receipts, adding and removing reactions, and finding the latest
 * message tied to a story in a chat.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Vortex.Modules.Chats.Domain;

public interface IMessageRepository
{
    /// <summary>
    /// Add is the only synchronous member and the only one without a cancellation token.
    /// </summary>
    void Add(Message message);
    Task<Message?> GetByIdAsync(Guid id, CancellationToken cancellationToken);
    /// <summary>
    /// Pages a chat's messages newest first; pageNumber counts from 0.
    /// </summary>
    Task<List<Message>> GetChatMessagesAsync(Guid chatId, int pageSize, int pageNumber, CancellationToken ct);
    /// <summary>
    /// chatId is nullable, so callers may search without naming a chat.
    /// </summary>
    Task<List<Message>> SearchMessagesAsync(string query, Guid? chatId, CancellationToken cancellationToken);
    /// <summary>
    /// One user and a list of message IDs go in together, so many messages are marked read in one
    /// call.
    /// </summary>
    Task AddReadReceiptsAsync(Guid userId, List<Guid> messageIds, CancellationToken cancellationToken);
    Task<bool> AddReactionAsync(Guid messageId, Guid userId, string emoji, CancellationToken cancellationToken);
    Task<bool> RemoveReactionAsync(Guid messageId, Guid userId, string emoji, CancellationToken cancellationToken);
    Task<Message?> GetLastStoryMessageAsync(Guid chatId, Guid storyId, CancellationToken cancellationToken);
}
