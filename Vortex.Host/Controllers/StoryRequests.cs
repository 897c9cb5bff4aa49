/*
 * Request bodies for the story endpoints: creating a story, adding or removing an emoji reaction,
 * and posting a reply.
 */
namespace Vortex.Host.Controllers;

public sealed record CreateStoryRequest(string Type, string? MediaUrl, string? Content, string? BgColor);
public sealed record AddStoryReactionRequest(string Emoji);
public sealed record RemoveStoryReactionRequest(string Emoji);
public sealed record AddStoryReplyRequest(string Content);
