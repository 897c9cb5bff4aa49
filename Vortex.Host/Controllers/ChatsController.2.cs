/*
 * Exposes the chat HTTP API under api/chats to authenticated users by turning each request into a
 * MediatR query or command and returning its result as 200, or 204 when nothing is passed back.
 * The controller keeps no state of its own. The acting user's id comes from IUserContext and goes
 * only into the commands that record who made a change; other requests pass on just route and body
 * values. MarkChatViewed is the one action that also pushes a SignalR event, to the chat's hub
 * group, once its command has completed.
 */
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Vortex.Modules.Chats.Application.Commands.Access;
using Vortex.Modules.Chats.Application.Commands.Chats;
using Vortex.Modules.Chats.Application.Commands.Participants;
using Vortex.Modules.Chats.Application.Queries;
using Vortex.Modules.Chats.Application.Queries.GetMyChats;
using Vortex.Modules.Chats.Application.Queries.Chats;
using Vortex.Shared.Kernel;
using Microsoft.AspNetCore.SignalR;
using Vortex.Host.Hubs;

namespace Vortex.Host.Controllers;

/// <summary>
/// Authorize on the class covers every action, so anonymous calls are rejected before any mediator
/// request is sent.
/// </summary>
[Authorize]
[ApiController]
[Route("api/chats")]
internal sealed class ChatsController(
    IMediator mediator,
    IUserContext userContext,
    IHubContext<ChatHub> hubContext) : ControllerBase
{
    [HttpGet]
    public async Task<IActionResult> GetMyChats(CancellationToken ct)
    {
        var result = await mediator.Send(new GetMyChatsQuery(), ct);

        return Ok(result);
    }

    [HttpPost("personal")]
    public async Task<IActionResult> CreatePersonalChat(
        [FromBody] CreatePersonalChatRequest request,
        CancellationToken ct)
    {
        // Only the other participant's id goes into the command; the caller is not passed
        // explicitly here.
        var result = await mediator.Send(
            new CreatePersonalChatCommand(request.UserId),
            ct);

        return Ok(result);
    }

    [HttpPost("group")]
    public async Task<IActionResult> CreateGroupChat(
        [FromBody] CreateGroupChatRequest request,
        CancellationToken ct)
    {
        // Name and MemberIds are not validated in this action; they reach the command exactly as
        // bound from the body.
        var result = await mediator.Send(new CreateGroupChatCommand(
            request.Name,
            request.MemberIds),
            ct);

        return Ok(result);
    }

    [HttpGet("{chatId:guid}")]
    public async Task<IActionResult> GetChat(
        Guid chatId,
        CancellationToken ct)
    {
        var result = await mediator.Send(
            new GetChatQuery(chatId),
            ct
        );

        return Ok(result);
    }

    [HttpGet("{chatId:guid}/access")]
    public async Task<IActionResult> GetChatAccess(
        Guid chatId,
        CancellationToken ct)
    {
        var result = await mediator.Send(
            new GetChatAccessQuery(chatId),
            ct);

        return Ok(result);
    }

    [HttpPost("{chatId:guid}/view")]
    public async Task<IActionResult> MarkChatViewed(
        Guid chatId,
        CancellationToken ct)
    {
        // The command runs first, so if it throws, the broadcast below is skipped and no client
        // hears of a view that was not recorded.
        var count = await mediator.Send(new MarkChatViewedCommand(chatId), ct);
        // Clients in the group named chat:{chatId} receive chatId, the viewer's id and a timestamp
        // read here, after the command completed, rather than one taken from the command's result.
        await hubContext.Clients.Group($"chat:{chatId}").SendAsync("ChatViewed", new
        {
            chatId,
            userId = userContext.UserId,
            viewedAtUtc = DateTime.UtcNow
        }, ct);
        // The command's result is wrapped as { count }, so a result of 3 is returned as
        // {"count":3}.
        return Ok(new { count });
    }

    [HttpGet("{chatId:guid}/message-members")]
    public async Task<IActionResult> GetMessageMembers(
        Guid chatId,
        CancellationToken ct)
    {
        var result = await mediator.Send(
            new GetMessageMembersQuery(chatId),
            ct);

        return Ok(result);
    }

    [HttpPatch("{chatId:guid}/last-read")]
    public async Task<IActionResult> UpdateLastReadMessage(
        Guid chatId,
        [FromBody] UpdateLastReadMessageRequest request,
        CancellationToken ct)
    {
        // Nothing from the command is returned; the client gets 204 once it completes, and
        // failures surface only as exceptions.
        await mediator.Send(new UpdateLastReadMessageCommand(chatId, request.MessageId), ct);
        return NoContent();
    }

    [HttpPost("{chatId:guid}/messages/{messageId:guid}/delivered")]
    public async Task<IActionResult> MarkMessageDelivered(
        Guid chatId,
        Guid messageId,
        CancellationToken ct)
    {
        await mediator.Send(new MarkMessageDeliveredCommand(chatId, messageId), ct);
        return NoContent();
    }

    [HttpGet("{chatId:guid}/pinned-message")]
    public async Task<IActionResult> GetPinnedMessage(
        Guid chatId,
        CancellationToken ct)
    {
        var result = await mediator.Send(
            new GetPinnedMessageQuery(chatId),
            ct);

        return Ok(result);
    }

    [HttpGet("{chatId:guid}/message-member-summary")]
    public async Task<IActionResult> GetMessageMemberSummary(
        Guid chatId,
        CancellationToken ct)
    {
        var result = await mediator.Send(
            new GetMessageMemberSummaryQuery(chatId),
            ct);

        return Ok(result);
    }

    [HttpPatch("{chatId:guid}/pinned-message")]
    public async Task<IActionResult> SetPinnedMessage(
        Guid chatId,
        [FromBody] UpdatePinnedMessageRequest request,
        CancellationToken ct)
    {
        // Setting a pin returns the command's result, while clearing one below returns only 204.
        var result = await mediator.Send(
            new SetPinnedMessageCommand(chatId, request.MessageId),
            ct);

        return Ok(result);
    }

    [HttpDelete("{chatId:guid}/pinned-message")]
    public async Task<IActionResult> ClearPinnedMessage(
        Guid chatId,
        CancellationToken ct)
    {
        await mediator.Send(new ClearPinnedMessageCommand(chatId), ct);

        return NoContent();
    }

    [HttpPatch("{chatId:guid}")]
    public async Task<IActionResult> UpdateChat(
    Guid chatId,
    [FromBody] UpdateChatRequest request,
    CancellationToken ct)
    {
        // The editor is taken from the authenticated context, not from the body, so a request
        // cannot name another user as the one making the change.
        var updatedBy = userContext.UserId;

        var result = await mediator.Send(
            new UpdateChatCommand(
                chatId,
                request.Name,
                updatedBy),
            ct);

        return Ok(result);
    }

    [HttpPost("{chatId:guid}/members")]
    public async Task<IActionResult> AddMembers(
        Guid chatId,
        [FromBody] AddMembersRequest request,
        CancellationToken ct)
    {
        // As with updates, the adding user is always the caller; UserIds from the body are only
        // the targets.
        var addedBy = userContext.UserId;

        await mediator.Send(
            new AddChatMembersCommand(
                chatId,
                request.UserIds,
                addedBy),
            ct);

        return NoContent();
    }

    [HttpDelete("{chatId:guid}/members/me")]
    public async Task<IActionResult> LeaveChat(
        Guid chatId,
        CancellationToken ct)
    {
        // The caller's own id marks who leaves. The literal segment me is not a GUID, so this
        // route never matches the {userId:guid} route below.
        var userId = userContext.UserId;

        await mediator.Send(
            new LeaveChatCommand(
                chatId,
                userId),
            ct);

        return NoContent();
    }

    [HttpDelete("{chatId:guid}/members/{userId:guid}")]
    public async Task<IActionResult> RemoveMember(
        Guid chatId,
        Guid userId,
        CancellationToken ct)
    {
        // The target comes from the route and the acting user from the context, so the command
        // carries both to tell them apart.
        var removedBy = userContext.UserId;

        await mediator.Send(
            new RemoveChatMemberCommand(
                chatId,
                userId,
                removedBy),
            ct);

        return NoContent();
    }

    [HttpPatch("{chatId:guid}/members/{userId:guid}/role")]
    public async Task<IActionResult> UpdateMemberRole(
        Guid chatId,
        Guid userId,
        [FromBody] UpdateMemberRoleRequest requestBody,
        CancellationToken ct)
    {
        // Argument order matters: the target userId comes before updatedBy, and both are Guid, so
        // swapping them would still compile.
        var updatedBy = userContext.UserId;

        await mediator.Send(
            new UpdateMemberRoleCommand(
                chatId,
                userId,
                updatedBy,
                requestBody.Role),
            ct);

        return NoContent();
    }
}

/// <summary>
/// Body for POST personal; UserId is the other participant.
/// </summary>
public sealed record CreatePersonalChatRequest(Guid UserId);

/// <summary>
/// Body for POST group; the list is handed to CreateGroupChatCommand unchanged.
/// </summary>
public sealed record CreateGroupChatRequest(
    string Name,
    List<Guid> MemberIds);

public sealed record UpdateChatRequest(string Name);

/// <summary>
/// Body for POST members; these ids are the users to add.
/// </summary>
public sealed record AddMembersRequest(List<Guid> UserIds);
