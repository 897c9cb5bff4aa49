using Microsoft.EntityFrameworkCore;
using Vortex.Modules.Identity.Application.Abstractions;
using Vortex.Modules.Identity.Domain;

namespace Vortex.Modules.Identity.Infrastructure.Persistence;

public sealed class IdentityDbContext(DbContextOptions<IdentityDbContext> options) : DbContext(options), IIdentityUnitOfWork
{
    public DbSet<User> Users => Set<User>();
    public DbSet<Friendship> Friendships => Set<Friendship>();
    public DbSet<Story> Stories => Set<Story>();
    public DbSet<StoryReaction> StoryReactions => Set<StoryReaction>();
    public DbSet<StoryReply> StoryReplies => Set<StoryReply>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<User>(user =>
        {
            user.HasIndex(u => u.Username).IsUnique();
            // A date column takes a birthday whatever the DateTime's kind.
            user.Property(u => u.Birthday).HasColumnType("date");
        });

        // Ids are made by the domain, so a viewer added to a loaded story is inserted, not updated.
        modelBuilder.Entity<Story>(story =>
        {
            story.Property(s => s.Id).ValueGeneratedNever();
            story.HasMany(s => s.Viewers).WithOne().HasForeignKey(v => v.StoryId);
            story.HasMany(s => s.Reactions).WithOne().HasForeignKey(r => r.StoryId);
            story.HasMany(s => s.Replies).WithOne().HasForeignKey(r => r.StoryId);
        });
        modelBuilder.Entity<StoryViewer>().HasKey(v => new { v.StoryId, v.UserId });
    }
}
