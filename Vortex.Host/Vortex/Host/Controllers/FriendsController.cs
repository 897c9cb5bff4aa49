/*
 * Exposes friend-list operations over HTTP for signed-in callers. Each action reads the caller's
 * id with GetCurrentUserId where it needs one, wraps it with route or body values in a MediatR
 * query or command, sends that through Sender, and maps the reply to a status code. Queries return
 * their DTOs with 200. Commands return a Result whose IsSuccess and Message choose between a
 * success response, 404, 409 and 400. Nothing is kept between requests.
 */
using System.Security.Claims;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Vortex.Modules.Chats.Application;
using Vortex.Modules.Chats.Application.Commands;
using Vortex.Modules.Chats.Application.DTOs;
using Vortex.Modules.Chats.Application.Queries;

namespace Vortex.Host.Controllers;

[ApiController]
[Authorize]
[Route("api/friends")]
public sealed partial class FriendsController : ControllerBase
{
    [HttpGet]
    public async Task<IActionResult> GetFriends(CancellationToken ct)
    {
        int userId = GetCurrentUserId();
        // If the handler returns null, the default output formatters write Ok(null) as 204 No
        // Content rather than as an empty 200.
        IReadOnlyList<FriendDto>? friends = await Sender.Send(new GetFriendsQuery(userId), ct);
        return Ok(friends);
    }

    [HttpGet("requests")]
    public async Task<IActionResult> GetRequests(CancellationToken ct)
    {
        int userId = GetCurrentUserId();
        IReadOnlyList<FriendRequestDto>? requests = await Sender.Send(new GetPendingRequestsQuery(userId), ct);
        return Ok(requests);
    }

    [HttpGet("outgoing")]
    public async Task<IActionResult> GetOutgoingRequests(CancellationToken ct)
    {
        int userId = GetCurrentUserId();
        IReadOnlyList<FriendRequestDto>? requests = await Sender.Send(new GetOutgoingRequestsQuery(userId), ct);
        return Ok(requests);
    }

    [HttpPost("request")]
    public async Task<IActionResult> SendRequest([FromBody] SendFriendRequest request, CancellationToken ct)
    {
        int userId = GetCurrentUserId();
        // FriendId comes from the JSON body. With [ApiController], a missing or unreadable body is
        // rejected with 400 before this line runs.
        Result<int> result = await Sender.Send(new SendFriendRequestCommand(userId, request.FriendId), ct);

        if (result.IsSuccess)
        {
            return Ok(new { id = result.Value });
        }

        // The failure text decides the status. A message containing "Already friends" (ordinal,
        // case-sensitive match) becomes 409 Conflict, which sets a request for an existing
        // friendship apart from other failures. Every other failure, including a null message,
        // becomes 400.
        if (result.Message != null && result.Message.Contains("Already friends"))
        {
            return Conflict(new { message = result.Message });
        }

        return BadRequest(new { message = result.Message });
    }

    /// <summary>
    /// Because of the :guid constraint, a non-Guid id never reaches this action; routing answers it
    /// with 404.
    /// </summary>
    [HttpPost("{id:guid}/accept")]
    public async Task<IActionResult> AcceptRequest(Guid id, CancellationToken ct)
    {
        Result result = await Sender.Send(new AcceptFriendRequestCommand(id), ct);

        if (result.IsSuccess)
        {
            return NoContent();
        }

        // Only the exact message "FriendRequestNotFound" maps to 404, and the client then gets
        // fixed readable text instead of that code. Any other failure message is passed through in
        // a 400.
        if (result.Message == "FriendRequestNotFound")
        {
            return NotFound(new { message = "Friend request not found" });
        }

        return BadRequest(new { message = result.Message });
    }

    [HttpPost("{id:guid}/decline")]
    public async Task<IActionResult> DeclineRequest(Guid id, CancellationToken ct)
    {
        Result result = await Sender.Send(new DeclineFriendRequestCommand(id), ct);

        if (result.IsSuccess)
        {
            return NoContent();
        }

        if (result.Message == "FriendRequestNotFound")
        {
            return NotFound(new { message = "Friend request not found" });
        }

        return BadRequest(new { message = result.Message });
    }

    [HttpGet("status/{userId:guid}")]
    public async Task<IActionResult> GetStatus(Guid userId, CancellationToken ct)
    {
        // The route value is a Guid, while the caller's id comes from GetCurrentUserId. Both go
        // into the query with the caller first.
        FriendStatusQuery query = new(GetCurrentUserId(), userId);
        FriendStatusDto? status = await Sender.Send(query, ct);
        return Ok(status);
    }

    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> RemoveFriend(Guid id, CancellationToken ct)
    {
        int userId = GetCurrentUserId();
        RemoveFriendCommand command = new(userId, id);
        Result result = await Sender.Send(command, ct);
        // Unlike the other commands, a failure here returns 400 with no body, so Message is never
        // sent to the client.
        return result.IsSuccess ? NoContent() : BadRequest();
    }
}

public sealed record SendFriendRequest(Guid FriendId);
