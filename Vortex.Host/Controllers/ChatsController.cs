/*
 * Serves the chat HTTP API for the signed-in caller: listing chats, creating personal, group and
 * favorites chats, renaming, leaving, clearing, pinning, managing members and setting group
 * avatars. Creation and clearing go through MediatR commands sent with ISender, while the other
 * edits load the chat from IChatRepository, call its domain methods, mark it updated and commit
 * through IChatsUnitOfWork. Most actions that change a chat answer with MapChatAsync, which
 * reloads the chat and builds nearly the JSON shape GetChats yields, looking up member and sender
 * profiles one at a time through IUserRepository. Avatar images are written under uploads/avatars
 * in the working directory and kept on the chat as a relative URL.
 */
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Processing;
using Vortex.Modules.Chats.Application.Chats.Create;
using Vortex.Modules.Chats.Application.Messages.Delete;
using Vortex.Modules.Chats.Domain;
using Vortex.Modules.Chats.Application.Abstractions;
using Vortex.Modules.Identity.Domain;
using Vortex.Shared.Kernel;


namespace Vortex.Host.Controllers;

/// <summary>
/// Every action needs an authenticated caller, and _userContext.UserId is taken as that caller in
/// all membership and ownership checks below.
/// </summary>
[Authorize]
[ApiController]
[Route("api/chats")]
public sealed class ChatsController : ControllerBase
{
    private readonly ISender _sender;
    private readonly IUserContext _userContext;
    /// <summary>
    /// Resolves user profiles for members, message senders and reactors, both here and in
    /// MapChatAsync.
    /// </summary>
    private readonly IUserRepository _userRepository;

    public ChatsController(ISender sender, IUserContext userContext, IUserRepository userRepository)
    {
        _sender = sender;
        _userContext = userContext;
        _userRepository = userRepository;
    }

