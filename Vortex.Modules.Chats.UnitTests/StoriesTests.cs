/*
 * Tests the stories endpoints against the shared host. Each test starts from StoryAsync, which
 * leaves an owner and a friend linked by an accepted friend request, plus one text story by the
 * owner. The tests then check who may see, view, react to, reply to and delete that story.
 * Reactions and replies are read back as messages in the owner's personal chat with the friend,
 * and hub listeners on unrelated users check that story events reach no one else.
 */
using System.Net.Http.Json;
using System.Text.Json;
using FluentAssertions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Vortex.Modules.Identity.Infrastructure.Persistence;

namespace Vortex.Modules.Chats.UnitTests;

[Collection("program")]
public class StoriesTests(ProgramFixture program)
{
    /// <summary>
    /// The friend sends the request and the owner accepts it, so the two are friends before the
    /// story exists.
    /// </summary>
    private async Task<(TestUser Owner, TestUser Friend, Guid StoryId)> StoryAsync()
    {
        var owner = await program.RegisterAsync();
        var friend = await program.RegisterAsync();
        var request = await FriendsTests.RequestAsync(friend, owner);
        await owner.Client.PostAsync($"/api/friends/{request}/accept", null).OkJson();
        var story = await owner.Client.PostAsJsonAsync("/api/stories", new { type = "text", content = "My day", bgColor = "#fff" }).OkJson();
        return (owner, friend, story.GetProperty("id").GetGuid());
    }

    /// <summary>
    /// Finds the caller's personal chat whose members include the given user; Single fails unless
    /// exactly one such chat is listed.
    /// </summary>
    private static async Task<JsonElement> PersonalChatMessagesAsync(TestUser user, Guid with)
    {
        var chats = await user.Client.GetAsync("/api/chats").OkJson();
        var chat = chats.EnumerateArray().Single(c => c.GetProperty("type").GetString() == "personal"
            && c.GetProperty("members").EnumerateArray().Any(m => m.GetProperty("userId").GetGuid() == with));
        return await user.Client.GetAsync($"/api/messages/chat/{chat.GetProperty("id").GetGuid()}").OkJson();
    }

    [Fact]
    public async Task Create_ShowsAmongTheAuthorsStories()
    {
        var (owner, _, storyId) = await StoryAsync();

        var mine = await owner.Client.GetAsync($"/api/stories/user/{owner.Id}").OkJson();

        // The owner's own list holds just this story, which must expire 24 hours after it was
        // created.
        var story = mine.GetProperty("stories").EnumerateArray().Single();
        story.GetProperty("id").GetGuid().Should().Be(storyId);
        (story.GetProperty("expiresAt").GetDateTime() - story.GetProperty("createdAt").GetDateTime()).Should().Be(TimeSpan.FromHours(24));
    }

    [Fact]
    public async Task List_ShowsFriendsStoriesButNotStrangers()
    {
        var (owner, friend, storyId) = await StoryAsync();
        var stranger = await program.RegisterAsync();

        var friendsView = await friend.Client.GetAsync("/api/stories").OkJson();
        var strangersView = await stranger.Client.GetAsync("/api/stories").OkJson();

        // The friend's feed groups stories by author, with hasUnviewed true because nothing has
        // been viewed yet. The new stranger has no friends, so that feed is empty.
        var group = friendsView.EnumerateArray().Single(g => g.GetProperty("user").GetProperty("id").GetGuid() == owner.Id);
        group.GetProperty("stories")[0].GetProperty("id").GetGuid().Should().Be(storyId);
        group.GetProperty("hasUnviewed").GetBoolean().Should().BeTrue();
        strangersView.GetArrayLength().Should().Be(0);
    }

