/*
 * Identifies one user's emoji reaction on a message to remove.
 */
using Vortex.Shared.Kernel;

namespace Vortex.Modules.Chats.Application.Messages.React;

public sealed record RemoveReactionCommand(Guid MessageId, Guid UserId, string Emoji, Guid ChatId) : ICommand;
