/*
 * Checks the chat endpoints over HTTP. It covers creating personal, group, typed and favorites
 * chats, listing, renaming, leaving or deleting, clearing, pinning, adding and removing members
 * with admin rights, and group avatars. CreateGroupAsync and SendAsync are public and static, so
 * other test classes can call them. FindChatAsync and MemberIds read a chat out of the caller's
 * own list. Each test registers fresh users, so any chat found in their lists was made by that
 * test.
 */
using System.Net.Http.Json;
using System.Text.Json;
using FluentAssertions;

namespace Vortex.Modules.Chats.UnitTests;

[Collection("program")]
public class ChatsTests(ProgramFixture program)
{
    /// <summary>
    /// The owner is left out of memberIds, yet the AddMembers and RemoveMember tests expect the
    /// owner among the members, so the creator joins anyway.
    /// </summary>
    public static async Task<Guid> CreateGroupAsync(TestUser owner, params TestUser[] members)
    {
        var chat = await owner.Client.PostAsJsonAsync("/api/chats/group", new { name = "Team", memberIds = members.Select(m => m.Id) }).OkJson();
        return chat.GetProperty("id").GetGuid();
    }

    /// <summary>
    /// When not given, attachments is sent as a JSON null.
    /// </summary>
    public static Task<JsonElement> SendAsync(TestUser sender, Guid chatId, string content, object[]? attachments = null) =>
        sender.Client.PostAsJsonAsync($"/api/messages/chat/{chatId}", new { content, attachments }).OkJson();

    /// <summary>
    /// Answers null when the chat is not in the caller's list.
    /// </summary>
    private static async Task<JsonElement?> FindChatAsync(TestUser user, Guid chatId)
    {
        var chats = await user.Client.GetAsync("/api/chats").OkJson();
        // Casting to JsonElement? lets FirstOrDefault answer null. JsonElement is a struct, so
        // without the cast a missing chat would come back as a default element.
        return chats.EnumerateArray().Cast<JsonElement?>().FirstOrDefault(c => c!.Value.GetProperty("id").GetGuid() == chatId);
    }

    private static IEnumerable<Guid> MemberIds(JsonElement chat) =>
        chat.GetProperty("members").EnumerateArray().Select(m => m.GetProperty("userId").GetGuid());

    [Fact]
    public async Task List_ShowsEachChatWithItsLastMessage()
    {
        var owner = await program.RegisterAsync();
        var chatId = await CreateGroupAsync(owner);
        await SendAsync(owner, chatId, "first");
        await SendAsync(owner, chatId, "last");

        var chat = await FindChatAsync(owner, chatId);

        // Two messages were sent, but the list must carry only "last", so each chat in the list
        // shows just its newest message.
        chat!.Value.GetProperty("messages").EnumerateArray().Select(m => m.GetProperty("content").GetString()).Should().Equal("last");
    }

    [Fact]
    public async Task Create_MakesAChatOfTheGivenType()
    {
        var owner = await program.RegisterAsync();
        var other = await program.RegisterAsync();

        // The answer body is the bare id, read with GetGuid on the root. The test expects type 1
        // to be listed as "group" and reads it through the other member's list, which also proves
        // that member was joined.
        var id = await owner.Client.PostAsJsonAsync("/api/chats", new { name = "Typed", type = 1, memberIds = new[] { owner.Id, other.Id } }).OkJson();

        var chat = await FindChatAsync(other, id.GetGuid());
        chat!.Value.GetProperty("type").GetString().Should().Be("group");
        chat.Value.GetProperty("name").GetString().Should().Be("Typed");
    }

    [Fact]
    public async Task CreatePersonal_JoinsBothUsers()
    {
        var owner = await program.RegisterAsync();
        var other = await program.RegisterAsync();

        var chat = await owner.Client.PostAsJsonAsync("/api/chats/personal", new { userId = other.Id }).OkJson();

        chat.GetProperty("type").GetString().Should().Be("personal");
        // BeEquivalentTo ignores order, so only the pair of members is checked.
        MemberIds(chat).Should().BeEquivalentTo([owner.Id, other.Id]);
    }

