/*
 * Reads and adds users through the scoped IdentityDbContext. Add only stages the user, and nothing
 * is written until the unit of work saves.
 */
using Microsoft.EntityFrameworkCore;
using Vortex.Modules.Identity.Domain;

namespace Vortex.Modules.Identity.Infrastructure.Persistence;

public sealed class UserRepository(IdentityDbContext context) : IUserRepository
{
    public void Add(User user) => context.Users.Add(user);

    public Task<User?> GetByIdAsync(Guid id, CancellationToken cancellationToken) =>
        context.Users.FirstOrDefaultAsync(u => u.Id == id, cancellationToken);

    public Task<User?> GetByUsernameAsync(string username, CancellationToken cancellationToken) =>
        context.Users.FirstOrDefaultAsync(u => u.Username == username, cancellationToken);

    public Task<List<User>> SearchUsersAsync(string? q, CancellationToken cancellationToken)
    {
        // For example, q "  Ann " becomes "ann" and matches the display name "Joanne". A null or
        // blank q becomes "", which every name contains, so every user is returned. Results are
        // ordered by username.
        var query = (q ?? string.Empty).Trim().ToLower();
        return context.Users
            .Where(u => u.Username.ToLower().Contains(query) || u.DisplayName.ToLower().Contains(query))
            .OrderBy(u => u.Username)
            .ToListAsync(cancellationToken);
    }
}
