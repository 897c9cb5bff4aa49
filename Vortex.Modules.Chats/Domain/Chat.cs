/*
 * Models a chat aggregate and its membership. Each factory builds a chat with a fresh id and UTC
 * creation time, then raises ChatCreatedDomainEvent. Members are added through the aggregate, so
 * each user appears once and each addition raises ChatMemberAddedDomainEvent. ChatMember rows
 * carry the chat id, a role and per-member flags.
 */
using Vortex.Shared.Kernel;

namespace Vortex.Modules.Chats.Domain;

public sealed class Chat : AggregateRoot<Guid>
{
    public ChatType Type { get; private set; } = default!;
    public string? Name { get; private set; }
    public string? Avatar { get; private set; }
    public string? Description { get; private set; }

    public DateTime CreatedAt { get; private set; }

    /// <summary>
    /// Read-only view over _members; outside code changes membership through AddMember and
    /// RemoveMember.
    /// </summary>
    public IReadOnlyCollection<ChatMember> Members => _members.AsReadOnly();

    private readonly List<ChatMember> _members = new List<ChatMember>();

    private Chat(Guid id, ChatType type, string? name, string? avatar) : base(id)
    {
        Type = type;
        Name = name;
        Avatar = avatar;
        CreatedAt = DateTime.UtcNow;
    }

    public static Chat CreatePersonal()
    {
        var chat = new Chat(Guid.NewGuid(), ChatType.Personal, null, null);
        chat.RaiseDomainEvent(new ChatCreatedDomainEvent(chat));
        return chat;
    }

    public static Chat CreateGroup(string name, string? avatar = null)
    {
        var chat = new Chat(Guid.NewGuid(), ChatType.Group, name, avatar);
        chat.RaiseDomainEvent(new ChatCreatedDomainEvent(chat));
        return chat;
    }

    /// <summary>
    /// Unlike CreatePersonal and CreateGroup, this takes the type from the caller and also sets
    /// Description, which the object initializer assigns after the constructor has run.
    /// </summary>
    public static Chat Create(string? name, ChatType type, string? avatar = null, string? description = null)
    {
        var chat = new Chat(Guid.NewGuid(), type, name, avatar) { Description = description };
        chat.RaiseDomainEvent(new ChatCreatedDomainEvent(chat));
        return chat;
    }

    /// <summary>
    /// Idempotent per user: a second call for the same userId keeps the first member and its role
    /// and raises no second event.
    /// </summary>
    public void AddMember(Guid userId, string role = ChatRole.Member)
    {
        if (_members.Any(m => m.UserId == userId)) return;
        
        _members.Add(new ChatMember(Id, userId, role));
        RaiseDomainEvent(new ChatMemberAddedDomainEvent(Id, userId));
    }

    /// <summary>
    /// An unknown userId is ignored, and removal raises no domain event.
    /// </summary>
    public void RemoveMember(Guid userId)
    {
        var member = _members.FirstOrDefault(m => m.UserId == userId);
        if (member is not null)
        {
            _members.Remove(member);
        }
    }

    public void UpdateName(string name) => Name = name;
    public void UpdateDescription(string description) => Description = description;
    public void UpdateAvatar(string? avatarUrl) => Avatar = avatarUrl;
}

public sealed class ChatMember : Entity<Guid>
{
    public Guid ChatId { get; private set; }
    public Guid UserId { get; private set; }
    public string Role { get; private set; }
    public DateTime JoinedAt { get; private set; }
    public bool IsPinned { get; private set; }
    public bool IsMuted { get; private set; }

    private ChatMember() : base(Guid.Empty) { Role = ChatRole.Member; } // EF Core

    /// <summary>
    /// Assembly-internal constructor; Chat.AddMember passes the aggregate's own Id as chatId.
    /// </summary>
    internal ChatMember(Guid chatId, Guid userId, string role) : base(Guid.NewGuid())
    {
        ChatId = chatId;
        UserId = userId;
        Role = role;
        JoinedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Flips the flag, so two calls restore the original state.
    /// </summary>
    public void TogglePin() => IsPinned = !IsPinned;
}
