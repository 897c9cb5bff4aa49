/*
 * Models a chat message aggregate with its attachments, reactions, read receipts and per-user
 * hiding. Message.Create's constructor stamps a UTC time and raises MessageSentDomainEvent with
 * the content at that moment. Attachments are added afterwards with AddMedia, so the event does
 * not carry them. Deleting for everyone clears content, media and reactions, while DeleteForUser
 * only records a user id.
 */
using Vortex.Shared.Kernel;

namespace Vortex.Modules.Chats.Domain;

public sealed class Message : AggregateRoot<Guid>
{
    public Guid ChatId { get; private set; }
    public Guid SenderId { get; private set; }
    public string? Content { get; private set; }
    public string Type { get; private set; } = default!;
    
    public Guid? ReplyToId { get; private set; }
    public string? Quote { get; private set; }
    
    public bool IsEdited { get; private set; }
    public bool IsDeleted { get; private set; }

    public Guid? ForwardedFromId { get; private set; }

    public Guid? StoryId { get; private set; }
    public string? StoryMediaUrl { get; private set; }
    public string? StoryMediaType { get; private set; }
    
    public IReadOnlyCollection<Media> Media => _media.AsReadOnly();
    public IReadOnlyCollection<ReadReceipt> ReadBy => _readBy.AsReadOnly();

    private readonly List<Media> _media = new List<Media>();
    private readonly List<ReadReceipt> _readBy = new List<ReadReceipt>();
    
    public DateTime CreatedAt { get; private set; }

    public IReadOnlyCollection<Guid> DeletedByUsers => _deletedByUsers.AsReadOnly();
    private readonly List<Guid> _deletedByUsers = new List<Guid>();
    // EF Core: loading a stored message raises no event.
    private Message() : base(Guid.Empty) { }

    private Message(Guid id, Guid chatId, Guid senderId, string? content, string type, Guid? replyToId = null, string? quote = null, Guid? forwardedFromId = null, Guid? storyId = null, string? storyMediaUrl = null, string? storyMediaType = null) : base(id)
    {
        ChatId = chatId;
        SenderId = senderId;
        Content = content;
        Type = type;
        ReplyToId = replyToId;
        Quote = quote;
        ForwardedFromId = forwardedFromId;
        StoryId = storyId;
        StoryMediaUrl = storyMediaUrl;
        StoryMediaType = storyMediaType;
        CreatedAt = DateTime.UtcNow;
        
        // Id is already set by base(id) at this point, so the event carries the new message's id;
        // content is captured before any media is added.
        RaiseDomainEvent(new MessageSentDomainEvent(Id, ChatId, SenderId, Content));
    }

    /// <summary>
    /// Always generates a new Guid, and through the constructor always raises the sent event.
    /// </summary>
    public static Message Create(Guid chatId, Guid senderId, string? content, string type, Guid? replyToId = null, string? quote = null, Guid? forwardedFromId = null, Guid? storyId = null, string? storyMediaUrl = null, string? storyMediaType = null)
    {
        return new Message(Guid.NewGuid(), chatId, senderId, content, type, replyToId, quote, forwardedFromId, storyId, storyMediaUrl, storyMediaType);
    }

    public void AddMedia(string type, string url, string? filename, long? size)
    {
        _media.Add(new Media(Id, type, url, filename, size));
    }

    private readonly List<Reaction> _reactions = new List<Reaction>();
    public IReadOnlyCollection<Reaction> Reactions => _reactions.AsReadOnly();

    /// <summary>
    /// Deduplicates on the (userId, emoji) pair, so one user may hold several different emoji on a
    /// message but never the same one twice.
    /// </summary>
    public void AddReaction(Guid userId, string emoji)
    {
        var existing = _reactions.Find(r => r.UserId == userId && r.Emoji == emoji);
        if (existing == null)
        {
            _reactions.Add(new Reaction(Id, userId, emoji));
        }
    }

    /// <summary>
    /// No-op when that user has not reacted with that emoji.
    /// </summary>
    public void RemoveReaction(Guid userId, string emoji)
    {
        var existing = _reactions.Find(r => r.UserId == userId && r.Emoji == emoji);
        if (existing != null)
        {
            _reactions.Remove(existing);
        }
    }

    /// <summary>
    /// Replaces content and marks the message edited; media and reactions are kept.
    /// </summary>
    public void Edit(string newContent)
    {
        Content = newContent;
        IsEdited = true;
    }

    /// <summary>
    /// Soft delete for everyone: the object keeps IsDeleted set and Content null, while read
    /// receipts, DeletedByUsers and IsEdited are left unchanged.
    /// </summary>
    public void Delete()
    {
        Content = null;
        IsDeleted = true;
        _media.Clear();
        _reactions.Clear();
    }

    /// <summary>
    /// Hides the message for one user only; repeated calls keep a single entry.
    /// </summary>
    public void DeleteForUser(Guid userId)
    {
        if (!_deletedByUsers.Contains(userId))
        {
            _deletedByUsers.Add(userId);
        }
    }
}

public sealed class Reaction : Entity<Guid>
{
    public Guid MessageId { get; private set; }
    public Guid UserId { get; private set; }
    public string Emoji { get; private set; } = default!;

    internal Reaction(Guid messageId, Guid userId, string emoji) : base(Guid.NewGuid())
    {
        MessageId = messageId;
        UserId = userId;
        Emoji = emoji;
    }

    /// <summary>
    /// Fills Emoji with an empty string so the non-nullable property is not null before values are
    /// loaded.
    /// </summary>
    private Reaction() : base(Guid.Empty) { Emoji = string.Empty; }
}

public sealed class Media : Entity<Guid>
{
    public Guid MessageId { get; private set; }
    public string Type { get; private set; } = default!;
    public string Url { get; private set; } = default!;
    public string? Filename { get; private set; }
    public long? Size { get; private set; }

    /// <summary>
    /// Message.AddMedia passes the owning message's Id; the attachment itself gets a fresh Guid.
    /// </summary>
    internal Media(Guid messageId, string type, string url, string? filename, long? size) : base(Guid.NewGuid())
    {
        MessageId = messageId;
        Type = type;
        Url = url;
        Filename = filename;
        Size = size;
    }

    private Media() : base(Guid.Empty) { Type = string.Empty; Url = string.Empty; }
}

public sealed class ReadReceipt : Entity<Guid>
{
    public Guid MessageId { get; private set; }
    public Guid UserId { get; private set; }
    public DateTime ReadAt { get; private set; }

    // EF Core constructor
    private ReadReceipt() : base(Guid.Empty) { }

    /// <summary>
    /// Stamps ReadAt with the current UTC time; unlike the Media and Reaction constructors, this
    /// one is public.
    /// </summary>
    public ReadReceipt(Guid messageId, Guid userId) : base(Guid.NewGuid())
    {
        MessageId = messageId;
        UserId = userId;
        ReadAt = DateTime.UtcNow;
    }
}
