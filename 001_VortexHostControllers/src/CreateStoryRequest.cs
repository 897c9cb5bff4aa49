namespace Vortex.Host.Controllers;

public sealed record CreateStoryRequest(
    string Type,
    string? MediaUrl,
    string? Content,
    string? BgColor);
