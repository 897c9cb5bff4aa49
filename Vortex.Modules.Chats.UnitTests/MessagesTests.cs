/*
 * Tests the messages REST endpoints and the chat hub's message calls against the shared in-memory
 * host. Each test registers fresh users and builds its own group chat with the ChatsTests helpers.
 * It then acts over HTTP or a hub connection and reads the result back through the list endpoint
 * or through the events a HubListener recorded. A hub connection records only the event names it
 * was opened with, and WaitForAsync polls for them, so a push that never comes fails the test at
 * its timeout rather than hanging.
 */
using System.Net.Http.Json;
using System.Text.Json;
using FluentAssertions;
using Microsoft.AspNetCore.SignalR.Client;

namespace Vortex.Modules.Chats.UnitTests;

[Collection("program")]
public class MessagesTests(ProgramFixture program)
{
    /// <summary>
    /// Lists a chat as the given user; OkJson fails the test on any non-2xx answer, so this helper
    /// is used only where the user is expected to have access.
    /// </summary>
    private static Task<JsonElement> ListAsync(TestUser user, Guid chatId) =>
        user.Client.GetAsync($"/api/messages/chat/{chatId}").OkJson();

    [Fact]
    public async Task Send_ReachesTheOtherMembersHubAsNewMessage()
    {
        var owner = await program.RegisterAsync("Owner");
        var other = await program.RegisterAsync();
        var chatId = await ChatsTests.CreateGroupAsync(owner, other);
        // The member connects after the chat exists and listens for new_message; the next test
        // covers connecting before the chat is made.
        await using var hub = await program.ConnectAsync(other, "new_message");

        var id = await ChatsTests.SendAsync(owner, chatId, "hi there");

        var pushed = await hub.WaitForAsync("new_message");
        pushed.GetProperty("id").GetGuid().Should().Be(id.GetGuid());
        pushed.GetProperty("type").GetString().Should().Be("text");
        pushed.GetProperty("sender").GetProperty("displayName").GetString().Should().Be("Owner");
    }

    [Fact]
    public async Task Send_ReachesAMemberConnectedBeforeTheChatWasMade()
    {
        var owner = await program.RegisterAsync();
        var other = await program.RegisterAsync();
        // This connection is opened before the chat exists, so the chat was not among its chats
        // when it connected, yet the test still expects the push to arrive.
        await using var hub = await program.ConnectAsync(other, "new_message");
        var chatId = await ChatsTests.CreateGroupAsync(owner, other);

        var id = await ChatsTests.SendAsync(owner, chatId, "already here");

        (await hub.WaitForAsync("new_message")).GetProperty("id").GetGuid().Should().Be(id.GetGuid());
    }

    [Fact]
    public async Task Send_ToAChatOneIsNotInOrNoChat_IsRefused()
    {
        var owner = await program.RegisterAsync();
        var stranger = await program.RegisterAsync();
        // The group holds only the owner. The stranger's send and a send to a random chat id are
        // both expected to answer 400, and the empty list afterwards shows that neither attempt
        // stored a message.
        var chatId = await ChatsTests.CreateGroupAsync(owner);

        (await stranger.Client.PostAsJsonAsync($"/api/messages/chat/{chatId}", new { content = "x" }).Status()).Should().Be(400);
        (await owner.Client.PostAsJsonAsync($"/api/messages/chat/{Guid.NewGuid()}", new { content = "x" }).Status()).Should().Be(400);
        (await ListAsync(owner, chatId)).GetArrayLength().Should().Be(0);
    }

    [Fact]
    public async Task List_AnswersTheChatsMessagesNewestFirst_ToMembersOnly()
    {
        var owner = await program.RegisterAsync();
        var stranger = await program.RegisterAsync();
        var chatId = await ChatsTests.CreateGroupAsync(owner);
        var first = await ChatsTests.SendAsync(owner, chatId, "one");
        await owner.Client.PostAsJsonAsync($"/api/messages/chat/{chatId}", new { content = "two", replyToId = first.GetGuid() }).OkJson();

        var messages = await ListAsync(owner, chatId);

        // Newest first means two comes before one, and the reply carries the quoted message's
        // content under replyTo. A non-member listing the chat gets 404, unlike the 400 a
        // non-member's send gets.
        messages.EnumerateArray().Select(m => m.GetProperty("content").GetString()).Should().Equal("two", "one");
        messages[0].GetProperty("replyTo").GetProperty("content").GetString().Should().Be("one");
        (await stranger.Client.GetAsync($"/api/messages/chat/{chatId}").Status()).Should().Be(404);
    }

