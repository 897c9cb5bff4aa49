using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Vortex.Modules.Chats.Infrastructure.Persistence;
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
        services.AddScoped<IIdentityUnitOfWork>(sp => sp.GetRequiredService<IdentityDbContext>());
        services.AddScoped<IUserRepository, UserRepository>();
        services.AddScoped<IUserDisplayNameProvider, UserDisplayNameProvider>();
        services.AddScoped<IPasswordHasher<User>, PasswordHasher<User>>();
        services.AddScoped<IUserContext, UserIdentifier>();
        // The host's handlers: register and log in.
        services.AddMediatR(config => config.RegisterServicesFromAssembly(typeof(IdentityModuleExtensions).Assembly));

        return services;
    }

    /// <summary>
    /// Creates the database and each context's tables when they are missing. Both contexts share
    /// one database, where EnsureCreated would create only the first context's tables.
    /// </summary>
    public static async Task EnsureTablesCreatedAsync(this IServiceProvider services)
    {
        using var scope = services.CreateScope();
        DbContext[] contexts = [scope.ServiceProvider.GetRequiredService<IdentityDbContext>(), scope.ServiceProvider.GetRequiredService<ChatsDbContext>()];
        foreach (var context in contexts)
        {
            var creator = context.GetService<IRelationalDatabaseCreator>();
            if (!await creator.ExistsAsync()) await creator.CreateAsync();

            var table = context.Model.GetEntityTypes().First().GetTableName();
            var exists = await context.Database
                .SqlQuery<bool>($"SELECT EXISTS (SELECT 1 FROM information_schema.tables WHERE table_name = {table}) AS \"Value\"")
                .SingleAsync();
            if (!exists) await creator.CreateTablesAsync();
        }
    }
}
