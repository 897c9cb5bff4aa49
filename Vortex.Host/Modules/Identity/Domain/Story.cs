/*
 * Models a story that expires at a time fixed when it is created, together with its viewers,
 * reactions and replies. The id is made in Create, not by the database. The three collections are
 * backed by private lists and exposed only as read-only views. Viewers are added through
 * AddViewer, which stamps each with this story's id. Reactions and replies are separate entities
 * that point back by StoryId.
 */
using Vortex.Shared.Kernel;

namespace Vortex.Modules.Identity.Domain;

/// <summary>
/// A story is shown for 24 hours after it is created.
/// </summary>
public sealed class Story : Entity<Guid>
{
    public Guid UserId { get; private set; }
    public string Type { get; private set; }
    public string? MediaUrl { get; private set; }
    public string? Content { get; private set; }
    public string? BgColor { get; private set; }
    public DateTime CreatedAt { get; private set; }
    public DateTime ExpiresAt { get; private set; }

    /// <summary>
    /// AsReadOnly wraps the list, so callers see later additions but cannot add through these
    /// properties.
    /// </summary>
    public IReadOnlyCollection<StoryViewer> Viewers => _viewers.AsReadOnly();
    public IReadOnlyCollection<StoryReaction> Reactions => _reactions.AsReadOnly();
    public IReadOnlyCollection<StoryReply> Replies => _replies.AsReadOnly();

    private readonly List<StoryViewer> _viewers = new();
    private readonly List<StoryReaction> _reactions = new();
    private readonly List<StoryReply> _replies = new();

    private Story(Guid id, Guid userId, string type, string? mediaUrl, string? content, string? bgColor) : base(id)
    {
        UserId = userId;
        Type = type;
        MediaUrl = mediaUrl;
        Content = content;
        BgColor = bgColor;
        CreatedAt = DateTime.UtcNow;
        // ExpiresAt is derived once from CreatedAt and never moves. For example, a story created
        // at 10:00 UTC expires at 10:00 UTC the next day.
        ExpiresAt = CreatedAt.AddHours(24);
    }

    public static Story Create(Guid userId, string type, string? mediaUrl, string? content, string? bgColor) =>
        new(Guid.NewGuid(), userId, type, mediaUrl, content, bgColor);

    /// <summary>
    /// The viewer takes this story's Id, which is already set because Create made it. ViewedAt is
    /// the UTC time of this call.
    /// </summary>
    public void AddViewer(Guid userId) => _viewers.Add(new StoryViewer(Id, userId));
}

/// <summary>
/// One row per story and viewer.
/// </summary>
public sealed class StoryViewer
{
    public Guid StoryId { get; private set; }
    public Guid UserId { get; private set; }
    public DateTime ViewedAt { get; private set; }

    /// <summary>
    /// Being internal, this constructor is reachable only inside this assembly, for example from
    /// Story.AddViewer.
    /// </summary>
    internal StoryViewer(Guid storyId, Guid userId)
    {
        StoryId = storyId;
        UserId = userId;
        ViewedAt = DateTime.UtcNow;
    }
}

public sealed class StoryReaction : Entity<Guid>
{
    public Guid StoryId { get; private set; }
    public Guid UserId { get; private set; }
    public string Emoji { get; private set; }
    public DateTime CreatedAt { get; private set; }

    /// <summary>
    /// Each reaction gets a new id of its own, while the story and the user are kept only as ids.
    /// </summary>
    public StoryReaction(Guid storyId, Guid userId, string emoji) : base(Guid.NewGuid())
    {
        StoryId = storyId;
        UserId = userId;
        Emoji = emoji;
        CreatedAt = DateTime.UtcNow;
    }
}

public sealed class StoryReply : Entity<Guid>
{
    public Guid StoryId { get; private set; }
    public Guid UserId { get; private set; }
    public string Content { get; private set; }
    public DateTime CreatedAt { get; private set; }

    public StoryReply(Guid storyId, Guid userId, string content) : base(Guid.NewGuid())
    {
        StoryId = storyId;
        UserId = userId;
        Content = content;
        CreatedAt = DateTime.UtcNow;
    }
}
