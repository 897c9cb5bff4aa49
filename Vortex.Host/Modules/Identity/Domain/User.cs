/*
 * Holds an account's login name, shown name, password hash, profile fields and story-view setting.
 * Each of these is changed only through the type's own methods.
 */
using Vortex.Shared.Kernel;

namespace Vortex.Modules.Identity.Domain;

public sealed class User : Entity<Guid>
{
    public string Username { get; private set; }
    public string DisplayName { get; private set; }
    /// <summary>
    /// Starts empty because Create takes no password. RegisterUserCommandHandler sets the hash
    /// right after creating the user.
    /// </summary>
    public string PasswordHash { get; private set; } = string.Empty;
    public string? Avatar { get; private set; }
    public string? Bio { get; private set; }
    public DateTime? Birthday { get; private set; }
    public DateTime CreatedAt { get; private set; }
    public bool HideStoryViews { get; private set; }

    private User(Guid id, string username, string displayName) : base(id)
    {
        Username = username;
        DisplayName = displayName;
        CreatedAt = DateTime.UtcNow;
    }

    public static User Create(string username, string displayName) => new(Guid.NewGuid(), username, displayName);

    public void SetPasswordHash(string passwordHash) => PasswordHash = passwordHash;

    /// <summary>
    /// All three fields are replaced together, so passing a null bio or birthday clears the stored
    /// value.
    /// </summary>
    public void UpdateProfile(string displayName, string? bio, DateTime? birthday)
    {
        DisplayName = displayName;
        Bio = bio;
        Birthday = birthday;
    }

    public void UpdateAvatar(string? avatarUrl) => Avatar = avatarUrl;

    public void UpdateSettings(bool hideStoryViews) => HideStoryViews = hideStoryViews;
}
