/*
 * Models a friend request between two users that starts Pending with a UTC creation time and is
 * moved to Accepted or Declined.
 */
using Vortex.Shared.Kernel;

namespace Vortex.Modules.Identity.Domain;

public enum FriendshipStatus
{
    /// <summary>
    /// EF Core stores an enum as its number by default, so these values must not change once rows
    /// exist.
    /// </summary>
    Pending = 0,
    Accepted = 1,
    Declined = 2
}

/// <summary>
/// UserId sent the request and FriendId received it.
/// </summary>
public sealed class Friendship : Entity<Guid>
{
    public Guid UserId { get; private set; }
    public Guid FriendId { get; private set; }
    public FriendshipStatus Status { get; private set; }
    public DateTime CreatedAt { get; private set; }

    private Friendship(Guid id, Guid userId, Guid friendId) : base(id)
    {
        UserId = userId;
        FriendId = friendId;
        Status = FriendshipStatus.Pending;
        CreatedAt = DateTime.UtcNow;
    }

    public static Friendship Create(Guid userId, Guid friendId) => new(Guid.NewGuid(), userId, friendId);

    /// <summary>
    /// Accept and Decline set the status from any state; neither checks the current one.
    /// </summary>
    public void Accept() => Status = FriendshipStatus.Accepted;

    public void Decline() => Status = FriendshipStatus.Declined;
}
