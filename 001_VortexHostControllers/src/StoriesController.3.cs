using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Vortex.Modules.Chats.Infrastructure.SignalR;
using Vortex.Modules.Identity.Domain;
using Vortex.Modules.Identity.Infrastructure.Persistence;
using Vortex.Shared.Kernel;

namespace Vortex.Host.Controllers;

[ApiController]
[Route("api/stories")]
[Authorize]
public sealed class StoriesController : ControllerBase
{
    private readonly IdentityDbContext _context;
    private readonly IUserContext _userContext;
    private readonly IUserRepository _userRepository;
    private readonly IHubContext<ChatHub> _hubContext;

    public StoriesController(
        IdentityDbContext context,
        IUserContext userContext,
        IUserRepository userRepository,
        IHubContext<ChatHub> hubContext)
    {
        _context = context;
        _userContext = userContext;
        _userRepository = userRepository;
        _hubContext = hubContext;
    }

    /// <summary>
    /// Get stories from friends and self
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetStories(CancellationToken ct)
    {
        var currentUserId = _userContext.UserId;

        // Get friends
        var friendships = await _context.Set<Friendship>()
            .Where(f => f.Status == FriendshipStatus.Accepted && 
                       (f.UserId == currentUserId || f.FriendId == currentUserId))
            .ToListAsync(ct);

        // Friendship rows are stored one way, so the other side is picked whichever column holds
        // the current user.
        var friendIds = friendships
            .Select(f => f.UserId == currentUserId ? f.FriendId : f.UserId)
            .ToList();

        // Add self
        friendIds.Add(currentUserId);

        // Get active stories (not expired)
        var stories = await _context.Stories
            .Include(s => s.Viewers)
            .Where(s => s.ExpiresAt > DateTime.UtcNow && friendIds.Contains(s.UserId))
            .OrderByDescending(s => s.CreatedAt)
            .ToListAsync(ct);

        // Prepare response to match FE's FriendStories structure
        var groups = stories.GroupBy(s => s.UserId).ToList();
        var result = new List<object>();
        var userIds = groups.Select(g => g.Key).ToList();
        // Values are stored as dynamic so the anonymous projection below binds members at runtime;
        // a missing member surfaces only as a runtime binder error.
        var userMap = new Dictionary<Guid, dynamic>();
        
        // One repository call per author; with 20 authors this is 20 sequential lookups after the
        // story query.
        foreach (var uid in userIds) {
            var u = await _userRepository.GetByIdAsync(uid, ct);
            if (u != null) userMap[uid] = u;
        }

        foreach (var group in groups)
        {
            // A story whose author can no longer be loaded is dropped from the response rather
            // than returned without a user block.
            if (!userMap.TryGetValue(group.Key, out var user)) continue;
            
            result.Add(new
            {
                user = new
                {
                    id = user.Id,
                    username = user.Username,
                    displayName = user.DisplayName,
                    avatar = user.Avatar
                },
                stories = group.Select(s => new
                {
                    id = s.Id,
                    type = s.Type,
                    mediaUrl = s.MediaUrl,
                    content = s.Content,
                    bgColor = s.BgColor,
                    createdAt = s.CreatedAt,
                    expiresAt = s.ExpiresAt,
                    viewerCount = s.Viewers.Count,
                    isViewedByUser = s.Viewers.Any(v => v.UserId == currentUserId)
                }).OrderBy(s => s.createdAt).ToList(),
                hasUnviewed = group.Any(s => !s.Viewers.Any(v => v.UserId == currentUserId))
            });
        }

        // Sort: self first if has stories
        var finalResult = result.OrderBy(r => (Guid)((dynamic)r).user.id == currentUserId ? 0 : 1).ToList();

        return Ok(finalResult);
    }

