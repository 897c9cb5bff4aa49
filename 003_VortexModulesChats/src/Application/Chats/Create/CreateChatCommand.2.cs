using System;
using System.Collections.Generic;
using Vortex.Modules.Chats.Domain;
using Vortex.Shared.Kernel;

namespace Vortex.Modules.Chats.Application.Chats.Create;

/// <summary>
/// MemberIds become plain members; the creator is not added unless listed.
/// </summary>
public sealed record CreateChatCommand(string Name, ChatType Type, List<Guid> MemberIds) : ICommand<Guid>;
