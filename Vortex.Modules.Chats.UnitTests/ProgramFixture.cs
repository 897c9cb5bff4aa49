/*
 * Hosts the program in memory through WebApplicationFactory and gives the tests their tools.
 * RegisterAsync makes a uniquely named user and a client that sends that user's bearer token.
 * ConnectAsync opens a hub connection whose chosen events land in a HubListener, and
 * HttpExtensions checks and parses HTTP answers. ProgramCollection makes the test classes in the
 * program collection share one fixture, so those tests share one host and database and stay apart
 * only through fresh users and chats.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using FluentAssertions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Vortex.Modules.Chats.UnitTests;

/// <summary>
/// The program as Program.cs joins it, over the PostgreSQL of ConnectionStrings:Database.
/// </summary>
public sealed class ProgramFixture : WebApplicationFactory<Program>
{
    /// <summary>
    /// These settings override configuration before the host builds. HostTests expects these exact
    /// values back, and Dev_Origins:0 sets the first item of that list.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("WebRtc:TurnUrl", "turn:localhost:3478");
        builder.UseSetting("WebRtc:TurnUsername", "turn-user");
        builder.UseSetting("WebRtc:TurnPassword", "turn-secret");
        builder.UseSetting("Dev_Origins:0", "http://localhost:5173");
    }

    public async Task<TestUser> RegisterAsync(string? displayName = null)
    {
        // Twelve hex characters from a new GUID keep usernames unique in the shared database.
        var username = "user_" + Guid.NewGuid().ToString("N")[..12];
        var anonymous = CreateClient();
        // The id comes from the register answer and the token from the login answer.
        var registered = await anonymous.PostAsJsonAsync("/api/auth/register", new { username, password = "Secret123!", displayName }).OkJson();
        var login = await anonymous.PostAsJsonAsync("/api/auth/login", new { username, password = "Secret123!" }).OkJson();
        var token = login.GetProperty("token").GetString()!;

        // With cookies off, this client's only credential is the bearer header.
        var client = CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = false });
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return new TestUser(registered.GetProperty("id").GetGuid(), username, token, client);
    }

    /// <summary>
    /// Connects to /chats over WebSockets, passing the token as access_token.
    /// </summary>
    public async Task<HubListener> ConnectAsync(TestUser user, params string[] events)
    {
        // The connection uses WebSockets only and skips negotiation, and its socket comes from the
        // in-memory TestServer rather than a network.
        var connection = new HubConnectionBuilder()
            .WithUrl(new Uri(Server.BaseAddress, $"chats?access_token={user.Token}"), options =>
            {
                options.Transports = HttpTransportType.WebSockets;
                options.SkipNegotiation = true;
                options.WebSocketFactory = async (context, ct) => await Server.CreateWebSocketClient().ConnectAsync(context.Uri, ct);
            })
            .Build();
        var listener = new HubListener(connection);
        foreach (var name in events)
        {
            // Handlers are added before StartAsync so that no event sent right after connecting is
            // missed.
            connection.On<JsonElement>(name, payload => listener.Receive(name, payload));
        }
        await connection.StartAsync();
        // The hub answers a call only after its OnConnectedAsync, so this returns once the
        // connection is in its chats' groups.
        await listener.SettleAsync();
        return listener;
    }

    public static byte[] Png(int width, int height)
    {
        using var image = new Image<Rgba32>(width, height);
        using var stream = new MemoryStream();
        image.SaveAsPng(stream);
        return stream.ToArray();
    }
}

[CollectionDefinition("program")]
public sealed class ProgramCollection : ICollectionFixture<ProgramFixture>;

public sealed record TestUser(Guid Id, string Username, string Token, HttpClient Client);

/// <summary>
/// Records every event its handlers receive, in arrival order. The list is locked because handlers
/// run on the connection's threads while the test reads it.
/// </summary>
public sealed class HubListener(HubConnection connection) : IAsyncDisposable
{
    private readonly List<(string Name, JsonElement Payload)> _received = new();

    public HubConnection Connection => connection;

    internal void Receive(string name, JsonElement payload)
    {
        lock (_received) _received.Add((name, payload));
    }

    public int Count(string name)
    {
        lock (_received) return _received.Count(r => r.Name == name);
    }

    /// <summary>
    /// One round trip (a reaction to no message, which changes nothing): it returns once all that
    /// the hub sent before it has arrived.
    /// </summary>
    public Task SettleAsync() => connection.InvokeAsync<JsonElement>("RemoveReaction", Guid.NewGuid(), Guid.NewGuid(), "");

    /// <summary>
    /// Settling first means any event sent before this call has been counted, so a zero shows
    /// absence without waiting out a timeout.
    /// </summary>
    public async Task<int> CountSettledAsync(string name)
    {
        await SettleAsync();
        return Count(name);
    }

    /// <summary>
    /// Polls every 50 ms for about ten seconds and returns the earliest matching payload without
    /// removing it, so a second wait for the same name returns the same event.
    /// </summary>
    public async Task<JsonElement> WaitForAsync(string name, Func<JsonElement, bool>? match = null)
    {
        for (var waited = 0; waited < 10_000; waited += 50)
        {
            lock (_received)
            {
                var hit = _received.FirstOrDefault(r => r.Name == name && (match == null || match(r.Payload)));
                // A default tuple has a null Name, so a non-null Name marks a hit.
                if (hit.Name != null) return hit.Payload;
            }
            await Task.Delay(50);
        }
        throw new TimeoutException($"No {name} arrived.");
    }

    public ValueTask DisposeAsync() => connection.DisposeAsync();
}

public static class HttpExtensions
{
    /// <summary>
    /// Asserts a 2xx answer and reads its JSON body.
    /// </summary>
    public static async Task<JsonElement> OkJson(this Task<HttpResponseMessage> call)
    {
        var response = await call;
        var body = await response.Content.ReadAsStringAsync();
        // The failure reason names the URI, the status code and the body.
        response.IsSuccessStatusCode.Should().BeTrue($"{response.RequestMessage?.RequestUri} answered {(int)response.StatusCode}: {body}");
        return JsonDocument.Parse(body).RootElement;
    }

    /// <summary>
    /// Answers the status code whatever it is, for tests that expect a failure.
    /// </summary>
    public static async Task<int> Status(this Task<HttpResponseMessage> call) => (int)(await call).StatusCode;

    public static MultipartFormDataContent Form(string field, byte[] file, string fileName, params (string Name, string Value)[] values)
    {
        var form = new MultipartFormDataContent { { new ByteArrayContent(file), field, fileName } };
        foreach (var (name, value) in values) form.Add(new StringContent(value), name);
        return form;
    }
}
