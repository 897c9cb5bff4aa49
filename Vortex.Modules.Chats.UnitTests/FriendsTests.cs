/*
 * Checks the friend request flow over HTTP. It covers sending, incoming and outgoing lists,
 * accepting, declining, status and direction, friend lists and removal. A request's id is read
 * from the receiver's incoming list and then used to accept, decline or delete it. StatusAsync
 * reads the status word one user sees for another.
 */
using System.Net.Http.Json;
using FluentAssertions;

namespace Vortex.Modules.Chats.UnitTests;

[Collection("program")]
public class FriendsTests(ProgramFixture program)
{
    /// <summary>
    /// Takes the first incoming request, which is this one only because a freshly registered
    /// receiver has no other request pending.
    /// </summary>
    public static async Task<Guid> RequestAsync(TestUser sender, TestUser receiver)
    {
        await sender.Client.PostAsJsonAsync("/api/friends/request", new { friendId = receiver.Id }).OkJson();
        var incoming = await receiver.Client.GetAsync("/api/friends/requests").OkJson();
        return incoming[0].GetProperty("id").GetGuid();
    }

    /// <summary>
    /// Registers a new pair for each test, so no earlier request shows up in their lists.
    /// </summary>
    private async Task<(TestUser Sender, TestUser Receiver, Guid RequestId)> RequestAsync()
    {
        var sender = await program.RegisterAsync();
        var receiver = await program.RegisterAsync();
        return (sender, receiver, await RequestAsync(sender, receiver));
    }

    private static async Task<string?> StatusAsync(TestUser user, Guid other) =>
        (await user.Client.GetAsync($"/api/friends/status/{other}").OkJson()).GetProperty("status").GetString();

    [Fact]
    public async Task SendRequest_MakesItPending()
    {
        var (sender, receiver, _) = await RequestAsync();

        (await StatusAsync(sender, receiver.Id)).Should().Be("pending");
    }

    [Fact]
    public async Task SendRequest_RefusesOneselfAndASecondRequestEitherWay()
    {
        // With one request already pending, asking oneself, asking the same user again and the
        // receiver asking back must each get 400.
        var (sender, receiver, _) = await RequestAsync();

        (await sender.Client.PostAsJsonAsync("/api/friends/request", new { friendId = sender.Id }).Status()).Should().Be(400);
        (await sender.Client.PostAsJsonAsync("/api/friends/request", new { friendId = receiver.Id }).Status()).Should().Be(400);
        (await receiver.Client.PostAsJsonAsync("/api/friends/request", new { friendId = sender.Id }).Status()).Should().Be(400);
    }

    [Fact]
    public async Task Incoming_ListsTheSender()
    {
        var (sender, receiver, _) = await RequestAsync();

        var incoming = await receiver.Client.GetAsync("/api/friends/requests").OkJson();

        // The incoming entry nests the other party under "user" and must list only the sender.
        incoming.EnumerateArray().Select(r => r.GetProperty("user").GetProperty("id").GetGuid()).Should().Equal(sender.Id);
    }

    [Fact]
    public async Task Outgoing_ListsTheReceiver()
    {
        var (sender, receiver, _) = await RequestAsync();

        var outgoing = await sender.Client.GetAsync("/api/friends/outgoing").OkJson();

        // The outgoing list mirrors incoming and must list only the receiver.
        outgoing.EnumerateArray().Select(r => r.GetProperty("user").GetProperty("id").GetGuid()).Should().Equal(receiver.Id);
    }

    [Fact]
    public async Task Accept_MakesThemFriends()
    {
        var (sender, receiver, requestId) = await RequestAsync();

        // Acceptance by the receiver must show as accepted from the sender's side.
        await receiver.Client.PostAsync($"/api/friends/{requestId}/accept", null).OkJson();

        (await StatusAsync(sender, receiver.Id)).Should().Be("accepted");
    }

    [Fact]
    public async Task AcceptOrDecline_ByAnyoneButTheReceiver_IsNotFound()
    {
        // Accept and decline by the sender answer 404, and the request stays pending as seen by
        // the receiver.
        var (sender, receiver, requestId) = await RequestAsync();

        (await sender.Client.PostAsync($"/api/friends/{requestId}/accept", null).Status()).Should().Be(404);
        (await sender.Client.PostAsync($"/api/friends/{requestId}/decline", null).Status()).Should().Be(404);
        (await StatusAsync(receiver, sender.Id)).Should().Be("pending");
    }

    [Fact]
    public async Task Decline_MarksItDeclined()
    {
        var (sender, receiver, requestId) = await RequestAsync();

        // Declining keeps the friendship with status declined but drops it from the receiver's
        // incoming list.
        await receiver.Client.PostAsync($"/api/friends/{requestId}/decline", null).OkJson();

        (await StatusAsync(sender, receiver.Id)).Should().Be("declined");
        (await receiver.Client.GetAsync("/api/friends/requests").OkJson()).GetArrayLength().Should().Be(0);
    }

    [Fact]
    public async Task List_ShowsTheFriendOnBothSides()
    {
        var (sender, receiver, requestId) = await RequestAsync();
        await receiver.Client.PostAsync($"/api/friends/{requestId}/accept", null).OkJson();

        var sendersFriends = await sender.Client.GetAsync("/api/friends").OkJson();
        var receiversFriends = await receiver.Client.GetAsync("/api/friends").OkJson();

        // Each side's list holds exactly the other user, under userId.
        sendersFriends.EnumerateArray().Select(f => f.GetProperty("userId").GetGuid()).Should().Equal(receiver.Id);
        receiversFriends.EnumerateArray().Select(f => f.GetProperty("userId").GetGuid()).Should().Equal(sender.Id);
    }

    [Fact]
    public async Task Status_TellsDirectionSelfAndNone()
    {
        var (sender, receiver, _) = await RequestAsync();

        // Seen by the receiver the request is incoming. A user asking about themself gets "self",
        // and an unknown id gets "none".
        var incoming = await receiver.Client.GetAsync($"/api/friends/status/{sender.Id}").OkJson();

        incoming.GetProperty("direction").GetString().Should().Be("incoming");
        (await StatusAsync(sender, sender.Id)).Should().Be("self");
        (await StatusAsync(sender, Guid.NewGuid())).Should().Be("none");
    }

    [Fact]
    public async Task Remove_DeletesTheFriendshipSoANewRequestCanFollow()
    {
        var (sender, receiver, requestId) = await RequestAsync();
        await receiver.Client.PostAsync($"/api/friends/{requestId}/accept", null).OkJson();

        // The sender can delete by the request id after acceptance. Status then reads "none", and
        // a new request the other way succeeds, so no old row blocks it.
        await sender.Client.DeleteAsync($"/api/friends/{requestId}").OkJson();

        (await StatusAsync(receiver, sender.Id)).Should().Be("none");
        await receiver.Client.PostAsJsonAsync("/api/friends/request", new { friendId = sender.Id }).OkJson();
    }
}
