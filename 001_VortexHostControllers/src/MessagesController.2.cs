using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MediatR;
using Vortex.Modules.Chats.Application.Messages.Send;
using Vortex.Modules.Chats.Application.Messages.GetChatMessages;
using Vortex.Modules.Chats.Domain;
using Vortex.Modules.Identity.Domain;
using Vortex.Shared.Kernel;
using Vortex.Host;
using System.Linq;
using System.Collections.Generic;

namespace Vortex.Host.Controllers;

[Authorize]
[ApiController]
[Route("api/messages")]
public sealed class MessagesController : ControllerBase
{
    private readonly MediatR.ISender _sender;
    private readonly IUserContext _userContext;
    private readonly IUserRepository _userRepository;

    public MessagesController(ISender sender, IUserContext userContext, IUserRepository userRepository)
    {
        _sender = sender;
        _userContext = userContext;
        _userRepository = userRepository;
    }

    [HttpGet("chat/{chatId:guid}")]
    public async Task<IActionResult> GetMessages(Guid chatId, [FromServices] IMessageRepository messageRepository, [FromQuery] string? cursor, CancellationToken ct)
    {
        var messages = await messageRepository.GetChatMessagesAsync(chatId, 50, 0, ct);
        
        // Filter out messages deleted for current user
        messages = messages.Where(m => !m.DeletedByUsers.Contains(_userContext.UserId)).ToList();
        
        // Gather sender IDs + forwarded-from IDs
        var userIds = messages.Select(m => m.SenderId).ToList();
        userIds.AddRange(messages.Where(m => m.ForwardedFromId.HasValue).Select(m => m.ForwardedFromId!.Value));
        
        var senders = new Dictionary<Guid, User>();
        foreach (var id in userIds.Distinct())
        {
            var user = await _userRepository.GetByIdAsync(id, ct);
            if (user is not null) senders[id] = user;
        }
        
        var result = new List<object>();
        foreach (var m in messages)
        {
            object? replyToObj = null;
            if (m.ReplyToId.HasValue)
            {
                var replyMsg = await messageRepository.GetByIdAsync(m.ReplyToId.Value, ct);
                if (replyMsg is not null) 
                {
                    var replySender = await _userRepository.GetByIdAsync(replyMsg.SenderId, ct);
                    replyToObj = new 
                    {
                        replyMsg.Id,
                        replyMsg.Content,
                        Media = replyMsg.Media.Select(rm => new { rm.Id, rm.Type, rm.Url }).ToList(),
                        Sender = replySender is not null ? new { replySender.Id, replySender.Username, replySender.DisplayName } : null
                    };
                }
            }
            
            // Enriching reactions with user info
            var reactionsWithUser = new List<object>();
            foreach (var r in m.Reactions)
            {
                var rUser = await _userRepository.GetByIdAsync(r.UserId, ct);
                reactionsWithUser.Add(new 
                {
                    r.Id,
                    r.Emoji,
                    r.UserId,
                    User = rUser is not null ? new { rUser.Id, rUser.Username, rUser.DisplayName } : 
                        new { Id = r.UserId, Username = "unknown", DisplayName = "Unknown" }
                });
            }

            result.Add(new
            {
                m.Id,
                m.ChatId,
                m.SenderId,
                m.Content,
                m.Type,
                m.ReplyToId,
                ReplyTo = replyToObj,
                m.Quote,
                m.IsEdited,
                m.IsDeleted,
                m.CreatedAt,
                m.ForwardedFromId,
                ForwardedFrom = m.ForwardedFromId.HasValue && senders.TryGetValue(m.ForwardedFromId.Value, out var fwd)
                    ? new { fwd.Id, fwd.Username, fwd.DisplayName, fwd.Avatar }
                    : null,
                Media = m.Media.Select(media => new 
                {
                    media.Id,
                    media.Type,
                    media.Url,
                    media.Filename,
                    media.Size
                }).ToList(),
                Sender = senders.TryGetValue(m.SenderId, out var s)
                    ? new { s.Id, s.Username, s.DisplayName, s.Avatar }
                    : new { Id = m.SenderId, Username = "unknown", DisplayName = "Unknown", Avatar = (string?)null },
                Reactions = reactionsWithUser,
                ReadBy = m.ReadBy.Select(r => new { r.UserId }).ToList()
            });
        }
        
        return Ok(result);
    }

