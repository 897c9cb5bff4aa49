namespace Vortex.Modules.Identity.Domain;

public interface IUserRepository
{
    void Add(User user);
    Task<User?> GetByIdAsync(Guid id, CancellationToken cancellationToken);
    Task<User?> GetByUsernameAsync(string username, CancellationToken cancellationToken);
    /// <summary>
    /// Users whose username or display name contains q, in any case; a blank q matches everyone.
    /// </summary>
    Task<List<User>> SearchUsersAsync(string? q, CancellationToken cancellationToken);
}