    [Fact]
    public async Task List_WithACursor_AnswersTheOlderPage()
    {
        var owner = await program.RegisterAsync();
        var chatId = await ChatsTests.CreateGroupAsync(owner);
        // Messages go out one by one, in order from m1 to m51, and the page for cursor=1 is
        // expected to hold m1 alone, the oldest.
        for (var i = 1; i <= 51; i++) await ChatsTests.SendAsync(owner, chatId, $"m{i}");

        var older = await owner.Client.GetAsync($"/api/messages/chat/{chatId}?cursor=1").OkJson();

        older.EnumerateArray().Select(m => m.GetProperty("content").GetString()).Should().Equal("m1");
    }

    [Fact]
    public async Task Search_FindsContentInAnyCaseWithinTheChat_OfTheCallersChatsOnly()
    {
        var owner = await program.RegisterAsync();
        var stranger = await program.RegisterAsync();
        var chatId = await ChatsTests.CreateGroupAsync(owner);
        var otherChatId = await ChatsTests.CreateGroupAsync(owner);
        // Ten hex characters of a new GUID give content that no other test in the shared database
        // writes. ToString("N") yields lowercase, so the query is lowercase while the stored text
        // is upper-cased, and a hit proves that the search ignores case.
        var marker = Guid.NewGuid().ToString("N")[..10];
        var id = await ChatsTests.SendAsync(owner, chatId, $"About {marker.ToUpperInvariant()} today");
        // The same marker in another of the owner's chats must be left out by the chatId filter,
        // and the stranger, who is in neither chat, must find nothing.
        await ChatsTests.SendAsync(owner, otherChatId, marker);

        var found = await owner.Client.GetAsync($"/api/messages/search?q={marker}&chatId={chatId}").OkJson();

        found.EnumerateArray().Select(m => m.GetProperty("id").GetGuid()).Should().Equal(id.GetGuid());
        (await stranger.Client.GetAsync($"/api/messages/search?q={marker}").OkJson()).GetArrayLength().Should().Be(0);
    }

    [Fact]
    public async Task Upload_StoresTheFileUnderUploads_AndAPageAsPlainText()
    {
        var owner = await program.RegisterAsync();
        var content = "report body"u8.ToArray();

        // Form sends the bytes as the multipart field named file, and the returned url must give
        // back exactly those bytes. A form lacking that field must get 400, and an HTML page must
        // be served as text/plain.
        var uploaded = await owner.Client.PostAsync("/api/messages/upload", HttpExtensions.Form("file", content, "report.txt")).OkJson();

        uploaded.GetProperty("filename").GetString().Should().Be("report.txt");
        (await owner.Client.GetByteArrayAsync(uploaded.GetProperty("url").GetString())).Should().Equal(content);
        (await owner.Client.PostAsync("/api/messages/upload", new MultipartFormDataContent { { new StringContent("x"), "other" } }).Status()).Should().Be(400);
        var page = await owner.Client.PostAsync("/api/messages/upload", HttpExtensions.Form("file", "<p>hi</p>"u8.ToArray(), "page.html")).OkJson();
        (await owner.Client.GetAsync(page.GetProperty("url").GetString())).Content.Headers.ContentType!.MediaType.Should().Be("text/plain");
    }

    [Fact]
    public async Task Shared_SortsMediaFilesAndLinks_ForMembersOnly()
    {
        var owner = await program.RegisterAsync();
        var stranger = await program.RegisterAsync();
        var chatId = await ChatsTests.CreateGroupAsync(owner);
        // One message carries a link in its text plus an image attachment and a file attachment,
        // so each shared category has exactly one entry to find.
        await ChatsTests.SendAsync(owner, chatId, "see https://example.test/page", [
            new { type = "image", url = "/uploads/a.png", fileName = "a.png", fileSize = 10 },
            new { type = "file", url = "/uploads/b.pdf", fileName = "b.pdf", fileSize = 20 }]);

        // For links this flattens each returned message's links array, otherwise each media
        // entry's url. Media is expected to hold only the image and files only the file, and a
        // non-member gets 404.
        async Task<List<string?>> Shared(string type) =>
            (await owner.Client.GetAsync($"/api/messages/chat/{chatId}/shared?type={type}").OkJson()).EnumerateArray()
                .SelectMany(m => type == "links" ? m.GetProperty("links").EnumerateArray().Select(l => l.GetString())
                    : m.GetProperty("media").EnumerateArray().Select(x => x.GetProperty("url").GetString())).ToList();

        (await Shared("media")).Should().Equal("/uploads/a.png");
        (await Shared("files")).Should().Equal("/uploads/b.pdf");
        (await Shared("links")).Should().Equal("https://example.test/page");
        (await stranger.Client.GetAsync($"/api/messages/chat/{chatId}/shared").Status()).Should().Be(404);
    }