    [HttpGet]
    public async Task<IActionResult> GetChats(
        [FromServices] IChatRepository chatRepository,
        [FromServices] IMessageRepository messageRepository,
        CancellationToken ct)
    {
        
        // Only chats the repository links to the caller are listed, so no separate membership
        // check is needed in this action.
        var chats = await chatRepository.GetUserChatsAsync(_userContext.UserId, ct);

        var result = new List<object>();
        // Only the first Favorites chat in the repository's order is returned; any further
        // Favorites chats are skipped, so the client sees at most one.
        var hasFavorites = false;

        foreach (var c in chats)
        {
            if (c.Type == ChatType.Favorites)
            {
                if (hasFavorites)
                {
                    continue;
                }
                hasFavorites = true;
            }
            var members = new List<object>();
            foreach (var m in c.Members)
            {
                // A member whose user record is gone still appears, with User set to null rather
                // than being dropped.
                var user = await _userRepository.GetByIdAsync(m.UserId, ct);
                members.Add(new
                {
                    m.Id,
                    m.UserId,
                    m.Role,
                    m.IsPinned,
                    User = user != null ? new 
                    { 
                        user.Id, 
                        user.Username, 
                        user.DisplayName, 
                        user.Avatar,
                        IsOnline = false,
                        LastSeen = DateTime.UtcNow
                    } : null
                });
            }

            // Only the first message the repository returns for the arguments 1 and 0 goes into
            // Messages, as the chat's preview; an empty chat gives an empty list.
            var chatMessages = await messageRepository.GetChatMessagesAsync(c.Id, 1, 0, ct);
            var messagesList = new List<object>();
            if (chatMessages.Any())
            {
                var m = chatMessages.First();
                var senderObj = await _userRepository.GetByIdAsync(m.SenderId, ct);
                var reactionsWithUser = new List<object>();
                foreach (var r in m.Reactions)
                {
                    // Reactions are resolved per user; a missing user becomes an "unknown"
                    // placeholder with the original id, so the reaction count is kept.
                    var rUser = await _userRepository.GetByIdAsync(r.UserId, ct);
                    reactionsWithUser.Add(new 
                    {
                        r.Id,
                        r.Emoji,
                        r.UserId,
                        User = rUser != null ? new { rUser.Id, rUser.Username, rUser.DisplayName } : new { Id = r.UserId, Username = "unknown", DisplayName = "Unknown" }
                    });
                }

                messagesList.Add(new
                {
                    m.Id,
                    m.ChatId,
                    m.SenderId,
                    m.Content,
                    m.Type,
                    m.ReplyToId,
                    m.Quote,
                    m.StoryId,
                    m.StoryMediaUrl,
                    m.StoryMediaType,
                    m.IsEdited,
                    m.IsDeleted,
                    m.CreatedAt,
                    Media = m.Media.ToList(),
                    Sender = senderObj != null ? new { senderObj.Id, senderObj.Username, senderObj.DisplayName, senderObj.Avatar } : new { Id = m.SenderId, Username = "unknown", DisplayName = "Unknown", Avatar = (string?)null },
                    Reactions = reactionsWithUser,
                    ReadBy = m.ReadBy.Select(r => new { r.UserId }).ToList()
                });
            }

            result.Add(new
            {
                c.Id,
                Type = c.Type.ToString().ToLowerInvariant(),
                Name = c.Type == ChatType.Favorites ? "Избранное" : (c.Type == ChatType.Personal ? null : c.Name),
                c.Description,
                c.Avatar,
                c.CreatedAt,
                Members = members,
                Messages = messagesList,
                UnreadCount = 0
            });
        }

        return Ok(result);
    }

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] CreateChatRequest request)
    {
        // Fields pass through unchanged, including the client-chosen Type, and validation is left
        // to the command handler, whose failure becomes a 400 with its error.
        var command = new CreateChatCommand(
            request.Name,
            request.Type,
            request.MemberIds);

        var result = await _sender.Send(command);

        if (result.IsFailure)
        {
            return BadRequest(result.Error);
        }

        return Ok(result.Value);
    }

    [HttpPost("personal")]
    public async Task<IActionResult> CreatePersonal(
        [FromBody] CreatePersonalChatRequest request,
        CancellationToken ct)
    {
        // The caller is always put first and the target second; the stored name is empty, since
        // personal chats are shown without one.
        var command = new CreateChatCommand(
            string.Empty,
            ChatType.Personal,
            new List<Guid> { _userContext.UserId, request.UserId });

        var result = await _sender.Send(command, ct);

        if (result.IsFailure) return BadRequest(result.Error);

        return Ok(await MapChatAsync(result.Value, ct));
    }

    [HttpPost("group")]
    public async Task<IActionResult> CreateGroup(
        [FromBody] CreateGroupChatRequest request,
        CancellationToken ct)
    {
        // The caller is moved to the front of the member list, e.g. [A, me, B] becomes [me, A, B];
        // List.Remove drops only the first occurrence of the caller.
        var memberIds = request.MemberIds.ToList();
        if (memberIds.Contains(_userContext.UserId))
        {
            memberIds.Remove(_userContext.UserId);
        }
        memberIds.Insert(0, _userContext.UserId);

        var command = new CreateChatCommand(
            request.Name,
            ChatType.Group,
            memberIds);

        var result = await _sender.Send(command, ct);

        if (result.IsFailure) return BadRequest(result.Error);

        return Ok(await MapChatAsync(result.Value, ct));
    }

    [HttpPost("favorites")]
    public async Task<IActionResult> GetOrCreateFavorites(CancellationToken ct)
    {
        // The command both looks up and creates, so calling this endpoint again returns the
        // caller's existing Favorites chat instead of failing.
        var command = new Vortex.Modules.Chats.Application.Chats.GetOrCreateFavorites.GetOrCreateFavoritesCommand(_userContext.UserId);
        var result = await _sender.Send(command, ct);

        if (result.IsFailure) return BadRequest(result.Error);

        return Ok(await MapChatAsync(result.Value, ct));
    }

    [HttpPut("{id:guid}")]
    public async Task<IActionResult> UpdateChat(
        Guid id,
        [FromBody] UpdateChatRequest request,
        [FromServices] IChatRepository chatRepository,
        [FromServices] IChatsUnitOfWork uow,
        CancellationToken ct)
    {
        var chat = await chatRepository.GetByIdAsync(id, ct);
        // A missing chat and a chat the caller does not belong to both give 404, so non-members
        // learn nothing about the chat.
        if (chat == null || !chat.Members.Any(m => m.UserId == _userContext.UserId)) return NotFound();

        // A null field means leave it unchanged, so a body with only Description keeps the current
        // name.
        if (request.Name != null) chat.UpdateName(request.Name);
        if (request.Description != null) chat.UpdateDescription(request.Description);

        chatRepository.Update(chat);
        await uow.SaveChangesAsync(ct);

        // The reply is rebuilt from the chat reloaded by id after the save, not from the object
        // edited above.
        return Ok(await MapChatAsync(id, ct));
    }

    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> LeaveOrDeleteChat(
        Guid id,
        [FromServices] IChatRepository chatRepository,
        [FromServices] IChatsUnitOfWork uow,
        CancellationToken ct)
    {
        var chat = await chatRepository.GetByIdAsync(id, ct);
        if (chat == null || !chat.Members.Any(m => m.UserId == _userContext.UserId)) return NotFound();

        // In a group the caller just leaves and the chat stays for the others; any other chat type
        // is deleted as a whole, for every member.
        if (chat.Type == ChatType.Group)
        {
            chat.RemoveMember(_userContext.UserId);
            chatRepository.Update(chat);
        }
        else
        {
            chatRepository.Remove(chat);
        }

        await uow.SaveChangesAsync(ct);

        return Ok(new { Success = true });
    }

    [HttpPost("{id:guid}/clear")]
    public async Task<IActionResult> ClearChat(
        Guid id,
        [FromServices] IChatRepository chatRepository,
        [FromServices] IMessageRepository messageRepository,
        [FromServices] IChatsUnitOfWork uow,
        CancellationToken ct)
    {
        var chat = await chatRepository.GetByIdAsync(id, ct);
        if (chat == null || !chat.Members.Any(m => m.UserId == _userContext.UserId)) return NotFound();

        // Every message of the chat is hidden for the caller only.
        var messages = await messageRepository.GetChatMessagesAsync(id, int.MaxValue, 0, ct);
        // The final false is passed to the delete command together with the caller's id; the
        // command's result is not checked, so the reply is "Cleared" whatever it returns.
        await _sender.Send(new DeleteMessagesCommand(id, _userContext.UserId, messages.Select(m => m.Id).ToList(), false), ct);

        return Ok(new { Message = "Cleared" });
    }

    [HttpPost("{id:guid}/pin")]
    public async Task<IActionResult> TogglePin(
        Guid id,
        [FromServices] IChatRepository chatRepository,
        [FromServices] IChatsUnitOfWork uow,
        CancellationToken ct)
    {
        var chat = await chatRepository.GetByIdAsync(id, ct);
        // The chat and membership checks are split here because the member entity itself is
        // needed; the pin flag lives on that member, so only the caller's view of the chat
        // changes.
        if (chat == null) return NotFound();

        var member = chat.Members.FirstOrDefault(m => m.UserId == _userContext.UserId);
        if (member == null) return NotFound();

        member.TogglePin();
        chatRepository.Update(chat);
        await uow.SaveChangesAsync(ct);

        // Reports the flag after the toggle, so two calls in a row return true then false if it
        // started unpinned.
        return Ok(new { IsPinned = member.IsPinned });
    }

    [HttpPost("{id:guid}/members")]
    public async Task<IActionResult> AddMembers(
        Guid id,
        [FromBody] AddMembersRequest request,
        [FromServices] IChatRepository chatRepository,
        [FromServices] IChatsUnitOfWork uow,
        CancellationToken ct)
    {
        var chat = await chatRepository.GetByIdAsync(id, ct);
        if (chat == null || !chat.Members.Any(m => m.UserId == _userContext.UserId)) return NotFound();

        // Any member of the chat can add users, each with the Member role; how duplicates or
        // existing members are handled is up to Chat.AddMember.
        foreach (var userId in request.UserIds)
        {
            chat.AddMember(userId, ChatRole.Member);
        }

        chatRepository.Update(chat);
        await uow.SaveChangesAsync(ct);

        return Ok(await MapChatAsync(id, ct));
    }

    [HttpDelete("{id:guid}/members/{userId:guid}")]
    public async Task<IActionResult> RemoveMember(
        Guid id,
        Guid userId,
        [FromServices] IChatRepository chatRepository,
        [FromServices] IChatsUnitOfWork uow,
        CancellationToken ct)
    {
        var chat = await chatRepository.GetByIdAsync(id, ct);
        if (chat == null || !chat.Members.Any(m => m.UserId == _userContext.UserId)) return NotFound();
        // Only an admin or the owner may remove someone else; any member may remove themselves.
        if (userId != _userContext.UserId && chat.Members.Single(m => m.UserId == _userContext.UserId).Role is not (ChatRole.Admin or ChatRole.Owner)) return Forbid();

        // The reply is built after removal and MapChatAsync does no membership check, so a caller
        // who removed themselves still receives the chat.
        chat.RemoveMember(userId);
        chatRepository.Update(chat);
        await uow.SaveChangesAsync(ct);

        return Ok(await MapChatAsync(id, ct));
    }

    [HttpPost("{id:guid}/avatar")]
    public async Task<IActionResult> UploadGroupAvatar(
        Guid id,
        IFormFile avatar,
        [FromServices] IChatRepository chatRepository,
        [FromServices] IChatsUnitOfWork uow,
        CancellationToken ct)
    {
        var chat = await chatRepository.GetByIdAsync(id, ct);
        if (chat == null || !chat.Members.Any(m => m.UserId == _userContext.UserId)) return NotFound();

        // This check runs after the membership check, so a non-member sending no file gets 404
        // rather than 400.
        if (avatar == null || avatar.Length == 0) return BadRequest("No file");

        var uploadsPath = Path.Combine(Directory.GetCurrentDirectory(), "uploads", "avatars");
        if (!Directory.Exists(uploadsPath)) Directory.CreateDirectory(uploadsPath);

        IImageFormat? format;
        try
        {
            using var detectStream = avatar.OpenReadStream();
            // The format is detected from the file's bytes, not from its name or content type, and
            // this stream is closed before the copy below.
            format = await Image.DetectFormatAsync(detectStream, ct);
        }
        catch (UnknownImageFormatException)
        {
            return BadRequest("Unsupported image format");
        }
        // ImageSharp 2 answers null, rather than throwing, for a stream it can't read.
        if (format is null) return BadRequest("Unsupported image format");

        // The client's extension is kept only if the detected format lists it, compared ignoring
        // case; a PNG named photo.JPG is saved with the format's first listed extension instead.
        var extension = Path.GetExtension(avatar.FileName).TrimStart('.');
        if (!format.FileExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
        {
            extension = format.FileExtensions.First();
        }

        // A fresh Guid file name keeps uploads from overwriting each other and ignores the
        // client's base name.
        var fileName = $"{Guid.NewGuid()}.{extension}";
        var filePath = Path.Combine(uploadsPath, fileName);

        using (var stream = new FileStream(filePath, FileMode.Create))
        {
            // The uploaded bytes are copied as they are, without being decoded or re-encoded.
            await avatar.CopyToAsync(stream, ct);
        }

        // The stored URL mirrors the folder under the working directory; the old avatar file is
        // left on disk when replaced.
        var url = $"/uploads/avatars/{fileName}";
        chat.UpdateAvatar(url);

        chatRepository.Update(chat);
        await uow.SaveChangesAsync(ct);

        return Ok(await MapChatAsync(id, ct));
    }

    [HttpPost("{id:guid}/avatar/crop")]
    public async Task<IActionResult> CropGroupAvatar(
        Guid id,
        [FromForm] IFormFile avatar,
        [FromForm] int x,
        [FromForm] int y,
        [FromForm] int width,
        [FromForm] int height,
        [FromServices] IChatRepository chatRepository,
        [FromServices] IChatsUnitOfWork uow,
        CancellationToken ct)
    {
        var chat = await chatRepository.GetByIdAsync(id, ct);
        if (chat == null || !chat.Members.Any(m => m.UserId == _userContext.UserId)) return NotFound();

        if (avatar == null || avatar.Length == 0) return BadRequest("No file");

        var uploadsPath = Path.Combine(Directory.GetCurrentDirectory(), "uploads", "avatars");
        if (!Directory.Exists(uploadsPath)) Directory.CreateDirectory(uploadsPath);

        // The cropped image is always re-encoded as JPEG, which is why the extension is fixed.
        var fileName = $"{Guid.NewGuid()}.jpg";
        var filePath = Path.Combine(uploadsPath, fileName);

        try
        {
            using var inputStream = avatar.OpenReadStream();
            using var image = await Image.LoadAsync(inputStream);

            // The crop box is clamped into the image so Crop always gets a valid rectangle. For an
            // 800x600 image with x=700, y=-10, width=300, height=1000: startX=700, startY=0,
            // rectWidth=min(300,100)=100, rectHeight=min(1000,600)=600; a width of 0 or less
            // becomes 1.
            var startX = Math.Max(0, Math.Min(x, image.Width - 1));
            var startY = Math.Max(0, Math.Min(y, image.Height - 1));
            var rectWidth = Math.Max(1, Math.Min(width, image.Width - startX));
            var rectHeight = Math.Max(1, Math.Min(height, image.Height - startY));

            image.Mutate(ctx => ctx.Crop(new Rectangle(startX, startY, rectWidth, rectHeight)));
            // The crop is stretched to exactly 400x400, so a non-square crop such as 100x600 is
            // distorted rather than padded.
            image.Mutate(ctx => ctx.Resize(400, 400));

            await image.SaveAsJpegAsync(filePath, ct);
        }
        catch (Exception ex)
        {
            // Any failure while loading, cropping or saving ends the request here, before the chat
            // is changed, and the exception message is sent back in the 500 body.
            return StatusCode(StatusCodes.Status500InternalServerError, $"Error processing image: {ex.Message}");
        }

        var url = $"/uploads/avatars/{fileName}";
        chat.UpdateAvatar(url);

        chatRepository.Update(chat);
        await uow.SaveChangesAsync(ct);

        return Ok(await MapChatAsync(id, ct));
    }

    [HttpDelete("{id:guid}/avatar")]
    public async Task<IActionResult> RemoveGroupAvatar(
        Guid id,
        [FromServices] IChatRepository chatRepository,
        [FromServices] IChatsUnitOfWork uow,
        CancellationToken ct)
    {
        var chat = await chatRepository.GetByIdAsync(id, ct);
        if (chat == null || !chat.Members.Any(m => m.UserId == _userContext.UserId)) return NotFound();

        // Only the chat's avatar URL is cleared; no file is deleted.
        chat.UpdateAvatar(null);

        chatRepository.Update(chat);
        await uow.SaveChangesAsync(ct);

        return Ok(await MapChatAsync(id, ct));
    }

    /// <summary>
    /// Builds the chat object returned by most write actions; repositories come from the request's
    /// service provider because they are injected per action rather than through the constructor.
    /// </summary>
    private async Task<object> MapChatAsync(Guid chatId, CancellationToken ct)
    {
        var chatRepository = HttpContext.RequestServices.GetRequiredService<IChatRepository>();
        var messageRepository = HttpContext.RequestServices.GetRequiredService<IMessageRepository>();
        
        var chat = await chatRepository.GetByIdAsync(chatId, ct);
        // A chat that no longer exists maps to an empty object, not to null or an error.
        if (chat == null) return new { };

        var members = new List<object>();
        foreach (var m in chat.Members)
        {
            var user = await _userRepository.GetByIdAsync(m.UserId, ct);
            members.Add(new
            {
                m.Id,
                m.UserId,
                m.Role,
                m.IsPinned,
                User = user != null ? new 
                { 
                    user.Id, 
                    user.Username, 
                    user.DisplayName, 
                    user.Avatar,
                    IsOnline = false,
                    LastSeen = DateTime.UtcNow
                } : null
            });
        }

        var chatMessages = await messageRepository.GetChatMessagesAsync(chatId, 1, 0, ct);
        var messagesList = new List<object>();
        if (chatMessages.Any())
        {
            var m = chatMessages.First();
            var senderObj = await _userRepository.GetByIdAsync(m.SenderId, ct);

            // This message object has no Reactions field, unlike the one GetChats builds, so the
            // same chat can arrive in two slightly different shapes.
            messagesList.Add(new
            {
                m.Id,
                m.ChatId,
                m.SenderId,
                m.Content,
                m.Type,
                m.ReplyToId,
                m.Quote,
                m.StoryId,
                m.StoryMediaUrl,
                m.StoryMediaType,
                m.IsEdited,
                m.IsDeleted,
                m.CreatedAt,
                Media = m.Media.ToList(),
                Sender = senderObj != null ? new { senderObj.Id, senderObj.Username, senderObj.DisplayName, senderObj.Avatar } : new { Id = m.SenderId, Username = "unknown", DisplayName = "Unknown", Avatar = (string?)null },
                ReadBy = m.ReadBy.Select(r => new { r.UserId }).ToList()
            });
        }

        return new
        {
            Id = chat.Id,
            Type = chat.Type.ToString().ToLowerInvariant(),
            Name = chat.Type == ChatType.Favorites ? "Избранное" : (chat.Type == ChatType.Personal ? null : chat.Name),
            Description = chat.Description,
            Avatar = chat.Avatar,
            CreatedAt = chat.CreatedAt,
            Members = members,
            Messages = messagesList,
            UnreadCount = 0
        };
    }
}

/// <summary>
/// Body for the generic create endpoint; Type is taken from the client as given.
/// </summary>
public sealed record CreateChatRequest(string Name, ChatType Type, List<Guid> MemberIds);
public sealed record CreatePersonalChatRequest(Guid UserId);
/// <summary>
/// MemberIds may or may not include the caller; CreateGroup places the caller first either way.
/// </summary>
public sealed record CreateGroupChatRequest(string Name, List<Guid> MemberIds);
/// <summary>
/// Both fields are optional, and null means no change.
/// </summary>
public sealed record UpdateChatRequest(string? Name, string? Description);
/// <summary>
/// Each id is added with the Member role.
/// </summary>
public sealed record AddMembersRequest(List<Guid> UserIds);