    [Fact]
    public async Task CreateGroup_MakesTheCreatorItsAdmin()
    {
        var owner = await program.RegisterAsync();
        var other = await program.RegisterAsync();

        // The owner is also passed among memberIds here. ToDictionary throws on a duplicate key,
        // so a second entry for the owner would fail the test just as a wrong role would.
        var chat = await owner.Client.PostAsJsonAsync("/api/chats/group", new { name = "Team", memberIds = new[] { other.Id, owner.Id } }).OkJson();

        var roles = chat.GetProperty("members").EnumerateArray().ToDictionary(m => m.GetProperty("userId").GetGuid(), m => m.GetProperty("role").GetString());
        roles.Should().Equal(new Dictionary<Guid, string?> { [owner.Id] = "admin", [other.Id] = "member" });
    }

    [Fact]
    public async Task Favorites_AskedTwice_IsOneChat()
    {
        var owner = await program.RegisterAsync();

        var first = await owner.Client.PostAsync("/api/chats/favorites", null).OkJson();
        var second = await owner.Client.PostAsync("/api/chats/favorites", null).OkJson();

        // Asking twice must answer the same chat id, so a user gets one favorites chat.
        second.GetProperty("id").GetGuid().Should().Be(first.GetProperty("id").GetGuid());
        first.GetProperty("type").GetString().Should().Be("favorites");
    }

    [Fact]
    public async Task Update_ChangesNameAndDescription()
    {
        var owner = await program.RegisterAsync();
        var chatId = await CreateGroupAsync(owner);

        var chat = await owner.Client.PutAsJsonAsync($"/api/chats/{chatId}", new { name = "Renamed", description = "About" }).OkJson();

        chat.GetProperty("name").GetString().Should().Be("Renamed");
        chat.GetProperty("description").GetString().Should().Be("About");
    }

    [Fact]
    public async Task LeaveOrDelete_LeavesAGroupAndDeletesAPersonalChat()
    {
        var owner = await program.RegisterAsync();
        var other = await program.RegisterAsync();
        var groupId = await CreateGroupAsync(owner, other);
        var personal = await owner.Client.PostAsJsonAsync("/api/chats/personal", new { userId = other.Id }).OkJson();

        // Delete acts by type. For the group the owner only leaves and the other user stays as its
        // sole member. For the personal chat it disappears from the other user's list too.
        await owner.Client.DeleteAsync($"/api/chats/{groupId}").OkJson();
        await owner.Client.DeleteAsync($"/api/chats/{personal.GetProperty("id").GetGuid()}").OkJson();

        (await FindChatAsync(owner, groupId)).Should().BeNull();
        MemberIds((await FindChatAsync(other, groupId))!.Value).Should().Equal(other.Id);
        (await FindChatAsync(other, personal.GetProperty("id").GetGuid())).Should().BeNull();
    }

    [Fact]
    public async Task Clear_HidesTheMessagesForTheCallerOnly()
    {
        var owner = await program.RegisterAsync();
        var other = await program.RegisterAsync();
        var chatId = await CreateGroupAsync(owner, other);
        await SendAsync(owner, chatId, "hello");

        // Clearing hides the messages from the caller only, and the other member still gets the
        // one message.
        await owner.Client.PostAsync($"/api/chats/{chatId}/clear", null).OkJson();

        (await owner.Client.GetAsync($"/api/messages/chat/{chatId}").OkJson()).GetArrayLength().Should().Be(0);
        (await other.Client.GetAsync($"/api/messages/chat/{chatId}").OkJson()).GetArrayLength().Should().Be(1);
    }

    [Fact]
    public async Task Pin_TogglesForTheCaller()
    {
        var owner = await program.RegisterAsync();
        var chatId = await CreateGroupAsync(owner);

        // Each call flips isPinned, so the first answers true and the second false.
        var pinned = await owner.Client.PostAsync($"/api/chats/{chatId}/pin", null).OkJson();
        var unpinned = await owner.Client.PostAsync($"/api/chats/{chatId}/pin", null).OkJson();

        pinned.GetProperty("isPinned").GetBoolean().Should().BeTrue();
        unpinned.GetProperty("isPinned").GetBoolean().Should().BeFalse();
    }

