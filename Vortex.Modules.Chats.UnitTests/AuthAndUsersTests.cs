/*
 * Drives the running app over HTTP to check registration, login, the current-user endpoint,
 * search, profile lookup, and profile, settings and avatar changes. Each test registers its own
 * users with unique names, so tests sharing one database see only their own accounts. Answers are
 * read as JSON and checked field by field.
 */
using System.Net.Http.Json;
using FluentAssertions;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Vortex.Modules.Chats.UnitTests;

/// <summary>
/// The xUnit collection shares one ProgramFixture with the other classes in it, and tests in one
/// collection do not run in parallel.
/// </summary>
[Collection("program")]
public class AuthAndUsersTests(ProgramFixture program)
{
    [Fact]
    public async Task Register_AnswersCreatedWithTheNewId()
    {
        // Ten hex characters of a new Guid keep this username unique in a database that other
        // tests also fill.
        var response = await program.CreateClient().PostAsJsonAsync("/api/auth/register", new { username = "reg_" + Guid.NewGuid().ToString("N")[..10], password = "pw" });

        response.StatusCode.Should().Be(System.Net.HttpStatusCode.Created);
        (await response.Content.ReadFromJsonAsync<Dictionary<string, Guid>>())!["id"].Should().NotBeEmpty();
    }

    [Fact]
    public async Task Register_RefusesATakenNameAndAnEmptyField()
    {
        // Reusing a registered name must fail as taken. An empty password under a fresh name must
        // fail the required-fields check. Both are expected as 400.
        var user = await program.RegisterAsync();
        var client = program.CreateClient();

        (await client.PostAsJsonAsync("/api/auth/register", new { username = user.Username, password = "other" }).Status()).Should().Be(400);
        (await client.PostAsJsonAsync("/api/auth/register", new { username = "empty_" + Guid.NewGuid().ToString("N")[..8], password = "" }).Status()).Should().Be(400);
    }

    [Fact]
    public async Task Login_SetsTheCookieThatSignsLaterRequestsIn()
    {
        var user = await program.RegisterAsync();
        var client = program.CreateClient();

        // The test relies on RegisterAsync having registered the user with this password.
        var login = await client.PostAsJsonAsync("/api/auth/login", new { username = user.Username, password = "Secret123!" }).OkJson();
        // The same client calls /me without adding a token, so this passes only if the login
        // answer left the client something it sends back.
        var me = await client.GetAsync("/api/auth/me").OkJson();

        login.GetProperty("token").GetString().Should().NotBeNullOrEmpty();
        me.GetProperty("id").GetGuid().Should().Be(user.Id);
    }

    [Fact]
    public async Task Login_WithAWrongPasswordOrName_IsUnauthorized()
    {
        var user = await program.RegisterAsync();
        var client = program.CreateClient();

        (await client.PostAsJsonAsync("/api/auth/login", new { username = user.Username, password = "wrong" }).Status()).Should().Be(401);
        (await client.PostAsJsonAsync("/api/auth/login", new { username = "nobody_" + Guid.NewGuid(), password = "wrong" }).Status()).Should().Be(401);
    }

    [Fact]
    public async Task Me_AnswersTheCallerOfTheBearerToken()
    {
        var user = await program.RegisterAsync("Me Myself");

        // user.Client is the fixture's signed-in client. A new client with no credentials must get
        // 401 from the same endpoint.
        var me = await user.Client.GetAsync("/api/auth/me").OkJson();

        me.GetProperty("username").GetString().Should().Be(user.Username);
        me.GetProperty("displayName").GetString().Should().Be("Me Myself");
        (await program.CreateClient().GetAsync("/api/auth/me").Status()).Should().Be(401);
    }

    [Fact]
    public async Task Search_FindsByDisplayNameInAnyCase()
    {
        // Guid "N" text is lowercase hex, so the display name holds the marker in upper case while
        // the query sends it in lower case. For example, with marker ab12cd34ef the display name
        // is "Found AB12CD34EF", and the repository lowercases both sides before matching. Equal
        // with one id also checks that no other user matched.
        var marker = Guid.NewGuid().ToString("N")[..10];
        var user = await program.RegisterAsync("Found " + marker.ToUpperInvariant());

        var found = await user.Client.GetAsync($"/api/users/search?q={marker}").OkJson();

        found.EnumerateArray().Select(u => u.GetProperty("id").GetGuid()).Should().Equal(user.Id);
    }

