/*
 * Commits pending Identity changes; IdentityDbContext implements it.
 */
namespace Vortex.Modules.Identity.Application.Abstractions;

public interface IIdentityUnitOfWork
{
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}
