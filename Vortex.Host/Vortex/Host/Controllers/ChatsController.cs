/*
 * Serves an authenticated HTTP API for chats: listing the caller's active chats with a short
 * last-message preview, creating personal, group and favorites chats, renaming, leaving or
 * deleting, clearing, pinning, and managing members and group avatars. Most write actions resolve
 * IMediator from the request services and send a command that carries the caller's id from
 * GetUserId. A failed result becomes 400; otherwise the change is committed through the injected
 * IChatsUnitOfWork. The create actions instead return the matched mediator result directly.
 * ClearChat and TogglePin change the caller's per-chat status record without going through a
 * command.
 */
using System.Security.Claims;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Vortex.Modules.Chats.Application.Abstractions;
using Vortex.Modules.Chats.Application.Commands.Chats.CreateGroupChat;
using Vortex.Modules.Chats.Application.Commands.Chats.CreatePersonalChat;
using Vortex.Modules.Chats.Application.Commands.Chats.GetOrCreateFavorites;
using Vortex.Modules.Chats.Application.Commands.Chats.UpdateChat;
using Vortex.Modules.Chats.Domain;

namespace Vortex.Host.Controllers;

[ApiController]
[Authorize]
[Route("api/chats")]
public sealed class ChatsController : ControllerBase
{
    [HttpGet]
    public async Task<IActionResult> GetChats(
        [FromServices] IChatRepository chatRepository,
        [FromServices] IMessageRepository messageRepository,
        CancellationToken ct)
    {
        var userId = GetUserId();
        var activeChats = await chatRepository.GetActiveChatsForUserAsync(userId, ct);
        var chats = activeChats.ToList();

        // Each chat makes its own awaited repository call, one after another, so the number of
        // queries grows with the number of chats.
        foreach (var chat in chats)
        {
            var lastMessage = await messageRepository.GetLastMessageForChatAsync(chat.Id, ct);
            // The content is trimmed before it is cut, so leading spaces do not use up the limit.
            // The preview is null when the chat has no last message. Example: an 80-character
            // message keeps only its first 50 characters.
            var preview = lastMessage?.Content.Trim();
            if (preview is not null && preview.Length > 50)
            {
                preview = preview[..50];
            }
            // The preview is attached to the chat object, so it is serialized with the chat in the
            // response.
            chat.SetTransientLastMessageText(preview);
        }

        // Chats that have a LastMessageText come first. Within each group, chats are ordered
        // newest first by LastMessageAt, falling back to CreatedAt. Example: a chat with a message
        // at t=3 comes before a message-less chat created at t=9. Two chats with messages at t=5
        // and t=3 come out as t=5, then t=3, because b is compared to a.
        chats.Sort((a, b) =>
        {
            var aHasMessage = a.LastMessageText is not null;
            var bHasMessage = b.LastMessageText is not null;
            if (aHasMessage != bHasMessage) return aHasMessage ? -1 : 1;
            var aTime = a.LastMessageAt ?? a.CreatedAt;
            var bTime = b.LastMessageAt ?? b.CreatedAt;
            return bTime.CompareTo(aTime);
        });

        return Ok(chats);
    }

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] CreateChatRequest request)
    {
        // Personal uses only the first member id. A null or empty list sends Guid.Empty to the
        // command, and any extra ids are ignored. Group replaces a null name with an empty string
        // and a null list with an empty list. Any other enum value gets 400. RequestAborted stands
        // in for a cancellation token because this action takes none.
        return request.Type switch
        {
            ChatType.Personal => await CreatePersonal(new CreatePersonalChatRequest(
                request.MemberIds is { Count: > 0 } ? request.MemberIds[0] : Guid.Empty
            ), HttpContext.RequestAborted),
            ChatType.Group => await CreateGroup(new CreateGroupChatRequest(
                request.Name ?? string.Empty,
                request.MemberIds ?? []
            ), HttpContext.RequestAborted),
            ChatType.Favorites => await GetOrCreateFavorites(HttpContext.RequestAborted),
            _ => BadRequest(new { error = "Unsupported chat type." })
        };
    }

    [HttpPost("personal")]
    public async Task<IActionResult> CreatePersonal([FromBody] CreatePersonalChatRequest request, CancellationToken ct)
    {
        var result = await HttpContext.RequestServices.GetRequiredService<IMediator>()
            .Send(new CreatePersonalChatCommand(GetUserId(), request.UserId), ct);
        // Match turns a success value into 200 with that value and an error into 400.
        return result.Match<IActionResult>(Ok, BadRequest);
    }

    [HttpPost("group")]
    public async Task<IActionResult> CreateGroup([FromBody] CreateGroupChatRequest request, CancellationToken ct)
    {
        var result = await HttpContext.RequestServices.GetRequiredService<IMediator>()
            .Send(new CreateGroupChatCommand(request.Name, GetUserId(), request.MemberIds), ct);
        return result.Match<IActionResult>(Ok, BadRequest);
    }

    [HttpPost("favorites")]
    public async Task<IActionResult> GetOrCreateFavorites(CancellationToken ct)
    {
        var result = await HttpContext.RequestServices.GetRequiredService<IMediator>()
            .Send(new GetOrCreateFavoritesCommand(GetUserId()), ct);
        return result.Match<IActionResult>(Ok, BadRequest);
    }

    [HttpPut("{id:guid}")]
    public async Task<IActionResult> UpdateChat(
        Guid id,
        [FromBody] UpdateChatRequest request,
        [FromServices] IChatRepository chatRepository,
        [FromServices] IChatsUnitOfWork uow,
        CancellationToken ct)
    {
        // This lookup gives 404 for an unknown id. Without it, the caller would only see whatever
        // 400 the command returns.
        var chat = await chatRepository.GetByIdAsync(id, ct);
        if (chat is null) return NotFound();

        var userId = GetUserId();
        var result = await HttpContext.RequestServices.GetRequiredService<IMediator>()
            .Send(new UpdateChatCommand(id, userId, request.Name), ct);
        if (result.IsFailure) return BadRequest(result.Error);

        // The save runs only after the command succeeds, so a failed command leaves nothing
        // committed.
        await uow.SaveChangesAsync(ct);
        return NoContent();
    }

    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> LeaveOrDeleteChat(
        Guid id,
        [FromServices] IChatRepository chatRepository,
        [FromServices] IChatsUnitOfWork uow,
        CancellationToken ct)
    {
        var chat = await chatRepository.GetByIdAsync(id, ct);
        if (chat is null) return NotFound();

        var userId = GetUserId();

        // Personal chats are deleted through their own command. Every other chat type goes through
        // the leave-group command.
        if (chat.Type == ChatType.Personal)
        {
            var result = await HttpContext.RequestServices.GetRequiredService<IMediator>()
                .Send(new Vortex.Modules.Chats.Application.Commands.Chats.DeletePersonalChat.DeletePersonalChatCommand(id, userId), ct);
            if (result.IsFailure) return BadRequest(result.Error);
        }
        else
        {
            var result = await HttpContext.RequestServices.GetRequiredService<IMediator>()
                .Send(new Vortex.Modules.Chats.Application.Commands.ChatMembers.LeaveGroup.LeaveGroupCommand(id, userId), ct);
            if (result.IsFailure) return BadRequest(result.Error);
        }

        await uow.SaveChangesAsync(ct);
        return NoContent();
    }

    [HttpPost("{id:guid}/clear")]
    public async Task<IActionResult> ClearChat(
        Guid id,
        [FromServices] IChatRepository chatRepository,
        [FromServices] IChatsUnitOfWork uow,
        CancellationToken ct)
    {
        // The result of GetOrCreateAsync is discarded, and the status is read again with GetAsync.
        // Only a null from that second read gives 404. Clearing records the current UTC time.
        await HttpContext.RequestServices.GetRequiredService<IUserChatStatusRepository>()
            .GetOrCreateAsync(GetUserId(), id, ct);
        var status = await HttpContext.RequestServices.GetRequiredService<IUserChatStatusRepository>()
            .GetAsync(GetUserId(), id, ct);
        if (status is null) return NotFound();
        status.Clear(DateTime.UtcNow);
        await uow.SaveChangesAsync(ct);
        return NoContent();
    }

    [HttpPost("{id:guid}/pin")]
    public async Task<IActionResult> TogglePin(
        Guid id,
        [FromServices] IChatRepository chatRepository,
        [FromServices] IChatsUnitOfWork uow,
        CancellationToken ct)
    {
        // Unlike ClearChat, this action creates no status first, so a caller without a status
        // record for the chat gets 404. Each call flips the current IsPinned value.
        var status = await HttpContext.RequestServices.GetRequiredService<IUserChatStatusRepository>()
            .GetAsync(GetUserId(), id, ct);
        if (status is null) return NotFound();
        status.SetPinned(!status.IsPinned);
        await uow.SaveChangesAsync(ct);
        return NoContent();
    }

    [HttpPost("{id:guid}/members")]
    public async Task<IActionResult> AddMembers(
        Guid id,
        [FromBody] AddMembersRequest request,
        [FromServices] IChatRepository chatRepository,
        [FromServices] IChatsUnitOfWork uow,
        CancellationToken ct)
    {
        var result = await HttpContext.RequestServices.GetRequiredService<IMediator>()
            .Send(new Vortex.Modules.Chats.Application.Commands.ChatMembers.AddMembers.AddMembersCommand(id, GetUserId(), request.UserIds), ct);
        if (result.IsFailure) return BadRequest(result.Error);
        await uow.SaveChangesAsync(ct);
        return NoContent();
    }

    [HttpDelete("{id:guid}/members/{userId:guid}")]
    public async Task<IActionResult> RemoveMember(
        Guid id,
        Guid userId,
        [FromServices] IChatRepository chatRepository,
        [FromServices] IChatsUnitOfWork uow,
        CancellationToken ct)
    {
        // The route's userId is the member to remove. The caller's own id comes from the claims
        // and is passed separately.
        var result = await HttpContext.RequestServices.GetRequiredService<IMediator>()
            .Send(new Vortex.Modules.Chats.Application.Commands.ChatMembers.RemoveMember.RemoveMemberCommand(id, GetUserId(), userId), ct);
        if (result.IsFailure) return BadRequest(result.Error);
        await uow.SaveChangesAsync(ct);
        return NoContent();
    }

    [HttpPost("{id:guid}/avatar")]
    public async Task<IActionResult> UploadGroupAvatar(
        Guid id,
        IFormFile avatar,
        [FromServices] IChatRepository chatRepository,
        [FromServices] IChatsUnitOfWork uow,
        CancellationToken ct)
    {
        // The uploaded file's stream, name, content type and byte length are handed to the
        // command. The save happens only after the command succeeds.
        var result = await HttpContext.RequestServices.GetRequiredService<IMediator>()
            .Send(new Vortex.Modules.Chats.Application.Commands.Chats.UploadGroupAvatar.UploadGroupAvatarCommand(
                id,
                GetUserId(),
                avatar.OpenReadStream(),
                avatar.FileName,
                avatar.ContentType,
                avatar.Length), ct);
        if (result.IsFailure) return BadRequest(result.Error);
        await uow.SaveChangesAsync(ct);
        return NoContent();
    }

    [HttpDelete("{id:guid}/avatar")]
    public async Task<IActionResult> RemoveGroupAvatar(
        Guid id,
        [FromServices] IChatRepository chatRepository,
        [FromServices] IChatsUnitOfWork uow,
        CancellationToken ct)
    {
        var result = await HttpContext.RequestServices.GetRequiredService<IMediator>()
            .Send(new Vortex.Modules.Chats.Application.Commands.Chats.RemoveGroupAvatar.RemoveGroupAvatarCommand(id, GetUserId()), ct);
        if (result.IsFailure) return BadRequest(result.Error);
        await uow.SaveChangesAsync(ct);
        return NoContent();
    }

    /// <summary>
    /// Reads the NameIdentifier claim and parses it as a Guid. Guid.Parse throws if the claim is
    /// missing or is not a valid Guid, and every action that needs the caller's id depends on this.
    /// </summary>
    private Guid GetUserId() =>
        Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);
}

/// <summary>
/// Body for the generic Create action. Name is used only for groups, and MemberIds is read
/// according to Type.
/// </summary>
public sealed record CreateChatRequest(
    string? Name,
    ChatType Type,
    List<Guid>? MemberIds);

/// <summary>
/// UserId is the other participant. The caller is added from the claims.
/// </summary>
public sealed record CreatePersonalChatRequest(Guid UserId);

/// <summary>
/// MemberIds lists the other users to include. The caller's id is sent to the command separately.
/// </summary>
public sealed record CreateGroupChatRequest(
    string Name,
    List<Guid> MemberIds);

public sealed record UpdateChatRequest(string Name);

public sealed record AddMembersRequest(List<Guid> UserIds);