    [Fact]
    public async Task GetUser_AnswersAnotherUsersProfile()
    {
        var user = await program.RegisterAsync();
        var other = await program.RegisterAsync("Other One");

        // A random Guid names no user, so the second lookup must be 404.
        var profile = await user.Client.GetAsync($"/api/users/{other.Id}").OkJson();

        profile.GetProperty("displayName").GetString().Should().Be("Other One");
        (await user.Client.GetAsync($"/api/users/{Guid.NewGuid()}").Status()).Should().Be(404);
    }

    [Fact]
    public async Task UpdateProfile_StoresNameBioAndBirthday()
    {
        var user = await program.RegisterAsync();

        // 29 February 2000 is a valid leap day. Only the date part is compared, since the column
        // type is date.
        await user.Client.PutAsJsonAsync("/api/users/profile", new { displayName = "New Name", bio = "Hello", birthday = "2000-02-29" }).OkJson();
        var me = await user.Client.GetAsync("/api/auth/me").OkJson();

        me.GetProperty("displayName").GetString().Should().Be("New Name");
        me.GetProperty("bio").GetString().Should().Be("Hello");
        me.GetProperty("birthday").GetDateTime().Date.Should().Be(new DateTime(2000, 2, 29));
    }

    [Fact]
    public async Task UpdateSettings_StoresHideStoryViews()
    {
        var user = await program.RegisterAsync();

        await user.Client.PutAsJsonAsync("/api/users/settings", new { hideStoryViews = true }).OkJson();
        var me = await user.Client.GetAsync("/api/auth/me").OkJson();

        me.GetProperty("hideStoryViews").GetBoolean().Should().BeTrue();
    }

    [Fact]
    public async Task UploadAvatar_StoresTheImageUnderUploads()
    {
        var user = await program.RegisterAsync();

        // The upload is named .jpg but holds PNG bytes. The stored path ends in .png and serves
        // the same bytes back, so the stored type follows the content, not the file name.
        var updated = await user.Client.PostAsync("/api/users/avatar", HttpExtensions.Form("avatar", ProgramFixture.Png(8, 8), "me.jpg")).OkJson();

        var avatar = updated.GetProperty("avatar").GetString()!;
        avatar.Should().StartWith("/uploads/avatars/").And.EndWith(".png");
        (await user.Client.GetByteArrayAsync(avatar)).Should().Equal(ProgramFixture.Png(8, 8));
    }

    [Fact]
    public async Task UploadAvatar_RefusesAFileThatIsNoImageOrNoFile()
    {
        var user = await program.RegisterAsync();

        (await user.Client.PostAsync("/api/users/avatar", HttpExtensions.Form("avatar", "not an image"u8.ToArray(), "a.png")).Status()).Should().Be(400);
        (await user.Client.PostAsync("/api/users/avatar", new MultipartFormDataContent { { new StringContent("x"), "other" } }).Status()).Should().Be(400);
    }

    [Fact]
    public async Task CropAvatar_ClampsTheRectangleToTheImage()
    {
        var user = await program.RegisterAsync();

        // On an 800 by 600 image the rectangle starts at x 700 and y -5, with width 300 and height
        // 0. It runs past the right edge and above the top, yet the answer must still be a 400 by
        // 400 JPEG.
        var updated = await user.Client.PostAsync("/api/users/avatar/crop", HttpExtensions.Form("avatar", ProgramFixture.Png(800, 600), "a.png",
            ("x", "700"), ("y", "-5"), ("width", "300"), ("height", "0"))).OkJson();

        var avatar = updated.GetProperty("avatar").GetString()!;
        avatar.Should().EndWith(".jpg");
        var image = SixLabors.ImageSharp.Image.Load(await user.Client.GetByteArrayAsync(avatar));
        (image.Width, image.Height).Should().Be((400, 400));
    }

    [Fact]
    public async Task DeleteAvatar_ClearsIt()
    {
        var user = await program.RegisterAsync();
        await user.Client.PostAsync("/api/users/avatar", HttpExtensions.Form("avatar", ProgramFixture.Png(8, 8), "a.png")).OkJson();

        // After delete, the avatar field is JSON null, not an empty string.
        var updated = await user.Client.DeleteAsync("/api/users/avatar").OkJson();

        updated.GetProperty("avatar").ValueKind.Should().Be(System.Text.Json.JsonValueKind.Null);
    }
}
