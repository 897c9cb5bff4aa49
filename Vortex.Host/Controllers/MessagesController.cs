/*
 * Serves the chat-message HTTP API under api/messages, and every action needs an authenticated
 * caller. The read actions first check that the caller belongs to the chat, load messages through
 * the message repository and drop those the caller deleted for themselves. They then look up users
 * one by one through the user repository and attach sender, forwarder, reply and reaction-author
 * details as anonymous objects. Upload writes the file under a fresh Guid name in an uploads
 * folder and returns its URL. SendMessage turns the request body into a SendMessageCommand, sends
 * it through MediatR and maps the result to 200 or 400.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using MediatR;
using Vortex.Shared.Kernel;
using Vortex.Modules.Chats.Domain;
using Vortex.Modules.Chats.Application.Messages.Send;
using Vortex.Modules.Identity.Domain;
using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Vortex.Host.Controllers;

/// <summary>
/// The Authorize attribute covers every action in the class, so no action runs for an anonymous
/// caller.
/// </summary>
[ApiController]
[Route("api/messages")]
[Authorize]
public sealed class MessagesController : ControllerBase
{
    /// <summary>
    /// MediatR sender, used only by SendMessage to dispatch the send command.
    /// </summary>
    private readonly ISender _sender;
    /// <summary>
    /// Supplies the caller's UserId, which is used for membership checks, per-user deletion
    /// filtering and as the sender of new messages.
    /// </summary>
    private readonly IUserContext _userContext;
    /// <summary>
    /// Resolves user profiles by id; each lookup below is a separate awaited call.
    /// </summary>
    private readonly IUserRepository _userRepository;

    // Served from /uploads under these extensions, an upload would be a page or script that the
    // browser runs, so it is stored as plain text instead.
    private static readonly HashSet<string> ActiveContentExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".htm", ".html", ".xht", ".xhtml", ".svg", ".svgz", ".xml", ".xsl", ".xslt", ".js", ".mjs", ".hta", ".htc", ".mht", ".mhtml" };

    /// <summary>
    /// Only these three dependencies come through the constructor; the message and chat
    /// repositories are injected per action with FromServices.
    /// </summary>
    public MessagesController(
        ISender sender,
        IUserContext userContext,
        IUserRepository userRepository)
    {
        _sender = sender;
        _userContext = userContext;
        _userRepository = userRepository;
    }

    /// <summary>
    /// Returns NotFound both when the chat does not exist and when the caller is not a member, so
    /// the two cases look the same to the client.
    /// </summary>
    [HttpGet("chat/{chatId:guid}")]
    public async Task<IActionResult> GetMessages(
        Guid chatId,
        [FromServices] IMessageRepository messageRepository,
        [FromServices] IChatRepository chatRepository,
        [FromQuery] string cursor = null,
        CancellationToken ct = default)
    {
        var chat = await chatRepository.GetByIdAsync(chatId, ct);
        if (chat == null || !chat.Members.Any(m => m.UserId == _userContext.UserId)) return NotFound();

        // The cursor is the number of the page of 50 to load, counting back from the newest (0).
        var page = int.TryParse(cursor, out var number) ? Math.Max(0, number) : 0;
        // For example, a cursor of "2" loads page 2, "-3" is clamped to 0, and null or "abc" fall
        // back to 0. Filtering by DeletedByUsers happens after paging, so a page can hold fewer
        // than 50 messages.
        var messages = await messageRepository.GetChatMessagesAsync(chatId, pageSize: 50, pageNumber: page, ct: ct);

        // Filter out messages deleted for the current user
        messages = messages.Where(m => !m.DeletedByUsers.Contains(_userContext.UserId)).ToList();

        // Collects sender ids plus forward-origin ids, and Distinct below fetches each user once.
        // Ids with no user are left out of the dictionary and later render as an "unknown"
        // placeholder for senders, or as null for ForwardedFrom.
        var userIds = messages.Select(m => m.SenderId).ToList();
        userIds.AddRange(messages.Where(m => m.ForwardedFromId.HasValue).Select(m => m.ForwardedFromId.Value));
        
        var senders = new Dictionary<Guid, User>();
        foreach (var id in userIds.Distinct())
        {
            var user = await _userRepository.GetByIdAsync(id, ct);
            if (user != null) senders[id] = user;
        }

        var result = new List<object>();
        foreach (var m in messages)
        {
            // The replied-to message is fetched by id on its own; if it is gone, ReplyTo stays
            // null while ReplyToId is still returned.
            object replyToObj = null;
            if (m.ReplyToId.HasValue)
            {
                var replyMsg = await messageRepository.GetByIdAsync(m.ReplyToId.Value, ct);
                if (replyMsg != null)
                {
                    var replySender = await _userRepository.GetByIdAsync(replyMsg.SenderId, ct);
                    replyToObj = new
                    {
                        Id = replyMsg.Id,
                        Content = replyMsg.Content,
                        IsDeleted = replyMsg.IsDeleted,
                        Media = replyMsg.Media.Select(rm => new { Id = rm.Id, Type = rm.Type, Url = rm.Url }).ToList(),
                        Sender = replySender != null ? new { Id = replySender.Id, Username = replySender.Username, DisplayName = replySender.DisplayName } : null
                    };
                }
            }

            // Each reaction triggers its own user lookup; a missing user gets a placeholder that
            // keeps the reaction's UserId.
            var reactionsWithUser = new List<object>();
            foreach (var r in m.Reactions)
            {
                var rUser = await _userRepository.GetByIdAsync(r.UserId, ct);
                reactionsWithUser.Add(new
                {
                    Id = r.Id,
                    Emoji = r.Emoji,
                    UserId = r.UserId,
                    User = rUser != null ? new { Id = rUser.Id, Username = rUser.Username, DisplayName = rUser.DisplayName } : new { Id = r.UserId, Username = "unknown", DisplayName = "Unknown" }
                });
            }

            // Messages keep the order the repository returned them in.
            result.Add(new
            {
                Id = m.Id,
                ChatId = m.ChatId,
                SenderId = m.SenderId,
                Content = m.Content,
                Type = m.Type,
                ReplyToId = m.ReplyToId,
                ReplyTo = replyToObj,
                Quote = m.Quote,
                IsEdited = m.IsEdited,
                IsDeleted = m.IsDeleted,
                CreatedAt = m.CreatedAt,
                ForwardedFromId = m.ForwardedFromId,
                ForwardedFrom = m.ForwardedFromId.HasValue && senders.TryGetValue(m.ForwardedFromId.Value, out var fwd) ? new { Id = fwd.Id, Username = fwd.Username, DisplayName = fwd.DisplayName, Avatar = fwd.Avatar } : null,
                StoryId = m.StoryId,
                StoryMediaUrl = m.StoryMediaUrl,
                StoryMediaType = m.StoryMediaType,
                Media = m.Media.Select(media => new 
                {
                    Id = media.Id,
                    Type = media.Type,
                    Url = media.Url,
                    Filename = media.Filename,
                    Size = media.Size
                }).ToList(),
                Sender = senders.TryGetValue(m.SenderId, out var s) ? new 
                {
                    Id = s.Id,
                    Username = s.Username,
                    DisplayName = s.DisplayName,
                    Avatar = s.Avatar
                } : new { Id = m.SenderId, Username = "unknown", DisplayName = "Unknown", Avatar = (string)null },
                Reactions = reactionsWithUser,
                ReadBy = m.ReadBy.Select(r => new { UserId = r.UserId }).ToList()
            });
        }

        return Ok(result);
    }

    /// <summary>
    /// Searches by text and an optional chat id, then keeps only results from chats the caller
    /// belongs to. A chatId the caller is not a member of gives an empty list rather than NotFound.
    /// </summary>
    [HttpGet("search")]
    public async Task<IActionResult> GetSearch(
        [FromServices] IMessageRepository messageRepository,
        [FromQuery] string q,
        [FromQuery] Guid? chatId,
        [FromServices] IChatRepository chatRepository,
        CancellationToken ct = default)
    {
        var messages = await messageRepository.SearchMessagesAsync(q, chatId, ct);
        // Only the caller's own chats are searched.
        var myChatIds = (await chatRepository.GetUserChatsAsync(_userContext.UserId, ct)).Select(c => c.Id).ToHashSet();
        messages = messages.Where(m => myChatIds.Contains(m.ChatId) && !m.DeletedByUsers.Contains(_userContext.UserId)).ToList();

        // Same one-lookup-per-distinct-user step as in GetMessages.
        var userIds = messages.Select(m => m.SenderId).ToList();
        userIds.AddRange(messages.Where(m => m.ForwardedFromId.HasValue).Select(m => m.ForwardedFromId.Value));
        
        var senders = new Dictionary<Guid, User>();
        foreach (var id in userIds.Distinct())
        {
            var user = await _userRepository.GetByIdAsync(id, ct);
            if (user != null) senders[id] = user;
        }

        // Unlike GetMessages, items carry no ReplyTo object, and reactions have only UserId and
        // Emoji, without user details. The Select is lazy and runs when the result is serialized.
        var result = messages.Select(m => new
        {
            Id = m.Id,
            ChatId = m.ChatId,
            SenderId = m.SenderId,
            Content = m.Content,
            Type = m.Type,
            ReplyToId = m.ReplyToId,
            Quote = m.Quote,
            IsEdited = m.IsEdited,
            IsDeleted = m.IsDeleted,
            CreatedAt = m.CreatedAt,
            ForwardedFromId = m.ForwardedFromId,
            ForwardedFrom = m.ForwardedFromId.HasValue && senders.TryGetValue(m.ForwardedFromId.Value, out var fwd) ? new { Id = fwd.Id, Username = fwd.Username, DisplayName = fwd.DisplayName, Avatar = fwd.Avatar } : null,
            StoryId = m.StoryId,
            StoryMediaUrl = m.StoryMediaUrl,
            StoryMediaType = m.StoryMediaType,
            Media = m.Media.Select(media => new 
            {
                Id = media.Id,
                Type = media.Type,
                Url = media.Url,
                Filename = media.Filename,
                Size = media.Size
            }).ToList(),
            Sender = senders.TryGetValue(m.SenderId, out var s) ? new 
            {
                Id = s.Id,
                Username = s.Username,
                DisplayName = s.DisplayName,
                Avatar = s.Avatar
            } : new { Id = m.SenderId, Username = "unknown", DisplayName = "Unknown", Avatar = (string)null },
            Reactions = m.Reactions.Select(r => new { UserId = r.UserId, Emoji = r.Emoji }).ToList(),
            ReadBy = m.ReadBy.Select(r => new { UserId = r.UserId }).ToList()
        });

        return Ok(result);
    }

    /// <summary>
    /// Returns 400 for a missing or zero-length file. The stored name is a new Guid plus the
    /// original extension, so the client's file name never reaches the path. For example,
    /// "report.pdf" is stored as "&lt;guid&gt;.pdf", "page.HTML" as "&lt;guid&gt;.txt" because the
    /// set ignores case, and a name with no extension as the bare Guid.
    /// </summary>
    [HttpPost("upload")]
    public async Task<IActionResult> UploadFile(IFormFile file)
    {
        if (file == null || file.Length == 0)
            return BadRequest("No file uploaded");

        // The path is relative to the process's working directory, and the folder is created on
        // the first upload.
        var uploadsPath = Path.Combine(Directory.GetCurrentDirectory(), "uploads");
        if (!Directory.Exists(uploadsPath))
            Directory.CreateDirectory(uploadsPath);

        var extension = Path.GetExtension(file.FileName);
        var fileName = $"{Guid.NewGuid()}{(ActiveContentExtensions.Contains(extension) ? ".txt" : extension)}";
        var filePath = Path.Combine(uploadsPath, fileName);

        // FileMode.Create would overwrite an existing file, but the name is a fresh Guid each
        // time.
        using (var stream = new FileStream(filePath, FileMode.Create))
        {
            await file.CopyToAsync(stream);
        }

        // The response returns the client's original file name and byte size alongside the served
        // URL.
        var url = "/uploads/" + fileName;
        return Ok(new { url, filename = file.FileName, size = file.Length });
    }

    /// <summary>
    /// Uses the same membership check as GetMessages, then reads only the first 300 messages (page
    /// 0). Messages deleted for everyone or for the caller are dropped.
    /// </summary>
    [HttpGet("chat/{chatId:guid}/shared")]
    public async Task<IActionResult> GetSharedMedia(
        Guid chatId,
        [FromServices] IMessageRepository messageRepository,
        [FromServices] IChatRepository chatRepository,
        [FromQuery] string type = null,
        CancellationToken ct = default)
    {
        var chat = await chatRepository.GetByIdAsync(chatId, ct);
        if (chat == null || !chat.Members.Any(m => m.UserId == _userContext.UserId)) return NotFound();

        var messages = await messageRepository.GetChatMessagesAsync(chatId, pageSize: 300, pageNumber: 0, ct: ct);
        messages = messages.Where(m => !m.IsDeleted && !m.DeletedByUsers.Contains(_userContext.UserId)).ToList();

        var result = new List<object>();
        // The type filter ignores case: "links", "media" and "files" select a mode, and null or
        // any other value returns all attachments.
        var filterType = type?.ToLower();

        foreach (var m in messages)
        {
            if (filterType == "links")
            {
                var linkRegex = new System.Text.RegularExpressions.Regex(@"https?://[^\s]+", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                var contentLinks = !string.IsNullOrEmpty(m.Content) 
                    ? linkRegex.Matches(m.Content).Select(match => match.Value).ToList() 
                    : new List<string>();

                // Attachments of type "link" add their URLs, and Distinct drops a URL that appears
                // both in the text and as an attachment.
                var mediaLinks = (m.Media ?? Enumerable.Empty<Media>())
                    .Where(media => media.Type?.ToLower() == "link")
                    .Select(media => media.Url)
                    .ToList();

                var allLinks = contentLinks.Concat(mediaLinks).Distinct().ToList();
                if (allLinks.Any())
                {
                    var sender = await _userRepository.GetByIdAsync(m.SenderId, ct);
                    result.Add(new
                    {
                        Id = m.Id,
                        Content = m.Content,
                        CreatedAt = m.CreatedAt,
                        Links = allLinks,
                        Sender = sender != null ? new { Id = sender.Id, Username = sender.Username, DisplayName = sender.DisplayName, Avatar = sender.Avatar } : null
                    });
                }
            }
            else
            {
                // In the non-link modes, messages with no attachments contribute nothing.
                if (m.Media == null || !m.Media.Any()) continue;

                var filteredMedia = m.Media.Where(media => 
                {
                    // A null type counts as "file". For attachment types image, video, document
                    // and link, "media" keeps image and video, while "files" keeps only document.
                    var t = media.Type?.ToLower() ?? "file";
                    if (filterType == "media") return t == "image" || t == "video";
                    if (filterType == "files") return t != "image" && t != "video" && t != "link";
                    return true; // default
                }).ToList();

                if (filteredMedia.Any())
                {
                    var sender = await _userRepository.GetByIdAsync(m.SenderId, ct);
                    result.Add(new
                    {
                        ReplyToId = m.ReplyToId,
                        Quote = m.Quote,
                        StoryId = m.StoryId,
                        StoryMediaUrl = m.StoryMediaUrl,
                        StoryMediaType = m.StoryMediaType,
                        IsEdited = m.IsEdited,
                        Content = m.Content,
                        Type = m.Type,
                        CreatedAt = m.CreatedAt,
                        Media = filteredMedia.Select(media => new
                        {
                            Id = media.Id,
                            Type = media.Type,
                            Url = media.Url,
                            Filename = media.Filename,
                            Size = media.Size
                        }).ToList(),
                        Sender = sender != null ? new { Id = sender.Id, Username = sender.Username, DisplayName = sender.DisplayName, Avatar = sender.Avatar } : null
                    });
                }
            }
        }

        // Both result shapes have CreatedAt, which dynamic reads from the anonymous objects to
        // order them newest first.
        return Ok(result.OrderByDescending(x => ((dynamic)x).CreatedAt).ToList());
    }

    /// <summary>
    /// The sender is always the authenticated caller and is never taken from the body. A null
    /// Attachments list stays null in the command.
    /// </summary>
    [HttpPost("chat/{chatId:guid}")]
    public async Task<IActionResult> SendMessage(
        Guid chatId,
        [FromBody] SendMessageRequest request)
    {
        var attachments = request.Attachments?.Select(a =>
            new AttachmentRequest(a.Type, a.Url, a.FileName, a.FileSize)).ToList();

        var command = new SendMessageCommand(
            ChatId: chatId,
            SenderId: _userContext.UserId,
            Content: request.Content,
            Type: request.Type,
            Attachments: attachments,
            ReplyToId: request.ReplyToId,
            Quote: request.Quote,
            ForwardedFromId: request.ForwardedFromId);

        var result = await _sender.Send(command);
        // A failed Result becomes 400 with its Error, and success returns 200 with its Value.
        if (result.IsFailure)
        {
            return BadRequest(result.Error);
        }

        return Ok(result.Value);
    }
}

/// <summary>
/// JSON body for SendMessage; everything but Content is optional.
/// </summary>
public sealed record SendMessageRequest(
    string Content,
    string? Type,
    List<AttachmentDto>? Attachments = null,
    Guid? ReplyToId = null,
    string? Quote = null,
    Guid? ForwardedFromId = null);

/// <summary>
/// Each attachment maps field for field onto an AttachmentRequest in SendMessage.
/// </summary>
public sealed record AttachmentDto(string Type, string Url, string? FileName, long? FileSize);