    [Fact]
    public async Task AddMembers_JoinsThemToTheChat()
    {
        var owner = await program.RegisterAsync();
        var added = await program.RegisterAsync();
        var chatId = await CreateGroupAsync(owner);

        var chat = await owner.Client.PostAsJsonAsync($"/api/chats/{chatId}/members", new { userIds = new[] { added.Id } }).OkJson();

        // Both the answer's member list and the added user's own chat list must show the new
        // member.
        MemberIds(chat).Should().BeEquivalentTo([owner.Id, added.Id]);
        (await FindChatAsync(added, chatId)).Should().NotBeNull();
    }

    [Fact]
    public async Task RemoveMember_TakesThemOut_ButOnlyAtAnAdminsHand()
    {
        var owner = await program.RegisterAsync();
        var other = await program.RegisterAsync();
        // A plain member's attempt to remove the owner must get 403, and only then does the admin
        // remove the plain member.
        var chatId = await CreateGroupAsync(owner, other);
        (await other.Client.DeleteAsync($"/api/chats/{chatId}/members/{owner.Id}").Status()).Should().Be(403);

        var chat = await owner.Client.DeleteAsync($"/api/chats/{chatId}/members/{other.Id}").OkJson();

        // After removal, the removed user's update of the chat gets 404, not 403, so to a
        // non-member the chat does not exist.
        MemberIds(chat).Should().Equal(owner.Id);
        (await other.Client.PutAsJsonAsync($"/api/chats/{chatId}", new { name = "x" }).Status()).Should().Be(404);
    }

    [Fact]
    public async Task UploadGroupAvatar_StoresTheImage()
    {
        var owner = await program.RegisterAsync();
        var chatId = await CreateGroupAsync(owner);

        // The file is named .gif but holds PNG bytes, and the stored path still ends in .png with
        // the same bytes served back.
        var chat = await owner.Client.PostAsync($"/api/chats/{chatId}/avatar", HttpExtensions.Form("avatar", ProgramFixture.Png(4, 4), "g.gif")).OkJson();

        var avatar = chat.GetProperty("avatar").GetString()!;
        avatar.Should().StartWith("/uploads/avatars/").And.EndWith(".png");
        (await owner.Client.GetByteArrayAsync(avatar)).Should().Equal(ProgramFixture.Png(4, 4));
    }

    [Fact]
    public async Task UploadGroupAvatar_RefusesAFileThatIsNoImage()
    {
        var owner = await program.RegisterAsync();
        // Text bytes under a .png name must get 400.
        var chatId = await CreateGroupAsync(owner);

        (await owner.Client.PostAsync($"/api/chats/{chatId}/avatar", HttpExtensions.Form("avatar", "text"u8.ToArray(), "g.png")).Status()).Should().Be(400);
    }

    [Fact]
    public async Task CropGroupAvatar_StoresA400SquareJpeg()
    {
        var owner = await program.RegisterAsync();
        var chatId = await CreateGroupAsync(owner);

        // On a 100 by 50 image, the 500 by 500 rectangle at 10,10 runs past both edges, yet the
        // stored avatar is still 400 by 400.
        var chat = await owner.Client.PostAsync($"/api/chats/{chatId}/avatar/crop", HttpExtensions.Form("avatar", ProgramFixture.Png(100, 50), "g.png",
            ("x", "10"), ("y", "10"), ("width", "500"), ("height", "500"))).OkJson();

        var image = SixLabors.ImageSharp.Image.Load(await owner.Client.GetByteArrayAsync(chat.GetProperty("avatar").GetString()));
        (image.Width, image.Height).Should().Be((400, 400));
    }

    [Fact]
    public async Task RemoveGroupAvatar_ClearsIt()
    {
        var owner = await program.RegisterAsync();
        var chatId = await CreateGroupAsync(owner);
        await owner.Client.PostAsync($"/api/chats/{chatId}/avatar", HttpExtensions.Form("avatar", ProgramFixture.Png(4, 4), "g.png")).OkJson();

        var chat = await owner.Client.DeleteAsync($"/api/chats/{chatId}/avatar").OkJson();

        // After removal, the avatar field is JSON null.
        chat.GetProperty("avatar").ValueKind.Should().Be(JsonValueKind.Null);
    }
}