    [Fact]
    public async Task UserStories_AreTheLiveOnesForFriends_AndOfAnUnknownUserNotFound()
    {
        var (owner, friend, storyId) = await StoryAsync();
        var stranger = await program.RegisterAsync();
        // Counts the owner's stories as the given user sees them.
        async Task<int> Count(TestUser user) =>
            (await user.Client.GetAsync($"/api/stories/user/{owner.Id}").OkJson()).GetProperty("stories").GetArrayLength();

        (await Count(friend)).Should().Be(1);
        (await Count(stranger)).Should().Be(0);
        // ExpiresAt is written an hour in the past directly in the database. After that the friend
        // should see no live story, and an unknown user id should answer 404.
        using (var scope = program.Services.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<IdentityDbContext>().Stories.Where(s => s.Id == storyId)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.ExpiresAt, DateTime.UtcNow.AddHours(-1)));
        }
        (await Count(friend)).Should().Be(0);
        (await friend.Client.GetAsync($"/api/stories/user/{Guid.NewGuid()}").Status()).Should().Be(404);
    }

    [Fact]
    public async Task View_TellsTheOwnerOnce_AndNoOneElse()
    {
        var (owner, friend, storyId) = await StoryAsync();
        // The owner and an unrelated new user both listen for story_viewed.
        await using var hub = await program.ConnectAsync(owner, "story_viewed");
        await using var stranger = await program.ConnectAsync(await program.RegisterAsync(), "story_viewed");

        // The friend views twice, yet the viewer count below is expected to stay at one.
        await friend.Client.PostAsync($"/api/stories/{storyId}/view", null).OkJson();
        await friend.Client.PostAsync($"/api/stories/{storyId}/view", null).OkJson();

        // The match keeps only this story's event.
        var viewed = await hub.WaitForAsync("story_viewed", e => e.GetProperty("storyId").GetGuid() == storyId);
        // The event names the friend as viewer; the stranger's count, read after settling, must be
        // zero.
        viewed.GetProperty("viewerId").GetGuid().Should().Be(friend.Id);
        (await stranger.CountSettledAsync("story_viewed")).Should().Be(0);
        var mine = await owner.Client.GetAsync($"/api/stories/user/{owner.Id}").OkJson();
        mine.GetProperty("stories")[0].GetProperty("viewersCount").GetInt32().Should().Be(1);
    }

    [Fact]
    public async Task Viewers_AreForTheOwnerOnly()
    {
        var (owner, friend, storyId) = await StoryAsync();
        await friend.Client.PostAsync($"/api/stories/{storyId}/view", null).OkJson();

        // Only the owner may list viewers; the friend gets 403.
        var viewers = await owner.Client.GetAsync($"/api/stories/{storyId}/viewers").OkJson();

        viewers.EnumerateArray().Select(v => v.GetProperty("id").GetGuid()).Should().Equal(friend.Id);
        (await friend.Client.GetAsync($"/api/stories/{storyId}/viewers").Status()).Should().Be(403);
    }

    [Fact]
    public async Task React_SendsTheOwnerAMessageThenReactsOnIt_AndTellsNoOneElse()
    {
        var (owner, friend, storyId) = await StoryAsync();
        await using var stranger = await program.ConnectAsync(await program.RegisterAsync(), "story_reaction");

        // The first reaction is expected to become a message whose content is that emoji. The
        // second should land as a reaction on that same message rather than as a new message.
        await friend.Client.PostAsJsonAsync($"/api/stories/{storyId}/reaction", new { emoji = "🔥" }).OkJson();
        await friend.Client.PostAsJsonAsync($"/api/stories/{storyId}/reaction", new { emoji = "❤" }).OkJson();
        // The owner's own reaction goes to their favorites chat, not to a chat with someone else.
        await owner.Client.PostAsJsonAsync($"/api/stories/{storyId}/reaction", new { emoji = "👍" }).OkJson();

        // The message also carries the story id and quotes the story's text.
        var message = (await PersonalChatMessagesAsync(owner, friend.Id)).EnumerateArray().Single();
        message.GetProperty("content").GetString().Should().Be("🔥");
        message.GetProperty("storyId").GetGuid().Should().Be(storyId);
        message.GetProperty("quote").GetString().Should().Be("My day");
        message.GetProperty("reactions").EnumerateArray().Select(r => r.GetProperty("emoji").GetString()).Should().Equal("❤");
        // The favorites endpoint answers the owner's favorites chat, whose first message must be
        // the owner's own reaction.
        var favorites = (await owner.Client.PostAsync("/api/chats/favorites", null).OkJson()).GetProperty("id").GetGuid();
        (await owner.Client.GetAsync($"/api/messages/chat/{favorites}").OkJson())[0].GetProperty("content").GetString().Should().Be("👍");
        (await stranger.CountSettledAsync("story_reaction")).Should().Be(0);
    }

    [Fact]
    public async Task RemoveReaction_TakesItOffTheStory()
    {
        var (owner, friend, storyId) = await StoryAsync();
        await friend.Client.PostAsJsonAsync($"/api/stories/{storyId}/reaction", new { emoji = "🔥" }).OkJson();

        // DeleteAsync cannot carry a body, so the request is built by hand to send the emoji as
        // JSON.
        await friend.Client.SendAsync(new HttpRequestMessage(HttpMethod.Delete, $"/api/stories/{storyId}/reaction") { Content = JsonContent.Create(new { emoji = "🔥" }) }).OkJson();

        var mine = await owner.Client.GetAsync($"/api/stories/user/{owner.Id}").OkJson();
        mine.GetProperty("stories")[0].GetProperty("reactions").GetArrayLength().Should().Be(0);
    }

    [Fact]
    public async Task Reply_SendsTheOwnerAMessageAboutTheStory_AndTellsNoOneElse()
    {
        var (owner, friend, storyId) = await StoryAsync();
        // An unrelated user listens for story_reply and must receive none.
        await using var stranger = await program.ConnectAsync(await program.RegisterAsync(), "story_reply");

        await friend.Client.PostAsJsonAsync($"/api/stories/{storyId}/reply", new { content = "Nice!" }).OkJson();

        // The reply becomes the only message in the owner's personal chat with the friend, tied to
        // the story by its id.
        var message = (await PersonalChatMessagesAsync(owner, friend.Id)).EnumerateArray().Single();
        message.GetProperty("content").GetString().Should().Be("Nice!");
        message.GetProperty("storyId").GetGuid().Should().Be(storyId);
        (await stranger.CountSettledAsync("story_reply")).Should().Be(0);
    }

    [Fact]
    public async Task Replies_AreForTheOwnerOnly()
    {
        var (owner, friend, storyId) = await StoryAsync();
        await friend.Client.PostAsJsonAsync($"/api/stories/{storyId}/reply", new { content = "Nice!" }).OkJson();

        // The owner sees the reply text, while the friend, though its author, gets 403.
        var replies = await owner.Client.GetAsync($"/api/stories/{storyId}/replies").OkJson();

        replies.EnumerateArray().Select(r => r.GetProperty("content").GetString()).Should().Equal("Nice!");
        (await friend.Client.GetAsync($"/api/stories/{storyId}/replies").Status()).Should().Be(403);
    }

    [Fact]
    public async Task Delete_IsForTheOwnerOnly()
    {
        var (owner, friend, storyId) = await StoryAsync();
        // The story has a view recorded before it is deleted.
        await friend.Client.PostAsync($"/api/stories/{storyId}/view", null).OkJson();

        (await friend.Client.DeleteAsync($"/api/stories/{storyId}").Status()).Should().Be(403);
        // After the friend's delete got 403, the owner's delete succeeds, and a repeat then
        // answers 404.
        await owner.Client.DeleteAsync($"/api/stories/{storyId}").OkJson();

        (await owner.Client.DeleteAsync($"/api/stories/{storyId}").Status()).Should().Be(404);
    }
}