    [HttpGet("search")]
    public async Task<IActionResult> GetSearch([FromServices] IMessageRepository messageRepository, [FromQuery] string q, [FromQuery] Guid? chatId, CancellationToken ct)
    {
        var messages = await messageRepository.SearchMessagesAsync(q, chatId, ct);
        
        // Filter out messages deleted for current user
        messages = messages.Where(m => !m.DeletedByUsers.Contains(_userContext.UserId)).ToList();
        
        // Gather sender IDs + forwarded-from IDs
        var userIds = messages.Select(m => m.SenderId).ToList();
        userIds.AddRange(messages.Where(m => m.ForwardedFromId.HasValue).Select(m => m.ForwardedFromId!.Value));
        
        var senders = new Dictionary<Guid, User>();
        foreach (var id in userIds.Distinct())
        {
            var user = await _userRepository.GetByIdAsync(id, ct);
            if (user is not null) senders[id] = user;
        }

        var result = messages.Select(m => new
        {
            m.Id,
            m.ChatId,
            m.SenderId,
            m.Content,
            m.Type,
            m.ReplyToId,
            m.Quote,
            m.IsEdited,
            m.IsDeleted,
            m.CreatedAt,
            m.ForwardedFromId,
            ForwardedFrom = m.ForwardedFromId.HasValue && senders.TryGetValue(m.ForwardedFromId.Value, out var s)
                ? new { s.Id, s.Username, s.DisplayName, s.Avatar }
                : null,
            Media = m.Media.Select(media => new 
            {
                media.Id,
                media.Type,
                media.Url,
                media.Filename,
                media.Size
            }).ToList(),
            Sender = senders.TryGetValue(m.SenderId, out var sender)
                ? new { sender.Id, sender.Username, sender.DisplayName, sender.Avatar }
                : new { Id = m.SenderId, Username = "unknown", DisplayName = "Unknown", Avatar = (string?)null },
            Reactions = m.Reactions.Select(r => new { r.UserId, r.Emoji }).ToList(),
            ReadBy = m.ReadBy.Select(r => new { r.UserId }).ToList()
        });

        return Ok(result);
    }

    /// <summary>
    /// Загружает файл на сервер и возвращает URL для вложения.
    /// </summary>
    [HttpPost("upload")]
    public async Task<IActionResult> UploadFile(IFormFile file)
    {
        if (file == null || file.Length == 0)
            return BadRequest("No file uploaded");

        var uploadsPath = Path.Combine(Directory.GetCurrentDirectory(), "uploads");
        if (!Directory.Exists(uploadsPath))
            Directory.CreateDirectory(uploadsPath);

        var fileName = $"{Guid.NewGuid()}{Path.GetExtension(file.FileName)}";
        var filePath = Path.Combine(uploadsPath, fileName);

        using var stream = new FileStream(filePath, FileMode.Create);
        await file.CopyToAsync(stream);

        return Ok(new
        {
            url = $"/uploads/{fileName}",
            fileName = file.FileName,
            fileSize = file.Length
        });
    }

    [HttpPost("chat/{chatId:guid}")]
    public async Task<IActionResult> SendMessage(Guid chatId, [FromBody] SendMessageRequest request)
    {
        var attachments = request.Attachments?.Select(a => new AttachmentRequest(a.Type, a.Url, a.FileName, a.FileSize)).ToList();

        var command = new SendMessageCommand(
            chatId, 
            _userContext.UserId, 
            request.Content, 
            request.Type, 
            attachments, 
            request.ReplyToId, 
            request.Quote,
            request.ForwardedFromId
        );
        var result = await _sender.Send(command);
        
        if (result.IsFailure)
        {
            return BadRequest(result.Error);
        }
        
        return Ok(result.Value);
    }
}

public sealed record SendMessageRequest(
    string Content,
    string? Type,
    List<AttachmentDto>? Attachments = null,
    Guid? ReplyToId = null,
    string? Quote = null,
    Guid? ForwardedFromId = null);
