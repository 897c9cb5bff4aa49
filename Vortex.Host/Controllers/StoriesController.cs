/*
 * Serves the stories feature: short-lived posts that the caller and their accepted friends can
 * list, view, react to and reply to, and that only the owner can delete or inspect. Story, viewer,
 * reaction and reply rows are read and written through the scoped IdentityDbContext. User details
 * come from IUserRepository one id at a time. A reaction or reply is first saved against the story
 * and then mirrored as a message in the personal chat between the sender and the story owner,
 * using MediatR commands. The owner is then pushed a SignalR event addressed by their user id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Vortex.Modules.Identity.Domain;
using Vortex.Modules.Identity.Infrastructure.Persistence;
using Vortex.Modules.Chats.Domain;
using Vortex.Modules.Chats.Application.Chats.Create;
using Vortex.Modules.Chats.Application.Chats.GetOrCreateFavorites;
using Vortex.Modules.Chats.Application.Messages.React;
using Vortex.Modules.Chats.Application.Messages.Send;
using Vortex.Modules.Chats.Infrastructure.SignalR;
using MediatR;
using Vortex.Shared.Kernel;

namespace Vortex.Host.Controllers;

/// <summary>
/// Every action needs an authenticated caller, and _userContext.UserId is read as that caller's id
/// for filtering, ownership checks and authorship.
/// </summary>
[Authorize]
[ApiController]
[Route("api/stories")]
public sealed class StoriesController : ControllerBase
{
    /// <summary>
    /// Holds the Stories, StoryReactions and StoryReplies sets and the Friendship set, so every
    /// story query and write in this controller goes through this one context.
    /// </summary>
    private readonly IdentityDbContext _context;
    private readonly IUserContext _userContext;
    private readonly IUserRepository _userRepository;
    private readonly IChatRepository _chatRepository;
    private readonly ISender _sender;
    /// <summary>
    /// Pushes story_viewed, story_reaction and story_reply events to the story owner through the
    /// chat hub.
    /// </summary>
    private readonly IHubContext<ChatHub> _hubContext;
    private readonly IMessageRepository _messageRepository;
    private readonly ILogger<StoriesController> _logger;

    public StoriesController(
        IdentityDbContext context,
        IUserContext userContext,
        IUserRepository userRepository,
        IChatRepository chatRepository,
        IMessageRepository messageRepository,
        ISender sender,
        IHubContext<ChatHub> hubContext,
        ILogger<StoriesController> logger)
    {
        _context = context;
        _userContext = userContext;
        _userRepository = userRepository;
        _chatRepository = chatRepository;
        _messageRepository = messageRepository;
        _sender = sender;
        _hubContext = hubContext;
        _logger = logger;
    }

    [HttpGet]
    public async Task<IActionResult> GetStories(CancellationToken ct)
    {
        var currentUserId = _userContext.UserId;

        // An accepted friendship can name the caller on either side, so both columns are matched.
        var friendships = await _context.Set<Friendship>()
            .Where(f => f.Status == FriendshipStatus.Accepted
                     && (f.UserId == currentUserId || f.FriendId == currentUserId))
            .ToListAsync(ct);

        // For each friendship the id on the other side is the friend; for example, a row of (me,
        // A) yields A and a row of (B, me) yields B.
        var friendIds = friendships.Select(f => f.UserId == currentUserId ? f.FriendId : f.UserId).ToList();
        // Adding the caller's own id puts their own live stories in the feed alongside their
        // friends'.
        friendIds.Add(currentUserId);

        // Only stories whose ExpiresAt is still in the future are loaded, newest first. Viewers,
        // reactions and replies are included because the response counts and inspects them.
        var stories = await _context.Stories
            .Include(s => s.Viewers)
            .Include(s => s.Reactions)
            .Include(s => s.Replies)
            .Where(s => s.ExpiresAt > DateTime.UtcNow && friendIds.Contains(s.UserId))
            .OrderByDescending(s => s.CreatedAt)
            .ToListAsync(ct);

        // Enumerable.GroupBy keeps the order in which keys first appear. Owners therefore come out
        // ordered by their newest story, newest first.
        var groups = stories.GroupBy(s => s.UserId).ToList();

        var result = new List<object>();
        var userIds = groups.Select(g => g.Key).ToList();
        var userMap = new Dictionary<Guid, User>();
        // Each owner is fetched separately, so the number of lookups equals the number of distinct
        // owners in the feed.
        foreach (var uid in userIds)
        {
            var u = await _userRepository.GetByIdAsync(uid, ct);
            if (u != null) userMap[uid] = u;
        }

        foreach (var group in groups)
        {
            // A group whose owner no longer resolves to a user is left out of the response
            // entirely.
            if (!userMap.TryGetValue(group.Key, out var user))
            {
                continue;
            }

            // Within a group the stories are re-sorted oldest first. hasUnviewed is true when the
            // caller has no viewer row on at least one story. ViewStory adds no viewer row for the
            // owner, so on that path the caller's own group reports true.
            result.Add(new
            {
                user = new { user.Id, user.Username, user.DisplayName, user.Avatar },
                stories = group.Select(s => new
                {
                    id = s.Id,
                    type = s.Type,
                    mediaUrl = s.MediaUrl,
                    content = s.Content,
                    bgColor = s.BgColor,
                    createdAt = s.CreatedAt,
                    expiresAt = s.ExpiresAt,
                    viewersCount = s.Viewers.Count,
                    viewedByMe = s.Viewers.Any(v => v.UserId == currentUserId),
                    reactions = s.Reactions.Select(r => new
                    {
                        id = r.Id,
                        userId = r.UserId,
                        emoji = r.Emoji,
                        createdAt = r.CreatedAt
                    }).ToList(),
                    repliesCount = s.Replies.Count
                }).OrderBy(s => s.createdAt).ToList(),
                hasUnviewed = group.Any(s => !s.Viewers.Any(v => v.UserId == currentUserId))
            });
        }

        // The sort key is read through dynamic because the items are anonymous objects. The
        // caller's group gets 0 and all others get 1. OrderBy is stable, so [A, me, B] becomes
        // [me, A, B] and the others keep their newest-story order.
        var finalResult = result.OrderBy(r =>
        {
            var m = r as dynamic;
            var u = m.user;
            return (Guid)u.Id == currentUserId ? 0 : 1;
        }).ToList();

        return Ok(finalResult);
    }

    [HttpPost]
    public async Task<IActionResult> CreateStory([FromBody] CreateStoryRequest request, CancellationToken ct)
    {
        // The request fields are passed unchanged to Story.Create, and the response carries only
        // the new story's id.
        var story = Story.Create(_userContext.UserId, request.Type, request.MediaUrl, request.Content, request.BgColor);

        _context.Stories.Add(story);
        await _context.SaveChangesAsync(ct);

        return Ok(new { id = story.Id });
    }

    [HttpGet("user/{userId}")]
    public async Task<IActionResult> GetUserStories(Guid userId, CancellationToken ct)
    {
        var currentUserId = _userContext.UserId;

        // Unlike GetStories, the stories here stay newest first. A stranger's id or an unaccepted
        // friendship yields an empty list rather than an error.
        var stories = await _context.Stories
            .Include(s => s.Viewers)
            .Include(s => s.Reactions)
            .Include(s => s.Replies)
            // As in GetStories: only live stories, of the caller or of an accepted friend.
            .Where(s => s.UserId == userId && s.ExpiresAt > DateTime.UtcNow
                     && (userId == currentUserId || _context.Set<Friendship>().Any(f => f.Status == FriendshipStatus.Accepted
                         && ((f.UserId == currentUserId && f.FriendId == userId) || (f.UserId == userId && f.FriendId == currentUserId)))))
            .OrderByDescending(s => s.CreatedAt)
            .ToListAsync(ct);

        // The user lookup runs after the story query. An unknown userId answers 404 whatever the
        // query found; a known user with no visible stories answers 200 with an empty list.
        var user = await _userRepository.GetByIdAsync(userId, ct);
        if (user == null) return NotFound();

        var result = new
        {
            user = new { user.Id, user.Username, user.DisplayName, user.Avatar },
            stories = stories.Select(s => new
            {
                id = s.Id,
                type = s.Type,
                mediaUrl = s.MediaUrl,
                content = s.Content,
                bgColor = s.BgColor,
                createdAt = s.CreatedAt,
                expiresAt = s.ExpiresAt,
                viewersCount = s.Viewers.Count,
                viewedByMe = s.Viewers.Any(v => v.UserId == currentUserId),
                reactions = s.Reactions.Select(r => new
                {
                    id = r.Id,
                    userId = r.UserId,
                    emoji = r.Emoji,
                    createdAt = r.CreatedAt
                }).ToList(),
                repliesCount = s.Replies.Count
            }).ToList()
        };

        return Ok(result);
    }

    [HttpPost("{id}/view")]
    public async Task<IActionResult> ViewStory(Guid id, CancellationToken ct)
    {
        // The story id and caller are logged on entry, before any lookup, so failed calls also
        // leave a trace.
        _logger.LogInformation("ViewStory called: StoryId={StoryId}, UserId={UserId}", id, _userContext.UserId);

        try
        {
            var story = await _context.Stories
                .Include(s => s.Viewers)
                .FirstOrDefaultAsync(s => s.Id == id, ct);

            if (story == null)
            {
                _logger.LogWarning("Story not found: {StoryId}", id);
                return NotFound();
            }

            // The owner opening their own story records nothing and sends no event, but still gets
            // 200.
            if (story.UserId == _userContext.UserId)
            {
                _logger.LogInformation("Owner view, skipping");
                return Ok(new { message = "Owner view" });
            }

            // Проверяем, не был ли уже добавлен просмотр
            if (!story.Viewers.Any(v => v.UserId == _userContext.UserId))
            {
                // A viewer row is added only when the caller has none yet, so repeat views leave
                // the count unchanged and notify the owner only once.
                story.AddViewer(_userContext.UserId);
                await _context.SaveChangesAsync(ct);
                _logger.LogInformation("Viewer added. Total viewers: {Count}", story.Viewers.Count);

                var viewer = await _userRepository.GetByIdAsync(_userContext.UserId, ct);
                var ownerId = story.UserId;
                _logger.LogInformation("Sending story_viewed to owner {OwnerId}", ownerId);

                // The viewer count sent to the owner is taken from a query made after the save.
                var updatedStory = await _context.Stories.Include(s => s.Viewers).FirstAsync(s => s.Id == story.Id, ct);

                // This reaches only the SignalR connections whose user identifier equals the
                // owner's id in string form. A viewer missing from the repository is still
                // reported, with null name fields.
                await _hubContext.Clients.User(story.UserId.ToString()).SendAsync("story_viewed", new
                {
                    storyId = story.Id,
                    viewerId = _userContext.UserId,
                    viewerUsername = viewer?.Username,
                    viewerDisplayName = viewer?.DisplayName,
                    viewerAvatar = viewer?.Avatar,
                    viewedAt = DateTime.UtcNow,
                    viewersCount = updatedStory.Viewers.Count,
                    ownerId = story.UserId
                }, ct);
                _logger.LogInformation("story_viewed sent successfully");
            }
            else
            {
                _logger.LogInformation("User already viewed this story");
            }

            return Ok(new { message = "Story viewed" });
        }
        catch (DbUpdateException ex)
        {
            // A failed save of the viewer row is answered with 200 and "already viewed" instead of
            // an error.
            _logger.LogError(ex, "DbUpdateException in ViewStory");
            return Ok(new { message = "Story already viewed" });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ViewStory error");
            // Any other failure returns 500 with the exception message as the body.
            return StatusCode(StatusCodes.Status500InternalServerError, ex.Message);
        }
    }

    [HttpGet("{id}/viewers")]
    public async Task<IActionResult> GetStoryViewers(Guid id, CancellationToken ct)
    {
        _logger.LogInformation("GetStoryViewers called: StoryId={StoryId}, UserId={UserId}", id, _userContext.UserId);

        var story = await _context.Stories
            .Include(s => s.Viewers)
            .FirstOrDefaultAsync(s => s.Id == id, ct);

        if (story == null)
        {
            _logger.LogWarning("Story not found: {StoryId}", id);
            return NotFound();
        }

        // Only the story's owner may list its viewers; anyone else gets Forbid.
        if (story.UserId != _userContext.UserId)
        {
            _logger.LogWarning("Forbidden: User {UserId} is not owner of story {StoryId}", _userContext.UserId, id);
            return Forbid();
        }

        _logger.LogInformation("Story has {Count} viewers", story.Viewers.Count);

        var viewerIds = story.Viewers.Select(v => v.UserId).ToList();
        var viewers = new List<object>();

        // Viewers are resolved one lookup each, in the order of the loaded Viewers collection. Ids
        // that no longer resolve to a user are dropped, so the returned count can be lower than
        // the one logged above.
        foreach (var viewerId in viewerIds)
        {
            var user = await _userRepository.GetByIdAsync(viewerId, ct);
            if (user == null) continue;

            // The viewer row is looked up again only to read its ViewedAt time.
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

        _logger.LogInformation("Returning {Count} viewers", viewers.Count);
        return Ok(viewers);
    }

    /// <summary>
    /// Builds the quote text attached to chat messages about a story. It uses the story's text when
    /// there is any; otherwise it gives a fixed label for "image" or "video", matched
    /// case-insensitively through ToLower, and a generic label for every other type.
    /// </summary>
    private string GetStoryQuote(Story story)
    {
        if (!string.IsNullOrEmpty(story.Content))
            return story.Content;
        return story.Type.ToLower() switch
        {
            "image" => "🖼 Фото",
            "video" => "🎬 Видео",
            _ => "История"
        };
    }

    [HttpPost("{id}/reaction")]
    public async Task<IActionResult> AddReaction(Guid id, [FromBody] AddStoryReactionRequest request, CancellationToken ct)
    {
        _logger.LogInformation("AddReaction called: StoryId={StoryId}, UserId={UserId}, Emoji={Emoji}", id, _userContext.UserId, request.Emoji);

        try
        {
            var story = await _context.Stories.FindAsync([id], ct);
            if (story == null)
            {
                _logger.LogWarning("Story not found: {StoryId}", id);
                return NotFound();
            }

            // Duplicates are judged per story, user and emoji together. One user can hold several
            // different emojis on the same story, but never the same emoji twice.
            var existing = await _context.StoryReactions
                .FirstOrDefaultAsync(r => r.StoryId == id && r.UserId == _userContext.UserId && r.Emoji == request.Emoji, ct);

            if (existing != null)
            {
                _logger.LogInformation("Reaction already exists");
                return Ok(new { message = "Reaction already exists" });
            }

            var reaction = new StoryReaction(id, _userContext.UserId, request.Emoji);
            _context.StoryReactions.Add(reaction);
            // The reaction is committed before any chat work starts. If the chat steps below
            // throw, the reaction stays saved and the caller still gets 500.
            await _context.SaveChangesAsync(ct);
            _logger.LogInformation("Reaction saved successfully");

            // When the caller reacts to their own story, both ids match and the favorites chat is
            // used.
            var chatId = await GetOrCreatePersonalChatIdAsync(_userContext.UserId, story.UserId, ct);

            // If the chat already has a message about this story, the emoji is attached to that
            // message as a reaction. Otherwise the emoji itself is sent as a new text message that
            // carries the story quote, id, media URL and type.
            var lastStoryMessage = await _messageRepository.GetLastStoryMessageAsync(chatId, story.Id, ct);
            if (lastStoryMessage != null)
            {
                var addReactionCommand = new AddReactionCommand(lastStoryMessage.Id, _userContext.UserId, request.Emoji, chatId);
                await _sender.Send(addReactionCommand, ct);
            }
            else
            {
                string storyQuote = GetStoryQuote(story);
                var messageCommand = new SendMessageCommand(
                    chatId, _userContext.UserId, request.Emoji, "text",
                    null, null, storyQuote, null, story.Id, story.MediaUrl, story.Type
                );
                await _sender.Send(messageCommand, ct);
            }

            var reactor = await _userRepository.GetByIdAsync(_userContext.UserId, ct);
            // The owner is notified even when the reaction went onto an existing chat message
            // rather than a new one.
            await _hubContext.Clients.User(story.UserId.ToString()).SendAsync("story_reaction", new
            {
                storyId = story.Id,
                userId = _userContext.UserId,
                username = reactor?.Username,
                displayName = reactor?.DisplayName,
                avatar = reactor?.Avatar,
                emoji = request.Emoji,
                createdAt = DateTime.UtcNow,
                ownerId = story.UserId
            }, ct);

            return Ok(new { message = "Reaction added" });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "AddReaction error");
            return StatusCode(StatusCodes.Status500InternalServerError, ex.Message);
        }
    }

    [HttpDelete("{id}/reaction")]
    public async Task<IActionResult> RemoveReaction(Guid id, [FromBody] RemoveStoryReactionRequest request, CancellationToken ct)
    {
        // Only the caller's own reaction with the given emoji can be removed. A missing one still
        // answers 200, so repeating the call is harmless.
        var reaction = await _context.StoryReactions
            .FirstOrDefaultAsync(r => r.StoryId == id && r.UserId == _userContext.UserId && r.Emoji == request.Emoji, ct);

        if (reaction == null) return Ok(new { message = "Reaction not found" });

        _context.StoryReactions.Remove(reaction);
        // Only the StoryReactions row is deleted here; no chat command is sent.
        await _context.SaveChangesAsync(ct);

        return Ok(new { message = "Reaction removed" });
    }

    [HttpPost("{id}/reply")]
    public async Task<IActionResult> AddReply(Guid id, [FromBody] AddStoryReplyRequest request, CancellationToken ct)
    {
        _logger.LogInformation("AddReply called: StoryId={StoryId}, UserId={UserId}, Content={Content}", id, _userContext.UserId, request.Content);

        try
        {
            var story = await _context.Stories.FindAsync([id], ct);
            if (story == null)
            {
                _logger.LogWarning("Story not found: {StoryId}", id);
                return NotFound();
            }

            // The reply is saved as a StoryReply first, then sent again as a chat message.
            var reply = new StoryReply(id, _userContext.UserId, request.Content);
            _context.StoryReplies.Add(reply);
            await _context.SaveChangesAsync(ct);
            _logger.LogInformation("Reply saved successfully");

            var chatId = await GetOrCreatePersonalChatIdAsync(_userContext.UserId, story.UserId, ct);

            var lastStoryMessage = await _messageRepository.GetLastStoryMessageAsync(chatId, story.Id, ct);
            string storyQuote = GetStoryQuote(story);

            // Unlike a reaction, a reply always sends a new message. The message passes the id of
            // the latest message about this story in the chat, when one exists, together with the
            // quote.
            var messageCommand = new SendMessageCommand(
                chatId, _userContext.UserId, request.Content, "text",
                null, lastStoryMessage?.Id, storyQuote, null, story.Id, story.MediaUrl, story.Type
            );
            await _sender.Send(messageCommand, ct);

            var replier = await _userRepository.GetByIdAsync(_userContext.UserId, ct);
            await _hubContext.Clients.User(story.UserId.ToString()).SendAsync("story_reply", new
            {
                storyId = story.Id,
                userId = _userContext.UserId,
                username = replier?.Username,
                displayName = replier?.DisplayName,
                avatar = replier?.Avatar,
                content = request.Content,
                createdAt = DateTime.UtcNow,
                ownerId = story.UserId
            }, ct);

            return Ok(new { message = "Reply added" });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "AddReply error");
            return StatusCode(StatusCodes.Status500InternalServerError, ex.Message);
        }
    }

    [HttpGet("{id}/replies")]
    public async Task<IActionResult> GetReplies(Guid id, CancellationToken ct)
    {
        var story = await _context.Stories
            .Include(s => s.Replies)
            .FirstOrDefaultAsync(s => s.Id == id, ct);

        if (story == null) return NotFound();
        // Only the owner may read replies. They come back oldest first, and replies from users who
        // no longer resolve are skipped.
        if (story.UserId != _userContext.UserId) return Forbid();

        var replies = new List<object>();
        foreach (var reply in story.Replies.OrderBy(r => r.CreatedAt))
        {
            var user = await _userRepository.GetByIdAsync(reply.UserId, ct);
            if (user == null) continue;

            replies.Add(new
            {
                id = reply.Id,
                userId = user.Id,
                username = user.Username,
                displayName = user.DisplayName,
                avatar = user.Avatar,
                content = reply.Content,
                createdAt = reply.CreatedAt
            });
        }

        return Ok(replies);
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> DeleteStory(Guid id, CancellationToken ct)
    {
        var story = await _context.Stories.FindAsync([id], ct);
        if (story == null) return NotFound();
        // Only the owner may delete a story. Someone else's id gets Forbid, and an unknown id gets
        // 404.
        if (story.UserId != _userContext.UserId) return Forbid();

        _context.Stories.Remove(story);
        await _context.SaveChangesAsync(ct);

        return Ok(new { message = "Story deleted" });
    }

    /// <summary>
    /// Returns the chat that mirrors story reactions and replies between two users, creating it on
    /// first use.
    /// </summary>
    private async Task<Guid> GetOrCreatePersonalChatIdAsync(Guid userId1, Guid userId2, CancellationToken ct)
    {
        // A user's chat with themselves is their favorites chat.
        if (userId1 == userId2) return (await _sender.Send(new GetOrCreateFavoritesCommand(userId1), ct)).Value;

        // Only userId1's chats are searched, for a personal chat in which userId2 is a member.
        var userChats = await _chatRepository.GetUserChatsAsync(userId1, ct);
        var personalChat = userChats.FirstOrDefault(c =>
            c.Type == ChatType.Personal &&
            c.Members.Any(m => m.UserId == userId2));

        if (personalChat != null) return personalChat.Id;

        // A new personal chat is created with an empty name and both users as members, and its id
        // is read from the command's Value.
        var command = new CreateChatCommand(string.Empty, ChatType.Personal, new List<Guid> { userId1, userId2 });
        var result = await _sender.Send(command, ct);
        return result.Value;
    }
}