    /// <summary>
    /// Create a new story
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> CreateStory(
        [FromBody] CreateStoryRequest request,
        CancellationToken ct)
    {
        var story = Story.Create(
            _userContext.UserId,
            request.Type,
            request.MediaUrl,
            request.Content,
            request.BgColor);

        _context.Stories.Add(story);
        await _context.SaveChangesAsync(ct);

        return Ok(new { id = story.Id });
    }

    /// <summary>
    /// Mark story as viewed
    /// </summary>
    [HttpPost("{id}/view")]
    public async Task<IActionResult> ViewStory(Guid id, CancellationToken ct)
    {
        try
        {
            var story = await _context.Stories
                .Include(s => s.Viewers)
                .FirstOrDefaultAsync(s => s.Id == id, ct);

            if (story is null) return NotFound();

            // Don't count own views
            if (story.UserId == _userContext.UserId) return Ok(new { message = "Owner view" });

            // Check if already viewed to avoid PK violation
            if (!story.Viewers.Any(v => v.UserId == _userContext.UserId))
            {
                story.AddViewer(_userContext.UserId);
                await _context.SaveChangesAsync(ct);

                // Notify story owner about new viewer
                var viewer = await _userRepository.GetByIdAsync(_userContext.UserId, ct);
                // SignalR addresses the owner by user id string, so the owner's connections must
                // be identified by that same Guid string for the message to arrive.
                await _hubContext.Clients.User(story.UserId.ToString()).SendAsync("story_viewed", new
                {
                    storyId = story.Id,
                    viewerId = _userContext.UserId,
                    username = viewer?.Username,
                    displayName = viewer?.DisplayName,
                    avatar = viewer?.Avatar,
                    viewedAt = DateTime.UtcNow,
                    viewerCount = story.Viewers.Count,
                    ownerId = story.UserId
                }, ct);
            }

            return Ok(new { message = "Story viewed" });
        }
        catch (DbUpdateException)
        {
            return Ok(new { message = "Story already viewed" });
        }
        catch (Exception ex)
        {
            return StatusCode(500, ex.Message);
        }
    }

    /// <summary>
    /// Get story viewers (only for story owner)
    /// </summary>
    [HttpGet("{id}/viewers")]
    public async Task<IActionResult> GetStoryViewers(Guid id, CancellationToken ct)
    {
        var story = await _context.Stories
            .Include(s => s.Viewers)
            .FirstOrDefaultAsync(s => s.Id == id, ct);

        if (story is null) return NotFound();

        // Forbid is returned after the existence check, so a non-owner can tell a missing id (404)
        // from an existing story (403).
        if (story.UserId != _userContext.UserId)
            return Forbid();

        var viewerIds = story.Viewers.Select(v => v.UserId).ToList();
        
        var viewers = new List<object>();
        foreach (var viewerId in viewerIds) {
            var user = await _userRepository.GetByIdAsync(viewerId, ct);
            // Viewers whose user record no longer loads are omitted, so this list can be shorter
            // than viewerCount.
            if (user == null) continue;

            // One record per viewer is expected here; First is used because the id was taken from
            // this same collection.
            var viewerRecord = story.Viewers.First(v => v.UserId == viewerId);
            
            viewers.Add(new
            {
                id = user.Id,
                username = user.Username,
                displayName = user.DisplayName,
                avatar = user.Avatar,
                viewedAt = viewerRecord.ViewedAt
            });
        }

        return Ok(viewers);
    }

    /// <summary>
    /// Delete a story
    /// </summary>
    [HttpDelete("{id}")]
    public async Task<IActionResult> DeleteStory(Guid id, CancellationToken ct)
    {
        // FindAsync loads no viewers; removing the story relies on the database side to handle its
        // viewer rows.
        var story = await _context.Stories.FindAsync([id], ct);
        if (story is null) return NotFound();
        if (story.UserId != _userContext.UserId) return Forbid();

        _context.Stories.Remove(story);
        await _context.SaveChangesAsync(ct);

        return Ok(new { message = "Story deleted" });
    }
}

public sealed record AttachmentDto(string Type, string Url, string? FileName, long? FileSize);
