/*
 * Checks host endpoints that need no chat: the ICE server list built from the WebRtc settings that
 * ProgramFixture injects, the dev-origins debug answer, and the OpenAPI document.
 */
using FluentAssertions;

namespace Vortex.Modules.Chats.UnitTests;

[Collection("program")]
public class HostTests(ProgramFixture program)
{
    [Fact]
    public async Task IceServers_DeriveStunFromTheTurnSetting()
    {
        var user = await program.RegisterAsync();

        var answer = await user.Client.GetAsync("/api/webrtc/ice-servers").OkJson();

        var servers = answer.GetProperty("iceServers");
        // Only turn:localhost:3478 is configured, so a first entry of stun:localhost:3478 shows
        // that the STUN entry reuses the TURN host and port.
        servers[0].GetProperty("urls")[0].GetString().Should().Be("stun:localhost:3478");
        servers[1].GetProperty("credential").GetString().Should().Be("turn-secret");
    }

    [Fact]
    public async Task DebugOrigins_AnswersTheDevOrigins()
    {
        var answer = await program.CreateClient().GetAsync("/debug/origins").OkJson();

        answer.GetProperty("origins")[0].GetString().Should().Be("http://localhost:5173");
    }

    [Fact]
    public async Task OpenApi_DescribesTheEndpoints()
    {
        var document = await program.CreateClient().GetAsync("/openapi/v1.json").OkJson();

        document.GetProperty("paths").TryGetProperty("/api/chats", out _).Should().BeTrue();
    }
}
