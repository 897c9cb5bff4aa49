using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Vortex.Modules.Chats.Infrastructure.Persistence;
using Vortex.Modules.Identity.Infrastructure.Persistence;

namespace Vortex.Host.Extensions;

public static class DatabaseExtensions
{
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
