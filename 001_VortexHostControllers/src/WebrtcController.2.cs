using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

namespace Vortex.Host.Controllers;

[ApiController]
[Authorize]
[Route("api/webrtc")]
public sealed class WebRtcController(IConfiguration configuration) : ControllerBase
{
    [HttpGet("ice-servers")]
    public IActionResult GetIceServers()
    {
        var turnUrl = configuration["WebRtc:TurnUrl"];
        var username = configuration["WebRtc:TurnUsername"];
        var password = configuration["WebRtc:TurnPassword"];

        var iceServers = new List<object>();

        if (!string.IsNullOrEmpty(turnUrl) && !string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
        {
            var stunUrl = turnUrl.Replace("turn:", "stun:");
            iceServers.Add(new { urls = new[] { stunUrl } });
            iceServers.Add(new
            {
                urls = new[] { turnUrl, $"{turnUrl}?transport=tcp" },
                username,
                credential = password
            });
        }

        return Ok(new { iceServers });
    }
}
