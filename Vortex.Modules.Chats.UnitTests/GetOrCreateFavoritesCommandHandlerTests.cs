/*
 * Unit tests for a handler that gets a user's favorites chat, using NSubstitute fakes for the chat
 * repository and unit of work. One test checks that an existing chat's id is returned with nothing
 * added or saved. The other checks that a missing chat is created, added once and saved once.
 */
using FluentAssertions;
using NSubstitute;
using Vortex.Modules.Chats.Application.Chats.GetOrCreateFavorites;
using Vortex.Modules.Chats.Domain;

namespace Vortex.Modules.Chats.UnitTests;

public class GetOrCreateFavoritesCommandHandlerTests
{
    private readonly IChatRepository _chatRepository;
    private readonly Application.Abstractions.IChatsUnitOfWork _unitOfWork;
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh handler and fresh
    /// substitutes.
    /// </summary>
    private readonly GetOrCreateFavoritesCommandHandler _handler;

    public GetOrCreateFavoritesCommandHandlerTests()
    {
        _chatRepository = Substitute.For<IChatRepository>();
        _unitOfWork = Substitute.For<Application.Abstractions.IChatsUnitOfWork>();
        _handler = new GetOrCreateFavoritesCommandHandler(_chatRepository, _unitOfWork);
    }

    [Fact]
    public async Task Handle_ShouldReturnExistingChat_WhenFavoritesAlreadyExists()
    {
        // Arrange
        var userId = Guid.NewGuid();
        // The chat is created directly so its Id can be compared with the id the handler returns.
        var existingChat = Domain.Chat.Create("Избранное", ChatType.Favorites, null);

        _chatRepository.GetFavoritesAsync(userId, Arg.Any<CancellationToken>()).Returns(existingChat);

        var command = new GetOrCreateFavoritesCommand(userId);

        // Act
        var result = await _handler.Handle(command, CancellationToken.None);

        // Assert
        result.IsSuccess.Should().BeTrue();
        result.Value.Should().Be(existingChat.Id);
        _chatRepository.DidNotReceive().Add(Arg.Any<Chat>());
        await _unitOfWork.DidNotReceive().SaveChangesAsync(Arg.Any<CancellationToken>());
    }

    [Fact]
    public async Task Handle_ShouldCreateNewChat_WhenFavoritesDoesNotExist()
    {
        // Arrange
        var userId = Guid.NewGuid();

        // The cast gives null a type for Returns, and a null result stands for a user who has no
        // favorites chat yet.
        _chatRepository.GetFavoritesAsync(userId, Arg.Any<CancellationToken>()).Returns((Chat?)null);

        var command = new GetOrCreateFavoritesCommand(userId);

        // Act
        var result = await _handler.Handle(command, CancellationToken.None);

        // Assert
        result.IsSuccess.Should().BeTrue();
        result.Value.Should().NotBeEmpty();
        // The added chat must have the Favorites type, the same name literal as the first test,
        // and a member with the requesting user's id.
        _chatRepository.Received(1).Add(Arg.Is<Chat>(c =>
            c.Type == ChatType.Favorites &&
            c.Name == "Избранное" &&
            c.Members.Any(m => m.UserId == userId)));
        await _unitOfWork.Received(1).SaveChangesAsync(Arg.Any<CancellationToken>());
    }
}
