/*
 * Registers the chats module's services: a scoped PostgreSQL database context, a unit-of-work
 * alias for it, the chat and message repositories, and MediatR handlers.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Vortex.Modules.Chats.Application.Abstractions;
using Vortex.Modules.Chats.Domain;
using Vortex.Modules.Chats.Infrastructure.Persistence;

namespace Vortex.Modules.Chats;

public static class DependencyInjection
{
    public static IServiceCollection AddChatsModule(this IServiceCollection services, IConfiguration configuration)
    {
        var connectionString = configuration.GetConnectionString("Database");

        services.AddDbContext<ChatsDbContext>(options =>
            options.UseNpgsql(connectionString),
            ServiceLifetime.Scoped,  // context lifetime
            ServiceLifetime.Scoped); // options lifetime

        // Resolves the unit of work to the scoped context itself, so one scope gets a single
        // shared instance.
        services.AddScoped<IChatsUnitOfWork>(sp => sp.GetRequiredService<ChatsDbContext>());
        services.AddScoped<IChatRepository, ChatRepository>();
        services.AddScoped<IMessageRepository, MessageRepository>();
        // Scans this assembly, so new handlers in the module need no separate registration.
        services.AddMediatR(config => config.RegisterServicesFromAssembly(typeof(DependencyInjection).Assembly));

        return services;
    }
}