    [Fact]
    public async Task HubDeleteMessages_ForMe_HidesOnlyForTheCaller()
    {
        var owner = await program.RegisterAsync();
        var other = await program.RegisterAsync();
        var chatId = await ChatsTests.CreateGroupAsync(owner, other);
        var id = (await ChatsTests.SendAsync(owner, chatId, "mine")).GetGuid();
        // The other member connects after the send, so the only messages_deleted event it can
        // record comes from the call below.
        await using var hub = await program.ConnectAsync(other, "messages_deleted");

        // The other member, not the sender, deletes the owner's message with deleteForAll false;
        // the message should vanish from that member's list while the owner still sees it.
        await hub.Connection.InvokeAsync<JsonElement>("DeleteMessages", chatId, new[] { id }, false);

        (await hub.WaitForAsync("messages_deleted")).GetProperty("deleteForAll").GetBoolean().Should().BeFalse();
        (await ListAsync(other, chatId)).GetArrayLength().Should().Be(0);
        (await ListAsync(owner, chatId)).GetArrayLength().Should().Be(1);
    }

    [Fact]
    public async Task HubDeleteMessages_ForEveryone_DeletesTheSendersOwnMessageOnly()
    {
        var owner = await program.RegisterAsync();
        var other = await program.RegisterAsync();
        var chatId = await ChatsTests.CreateGroupAsync(owner, other);
        var mine = (await ChatsTests.SendAsync(owner, chatId, "mine")).GetGuid();
        var theirs = (await ChatsTests.SendAsync(other, chatId, "theirs")).GetGuid();
        await using var ownerHub = await program.ConnectAsync(owner);
        await using var otherHub = await program.ConnectAsync(other, "messages_deleted");

        // The owner asks to delete both messages for everyone, but only the owner's own id is
        // expected in the event. That message stays in the list marked isDeleted, while the other
        // member's message keeps its content.
        await ownerHub.Connection.InvokeAsync<JsonElement>("DeleteMessages", chatId, new[] { mine, theirs }, true);

        var deleted = await otherHub.WaitForAsync("messages_deleted");
        deleted.GetProperty("messageIds").EnumerateArray().Select(i => i.GetGuid()).Should().Equal(mine);
        var messages = (await ListAsync(other, chatId)).EnumerateArray().ToDictionary(m => m.GetProperty("id").GetGuid());
        messages[mine].GetProperty("isDeleted").GetBoolean().Should().BeTrue();
        messages[theirs].GetProperty("content").GetString().Should().Be("theirs");
    }

    [Fact]
    public async Task HubAddReaction_ReachesTheOtherMember()
    {
        var owner = await program.RegisterAsync("Reactor");
        var other = await program.RegisterAsync();
        var chatId = await ChatsTests.CreateGroupAsync(owner, other);
        // The other member also records new_message and waits for its own one below, so the count
        // starts at exactly one before the reaction is added.
        await using var otherHub = await program.ConnectAsync(other, "reaction_added", "new_message");
        await using var ownerHub = await program.ConnectAsync(owner);
        var id = (await ChatsTests.SendAsync(other, chatId, "react to me")).GetGuid();
        await otherHub.WaitForAsync("new_message");

        await ownerHub.Connection.InvokeAsync<JsonElement>("AddReaction", chatId, id, "👍");

        // The reactor registered with the display name Reactor and a random username, so the
        // username field is expected to carry the display name.
        var added = await otherHub.WaitForAsync("reaction_added");
        added.GetProperty("username").GetString().Should().Be("Reactor");
        // Saving the loaded message must not announce it again.
        otherHub.Count("new_message").Should().Be(1);
        (await ListAsync(other, chatId))[0].GetProperty("reactions")[0].GetProperty("emoji").GetString().Should().Be("👍");
    }

    [Fact]
    public async Task HubRemoveReaction_ReachesTheOtherMember()
    {
        var owner = await program.RegisterAsync();
        var other = await program.RegisterAsync();
        var chatId = await ChatsTests.CreateGroupAsync(owner, other);
        var id = (await ChatsTests.SendAsync(other, chatId, "react to me")).GetGuid();
        await using var ownerHub = await program.ConnectAsync(owner);
        await using var otherHub = await program.ConnectAsync(other, "reaction_removed");
        await ownerHub.Connection.InvokeAsync<JsonElement>("AddReaction", chatId, id, "👍");

        // The add above was awaited, so the reaction exists before it is removed; removal must
        // push reaction_removed naming the emoji and leave no reactions.
        await ownerHub.Connection.InvokeAsync<JsonElement>("RemoveReaction", chatId, id, "👍");

        (await otherHub.WaitForAsync("reaction_removed")).GetProperty("emoji").GetString().Should().Be("👍");
        (await ListAsync(other, chatId))[0].GetProperty("reactions").GetArrayLength().Should().Be(0);
    }
}
