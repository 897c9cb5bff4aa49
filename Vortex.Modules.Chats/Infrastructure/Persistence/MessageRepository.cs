/*
 * Queries messages with their media, reactions and read receipts, loaded through split queries,
 * and stages read receipts and reaction changes on the tracked context. None of its methods saves,
 * so callers must call the unit of work afterwards.
 */
using Microsoft.EntityFrameworkCore;
using Vortex.Modules.Chats.Domain;

namespace Vortex.Modules.Chats.Infrastructure.Persistence;

public sealed class MessageRepository(ChatsDbContext context) : IMessageRepository
{
    private IQueryable<Message> Messages =>
        context.Messages.Include(m => m.Media).Include(m => m.Reactions).Include(m => m.ReadBy).AsSplitQuery();

    public void Add(Message message) => context.Messages.Add(message);

    public Task<Message?> GetByIdAsync(Guid id, CancellationToken cancellationToken) =>
        Messages.FirstOrDefaultAsync(m => m.Id == id, cancellationToken);

    /// <summary>
    /// pageNumber counts from zero over messages ordered newest first, so pageSize 20 with
    /// pageNumber 2 skips 40 and returns the 41st to 60th newest.
    /// </summary>
    public Task<List<Message>> GetChatMessagesAsync(Guid chatId, int pageSize, int pageNumber, CancellationToken ct) =>
        Messages.Where(m => m.ChatId == chatId)
            .OrderByDescending(m => m.CreatedAt)
            .Skip(pageNumber * pageSize)
            .Take(pageSize)
            .ToListAsync(ct);

    /// <summary>
    /// Matching ignores case by lowering both sides. A null chatId searches every chat, and
    /// messages without content never match.
    /// </summary>
    public Task<List<Message>> SearchMessagesAsync(string query, Guid? chatId, CancellationToken cancellationToken) =>
        Messages.Where(m => (chatId == null || m.ChatId == chatId)
                            && m.Content != null && m.Content.ToLower().Contains(query.ToLower()))
            .OrderByDescending(m => m.CreatedAt)
            .ToListAsync(cancellationToken);

    public async Task AddReadReceiptsAsync(Guid userId, List<Guid> messageIds, CancellationToken cancellationToken)
    {
        var alreadyRead = await context.Set<ReadReceipt>()
            .Where(r => r.UserId == userId && messageIds.Contains(r.MessageId))
            .Select(r => r.MessageId)
            .ToListAsync(cancellationToken);
        // Except also drops repeated ids, so for a list of A, A, B where B was already read, one
        // receipt is added, for A.
        context.Set<ReadReceipt>().AddRange(messageIds.Except(alreadyRead).Select(id => new ReadReceipt(id, userId)));
    }

    public async Task<bool> AddReactionAsync(Guid messageId, Guid userId, string emoji, CancellationToken cancellationToken)
    {
        var message = await GetByIdAsync(messageId, cancellationToken);
        message?.AddReaction(userId, emoji);
        // This is false only when the message does not exist; handling of the reaction itself is
        // left to Message.AddReaction.
        return message != null;
    }

    public async Task<bool> RemoveReactionAsync(Guid messageId, Guid userId, string emoji, CancellationToken cancellationToken)
    {
        var message = await GetByIdAsync(messageId, cancellationToken);
        // This is false when the message is missing or when the user has no reaction with this
        // emoji.
        if (message == null || !message.Reactions.Any(r => r.UserId == userId && r.Emoji == emoji)) return false;
        message.RemoveReaction(userId, emoji);
        return true;
    }

    public Task<Message?> GetLastStoryMessageAsync(Guid chatId, Guid storyId, CancellationToken cancellationToken) =>
        Messages.Where(m => m.ChatId == chatId && m.StoryId == storyId)
            .OrderByDescending(m => m.CreatedAt)
            .FirstOrDefaultAsync(cancellationToken);
}
