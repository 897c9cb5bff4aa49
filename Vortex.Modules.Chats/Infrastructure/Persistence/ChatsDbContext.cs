/*
 * Maps chats and messages with keys made by the domain and serves as the module's unit of work.
 * SaveChangesAsync saves first, then takes the domain events of every tracked aggregate, clears
 * them and publishes each one through MediatR, so handlers run after the rows are stored.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Vortex.Modules.Chats.Application.Abstractions;
using Vortex.Modules.Chats.Domain;
using Vortex.Shared.Kernel;

namespace Vortex.Modules.Chats.Infrastructure.Persistence;

/// <summary>
/// After each save it publishes the domain events the saved aggregates raised, so their handlers
/// (new_message among them) see the stored rows.
/// </summary>
public sealed class ChatsDbContext(DbContextOptions<ChatsDbContext> options, IPublisher publisher)
    : DbContext(options), IChatsUnitOfWork
{
    public DbSet<Chat> Chats => Set<Chat>();
    public DbSet<Message> Messages => Set<Message>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Ids are made by the domain, so an entity added to a loaded aggregate is inserted, not
        // updated.
        modelBuilder.Entity<Chat>(chat =>
        {
            chat.Property(c => c.Id).ValueGeneratedNever();
            chat.HasMany(c => c.Members).WithOne().HasForeignKey(m => m.ChatId);
        });
        modelBuilder.Entity<ChatMember>().Property(m => m.Id).ValueGeneratedNever();

        modelBuilder.Entity<Message>(message =>
        {
            message.Property(m => m.Id).ValueGeneratedNever();
            message.HasIndex(m => m.ChatId);
            message.Ignore(m => m.DeletedByUsers);
            // DeletedByUsers is read through its private backing field, which holds the stored
            // list of user ids.
            message.Property<List<Guid>>("_deletedByUsers").HasColumnName("DeletedByUsers");
            message.HasMany(m => m.Media).WithOne().HasForeignKey(m => m.MessageId);
            message.HasMany(m => m.Reactions).WithOne().HasForeignKey(r => r.MessageId);
            message.HasMany(m => m.ReadBy).WithOne().HasForeignKey(r => r.MessageId);
        });
        modelBuilder.Entity<Media>().Property(m => m.Id).ValueGeneratedNever();
        modelBuilder.Entity<Reaction>().Property(r => r.Id).ValueGeneratedNever();
        modelBuilder.Entity<ReadReceipt>().Property(r => r.Id).ValueGeneratedNever();
    }

    public override async Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        // Aggregates are gathered before saving, because the save detaches a deleted entity and
        // its events would then no longer be reachable.
        var aggregates = ChangeTracker.Entries<AggregateRoot<Guid>>().Select(e => e.Entity).ToList();
        var result = await base.SaveChangesAsync(cancellationToken);

        var domainEvents = aggregates.SelectMany(a => a.GetDomainEvents()).ToList();
        // Events are cleared before any is published, so a handler that saves through this context
        // does not publish them again. If the save throws, nothing is published and the events
        // stay on the aggregates.
        aggregates.ForEach(a => a.ClearDomainEvents());
        foreach (var domainEvent in domainEvents)
        {
            await publisher.Publish(domainEvent, cancellationToken);
        }

        return result;
    }
}
