using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Vortex.Modules.Identity.Domain;
using Vortex.Modules.Chats.Domain;
namespace Vortex.Host.Controllers;
[Authorize]
[ApiController]
[Route("api/chats")]
public sealed class ChatsController : ControllerBase
{
    private readonly ISender _sender;
    private readonly Vortex.Shared.Kernel.IUserContext _userContext;
    private readonly IUserRepository _userRepository;

    public ChatsController(ISender sender, Vortex.Shared.Kernel.IUserContext userContext, IUserRepository userRepository)
    {
        _sender = sender;
        _userContext = userContext;
        _userRepository = userRepository;
    }

    [HttpGet]
    public async Task<IActionResult> GetChats([FromServices] IChatRepository chatRepository, [FromServices] IMessageRepository messageRepository, CancellationToken ct)
    {
        var chats = await chatRepository.GetUserChatsAsync(_userContext.UserId, ct);
        var result = new List<object>();

        bool hasFavorites = false;
        foreach (var c in chats)
        {
            if (c.Type == ChatType.Favorites)
            {
                if (hasFavorites) continue;
                hasFavorites = true;
            }

            var members = new List<object>();
            foreach (var m in c.Members)
            {
                var user = await _userRepository.GetByIdAsync(m.UserId, ct);
                members.Add(new
                {
                    id = m.Id,
                    userId = m.UserId,
                    role = m.Role,
                    isPinned = m.IsPinned,
                    user = user != null ? new
                    {
                        id = user.Id,
                        username = user.Username,
                        displayName = user.DisplayName,
                        avatar = user.Avatar,
                        isOnline = false,
                        lastSeenAt = DateTime.UtcNow
                    } : null
                });
            }

            var chatMessages = await messageRepository.GetChatMessagesAsync(c.Id, 1, 0, ct);
            var messagesList = new List<object>();
            if (chatMessages.Any())
            {
                var m = chatMessages.First();
                var senderObj = await _userRepository.GetByIdAsync(m.SenderId, ct);
                var reactionsWithUser = new List<object>();
                foreach (var r in m.Reactions)
                {
                    var rUser = await _userRepository.GetByIdAsync(r.UserId, ct);
                    reactionsWithUser.Add(new
                    {
                        id = r.Id,
                        emoji = r.Emoji,
                        userId = r.UserId,
                        user = rUser != null ? new { id = rUser.Id, username = rUser.Username, displayName = rUser.DisplayName } : new { id = r.UserId, username = "unknown", displayName = "Unknown" }
                    });
                }
                
                messagesList.Add(new
                {
                    id = m.Id,
                    chatId = m.ChatId,
                    senderId = m.SenderId,
                    content = m.Content,
                    type = m.Type,
                    replyToId = m.ReplyToId,
                    quote = m.Quote,
                    isEdited = m.IsEdited,
                    isDeleted = m.IsDeleted,
                    createdAt = m.CreatedAt,
                    media = m.Media.ToList(),
                    sender = senderObj != null ? new
                    {
                        id = senderObj.Id,
                        username = senderObj.Username,
                        displayName = senderObj.DisplayName,
                        avatar = senderObj.Avatar
                    } : new
                    {
                        id = m.SenderId,
                        username = "unknown",
                        displayName = "Unknown",
                        avatar = (string?)null
                    },
                    reactions = reactionsWithUser,
                    readReceipts = m.ReadBy.Select(r => new { userId = r.UserId }).ToList()
                });
            }

            result.Add(new
            {
                id = c.Id,
                type = c.Type.ToString().ToLowerInvariant(),
                name = c.Type == ChatType.Favorites ? "Избранное" : c.Name,
                avatar = c.Avatar,
                createdAt = c.CreatedAt,
                members = members,
                messages = messagesList,
                unreadCount = 0
            });
        }

        return Ok(result);
    }

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] CreateChatRequest request)
    {
        var command = new Vortex.Modules.Chats.Application.Chats.Create.CreateChatCommand(request.Name, request.Type, request.MemberIds);
        var result = await _sender.Send(command);
        if (result.IsFailure)
        {
            return BadRequest(result.Error);
        }
        return Ok(result.Value);
    }

    public sealed record CreatePersonalChatRequest(Guid UserId);
    [HttpPost("personal")]
    public async Task<IActionResult> CreatePersonal([FromBody] CreatePersonalChatRequest request, CancellationToken ct)
    {
        var command = new Vortex.Modules.Chats.Application.Chats.Create.CreateChatCommand(string.Empty, ChatType.Personal, new List<Guid> { _userContext.UserId, request.UserId });
        var result = await _sender.Send(command, ct);
        if (result.IsFailure) return BadRequest(result.Error);
        return Ok(await MapChatAsync(result.Value, ct));
    }

    public sealed record CreateGroupChatRequest(string Name, List<Guid> MemberIds);
    [HttpPost("group")]
    public async Task<IActionResult> CreateGroup([FromBody] CreateGroupChatRequest request, CancellationToken ct)
    {
        var memberIds = request.MemberIds.ToList();
        if (!memberIds.Contains(_userContext.UserId))
        {
            memberIds.Add(_userContext.UserId);
        }
        var command = new Vortex.Modules.Chats.Application.Chats.Create.CreateChatCommand(request.Name, ChatType.Group, memberIds);
        var result = await _sender.Send(command, ct);
        if (result.IsFailure) return BadRequest(result.Error);
        return Ok(await MapChatAsync(result.Value, ct));
    }

    [HttpPost("favorites")]
    public async Task<IActionResult> GetOrCreateFavorites(CancellationToken ct)
    {
        var command = new Vortex.Modules.Chats.Application.Chats.GetOrCreateFavorites.GetOrCreateFavoritesCommand(_userContext.UserId);
        var result = await _sender.Send(command, ct);
        if (result.IsFailure) return BadRequest(result.Error);
        return Ok(await MapChatAsync(result.Value, ct));
    }

    public sealed record UpdateChatRequest(string? Name);
    [HttpPut("{id:guid}")]
    public async Task<IActionResult> UpdateChat(Guid id, [FromBody] UpdateChatRequest request, [FromServices] IChatRepository chatRepository, [FromServices] Vortex.Modules.Chats.Application.Abstractions.IChatsUnitOfWork uow, CancellationToken ct)
    {
        var chat = await chatRepository.GetByIdAsync(id, ct);
        if (chat == null || !chat.Members.Any(m => m.UserId == _userContext.UserId)) return NotFound();
        if (request.Name != null) chat.UpdateName(request.Name);
        chatRepository.Update(chat);
        await uow.SaveChangesAsync(ct);
        return Ok(await MapChatAsync(id, ct));
    }

    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> LeaveOrDeleteChat(Guid id, [FromServices] IChatRepository chatRepository, [FromServices] Vortex.Modules.Chats.Application.Abstractions.IChatsUnitOfWork uow, CancellationToken ct)
    {
        var chat = await chatRepository.GetByIdAsync(id, ct);
        if (chat == null || !chat.Members.Any(m => m.UserId == _userContext.UserId)) return NotFound();

        if (chat.Type == ChatType.Group) // Just leave group
        {
            chat.RemoveMember(_userContext.UserId);
            chatRepository.Update(chat);
        }
        else
        {
            chatRepository.Remove(chat);
        }
        await uow.SaveChangesAsync(ct);
        return Ok(new { success = true });
    }

    [HttpPost("{id:guid}/clear")]
    public async Task<IActionResult> ClearChat(Guid id, [FromServices] IChatRepository chatRepository, [FromServices] Vortex.Modules.Chats.Application.Abstractions.IChatsUnitOfWork uow, CancellationToken ct)
    {
        var chat = await chatRepository.GetByIdAsync(id, ct);
        if (chat == null || !chat.Members.Any(m => m.UserId == _userContext.UserId)) return NotFound();
        return Ok(new { status = "Cleared" });
    }

    [HttpPost("{id:guid}/pin")]
    public async Task<IActionResult> TogglePin(Guid id, [FromServices] IChatRepository chatRepository, [FromServices] Vortex.Modules.Chats.Application.Abstractions.IChatsUnitOfWork uow, CancellationToken ct)
    {
        var chat = await chatRepository.GetByIdAsync(id, ct);
        if (chat == null) return NotFound();
        var member = chat.Members.FirstOrDefault(m => m.UserId == _userContext.UserId);
        if (member == null) return NotFound();
        member.TogglePin();
        chatRepository.Update(chat);
        await uow.SaveChangesAsync(ct);
        return Ok(new { isPinned = member.IsPinned });
    }

    public sealed record AddMembersRequest(List<Guid> UserIds);
    [HttpPost("{id:guid}/members")]
    public async Task<IActionResult> AddMembers(Guid id, [FromBody] AddMembersRequest request, [FromServices] IChatRepository chatRepository, [FromServices] Vortex.Modules.Chats.Application.Abstractions.IChatsUnitOfWork uow, CancellationToken ct)
    {
        var chat = await chatRepository.GetByIdAsync(id, ct);
        if (chat == null || !chat.Members.Any(m => m.UserId == _userContext.UserId)) return NotFound();
        foreach (var userId in request.UserIds)
        {
            chat.AddMember(userId, "member");
        }
        chatRepository.Update(chat);
        await uow.SaveChangesAsync(ct);
        return Ok(await MapChatAsync(id, ct));
    }

    [HttpDelete("{id:guid}/members/{userId:guid}")]
    public async Task<IActionResult> RemoveMember(Guid id, Guid userId, [FromServices] IChatRepository chatRepository, [FromServices] Vortex.Modules.Chats.Application.Abstractions.IChatsUnitOfWork uow, CancellationToken ct)
    {
        var chat = await chatRepository.GetByIdAsync(id, ct);
        if (chat == null || !chat.Members.Any(m => m.UserId == _userContext.UserId)) return NotFound();
        chat.RemoveMember(userId);
        chatRepository.Update(chat);
        await uow.SaveChangesAsync(ct);
        return Ok(await MapChatAsync(id, ct));
    }

    [HttpPost("{id:guid}/avatar")]
    public async Task<IActionResult> UploadGroupAvatar(Guid id, IFormFile? avatar, [FromServices] IChatRepository chatRepository, [FromServices] Vortex.Modules.Chats.Application.Abstractions.IChatsUnitOfWork uow, CancellationToken ct)
    {
        var chat = await chatRepository.GetByIdAsync(id, ct);
        if (chat == null || !chat.Members.Any(m => m.UserId == _userContext.UserId)) return NotFound();
        if (avatar == null || avatar.Length == 0) return BadRequest("No file");

        var uploadsPath = Path.Combine(Directory.GetCurrentDirectory(), "uploads", "avatars");
        if (!Directory.Exists(uploadsPath)) Directory.CreateDirectory(uploadsPath);

        var fileName = $"{Guid.NewGuid()}{Path.GetExtension(avatar.FileName)}";
        var filePath = Path.Combine(uploadsPath, fileName);

        using (var stream = new FileStream(filePath, FileMode.Create))
        {
            await avatar.CopyToAsync(stream, ct);
        }

        var url = "/uploads/avatars/" + fileName;
        chat.UpdateAvatar(url);
        chatRepository.Update(chat);
        await uow.SaveChangesAsync(ct);

        return Ok(await MapChatAsync(id, ct));
    }

    [HttpDelete("{id:guid}/avatar")]
    public async Task<IActionResult> RemoveGroupAvatar(Guid id, [FromServices] IChatRepository chatRepository, [FromServices] Vortex.Modules.Chats.Application.Abstractions.IChatsUnitOfWork uow, CancellationToken ct)
    {
        var chat = await chatRepository.GetByIdAsync(id, ct);
        if (chat == null || !chat.Members.Any(m => m.UserId == _userContext.UserId)) return NotFound();
        chat.UpdateAvatar(null);
        chatRepository.Update(chat);
        await uow.SaveChangesAsync(ct);
        return Ok(await MapChatAsync(id, ct));
    }

    private async Task<object> MapChatAsync(Guid chatId, CancellationToken ct)
    {
        var chatRepository = HttpContext.RequestServices.GetRequiredService<IChatRepository>();
        var chat = await chatRepository.GetByIdAsync(chatId, ct);
        if (chat == null) return new { };

        var members = new List<object>();
        foreach (var m in chat.Members)
        {
            var user = await _userRepository.GetByIdAsync(m.UserId, ct);
            members.Add(new
            {
                id = m.Id,
                userId = m.UserId,
                role = m.Role,
                isPinned = m.IsPinned,
                user = user != null ? new
                {
                    id = user.Id,
                    username = user.Username,
                    displayName = user.DisplayName,
                    avatar = user.Avatar,
                    isOnline = false,
                    lastSeenAt = DateTime.UtcNow
                } : null
            });
        }

        return new
        {
            id = chat.Id,
            type = chat.Type.ToString().ToLowerInvariant(),
            name = chat.Type == ChatType.Favorites ? "Избранное" : chat.Name,
            avatar = chat.Avatar,
            createdAt = chat.CreatedAt,
            members = members,
            messages = new List<object>(),
            unreadCount = 0
        };
    }
}

public sealed record CreateChatRequest(string Name, ChatType Type, List<Guid> MemberIds);
