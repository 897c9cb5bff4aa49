/*
 * Serves an authenticated GET endpoint that returns the ICE server list for a WebRTC client, built
 * from the TURN settings in configuration.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using System.Collections.Generic;

namespace Vortex.Host.Controllers;

[ApiController]
[Route("api/webrtc")]
[Authorize]
public sealed class WebRtcController : ControllerBase
{
    private readonly IConfiguration _configuration;

    public WebRtcController(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    [HttpGet("ice-servers")]
    public IActionResult GetIceServers()
    {
        var turnUrl = _configuration["WebRtc:TurnUrl"];
        var turnUsername = _configuration["WebRtc:TurnUsername"];
        var turnPassword = _configuration["WebRtc:TurnPassword"];

        var iceServers = new List<object>();

        // Unless all three settings are non-empty, the list stays empty and clients get no STUN or
        // TURN servers.
        if (!string.IsNullOrEmpty(turnUrl) && !string.IsNullOrEmpty(turnUsername) && !string.IsNullOrEmpty(turnPassword))
        {
            // For example, "turn:host:3478" becomes "stun:host:3478". Replace changes every
            // occurrence, not just the prefix.
            var stunUrl = turnUrl.Replace("turn:", "stun:");
            iceServers.Add(new { urls = new[] { stunUrl } });
            // Lists the TURN URL twice, once as given and once forced to TCP, both sharing one
            // credential.
            iceServers.Add(new
            {
                urls = new[] { turnUrl, turnUrl + "?transport=tcp" },
                username = turnUsername,
                credential = turnPassword
            });
        }

        return Ok(new { iceServers });
    }
}
