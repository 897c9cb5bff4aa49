/*
 * Registers the Identity module's services in the container. These are its database context, which
 * also serves as its unit of work, the user repository, the display-name provider the Chats module
 * reads, password hashing, the caller's identity, and the MediatR handlers in this assembly.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Vortex.Modules.Chats.Application.Abstractions;
using Vortex.Modules.Identity.Application.Abstractions;
using Vortex.Modules.Identity.Domain;
using Vortex.Modules.Identity.Infrastructure;
using Vortex.Modules.Identity.Infrastructure.Persistence;
using Vortex.Shared.Kernel;
using Vortex.SignalR.Security;

namespace Vortex.Host.Extensions;

public static class IdentityModuleExtensions
{
    public static IServiceCollection AddIdentityModule(this IServiceCollection services, IConfiguration configuration)
    {
        // Shares the "ConnectionStrings:Database" database with the Chats module.
        services.AddDbContext<IdentityDbContext>(options => options.UseNpgsql(configuration.GetConnectionString("Database")));
        // Resolving the same scoped IdentityDbContext means users staged by UserRepository.Add are
        // the ones SaveChangesAsync writes. A separate instance would save nothing.
        services.AddScoped<IIdentityUnitOfWork>(sp => sp.GetRequiredService<IdentityDbContext>());
        services.AddScoped<IUserRepository, UserRepository>();
        services.AddScoped<IUserDisplayNameProvider, UserDisplayNameProvider>();
        services.AddScoped<IPasswordHasher<User>, PasswordHasher<User>>();
        services.AddScoped<IUserContext, UserIdentifier>();
        // The host's handlers: register and log in.
        services.AddMediatR(config => config.RegisterServicesFromAssembly(typeof(IdentityModuleExtensions).Assembly));

        return services;
    }
}
