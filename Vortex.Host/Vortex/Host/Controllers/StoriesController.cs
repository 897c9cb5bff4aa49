/*
 * Exposes stories over HTTP for signed-in callers: listing grouped stories, creating one,
 * recording a view, listing a story's viewers and deleting one. Each action sends a MediatR query
 * or command through Sender, passing the id from GetCurrentUserId except when listing viewers.
 * Command failures return 400 with the Result message as a plain string body, not the {message}
 * object used by the friends and messages actions.
 */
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
[Route("api/stories")]
public sealed partial class StoriesController : ControllerBase
{
    [HttpGet]
    public async Task<IActionResult> GetStories(CancellationToken ct)
    {
        int userId = GetCurrentUserId();
        IReadOnlyList<StoriesGroupDto>? stories = await Sender.Send(new GetStoriesQuery(userId), ct);
        return Ok(stories);
    }

    [HttpPost]
    public async Task<IActionResult> CreateStory([FromBody] CreateStoryRequest request, CancellationToken ct)
    {
        int userId = GetCurrentUserId();
        // The body fields are forwarded in record order, and MediaUrl, Content and BgColor may be
        // null.
        Result<int> result = await Sender.Send(new CreateStoryCommand(userId, request.Type, request.MediaUrl, request.Content, request.BgColor), ct);
        return result.IsSuccess ? Ok(new { id = result.Value }) : BadRequest(result.Message);
    }

    /// <summary>
    /// The {id} segment has no :guid constraint, so a non-Guid value still matches this route and
    /// then fails model binding. [ApiController] turns that into 400, not the 404 the friends
    /// routes give.
    /// </summary>
    [HttpPost("{id}/view")]
    public async Task<IActionResult> ViewStory(Guid id, CancellationToken ct)
    {
        int userId = GetCurrentUserId();
        Result result = await Sender.Send(new ViewStoryCommand(userId, id), ct);
        // Success returns 200 with an empty body, not the 204 used by the friends commands.
        return result.IsSuccess ? Ok() : BadRequest(result.Message);
    }

    [HttpGet("{id}/viewers")]
    public async Task<IActionResult> GetStoryViewers(Guid id, CancellationToken ct)
    {
        IReadOnlyList<StoryViewerDto>? viewers = await Sender.Send(new Vortex.Modules.Chats.Application.Queries.GetStoryViewersQuery(id), ct);
        return Ok(viewers);
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> DeleteStory(Guid id, CancellationToken ct)
    {
        int userId = GetCurrentUserId();
        Result result = await Sender.Send(new DeleteStoryCommand(userId, id), ct);
        return result.IsSuccess ? Ok() : BadRequest(result.Message);
    }
}

public sealed record CreateStoryRequest(string Type, string? MediaUrl, string? Content, string? BgColor);
