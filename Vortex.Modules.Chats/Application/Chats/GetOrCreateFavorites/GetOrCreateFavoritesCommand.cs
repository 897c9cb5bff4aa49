/*
 * Asks for the id of a user's favorites chat, creating it if absent.
 */
using Vortex.Shared.Kernel;

namespace Vortex.Modules.Chats.Application.Chats.GetOrCreateFavorites;

public sealed record GetOrCreateFavoritesCommand(Guid UserId) : ICommand<Guid>;
