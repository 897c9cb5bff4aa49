/*
 * Handles chat messages over HTTP: reading a page of a chat's messages by cursor, searching
 * messages, posting a message, and storing uploaded files. Reads and searches go through MediatR
 * queries sent via Sender. Posting calls ChatService.SendMessageAsync directly and turns its
 * Result into 200 with the new id or 400 with the message. Uploads are written to wwwroot/uploads
 * under a new Guid name and answered with an absolute URL built from the current request.
 */
using System.Security.Claims;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Vortex.Modules.Chats.Application;
using Vortex.Modules.Chats.Application.Commands;
using Vortex.Modules.Chats.Application.DTOs;
using Vortex.Modules.Chats.Application.Queries;
using Vortex.Modules.Chats.Domain;

namespace Vortex.Host.Controllers;

[ApiController]
[Authorize]
[Route("api/messages")]
public sealed partial class MessagesController : ControllerBase
{
    // Served from /uploads under these extensions, an upload would be a page or script that the
    // browser runs, so it is stored as plain text instead.
    private static readonly HashSet<string> ActiveContentExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".htm", ".html", ".xht", ".xhtml", ".svg", ".svgz", ".xml", ".xsl", ".xslt", ".js", ".mjs", ".hta", ".htc", ".mht", ".mhtml" };

    [HttpGet("chat/{chatId:guid}")]
    public async Task<IActionResult> GetMessages(
        Guid chatId,
        [FromServices] IMessageRepository messageRepository,
        [FromQuery] string? cursor = null,
        CancellationToken ct = default)
    {
        int userId = GetCurrentUserId();
        // A missing cursor query parameter binds as null and is forwarded unchanged to the query.
        GetChatMessagesQuery query = new(userId, chatId, cursor);
        PaginatedMessagesDto result = await Sender.Send(query, ct);
        return Ok(result);
    }

    [HttpGet("search")]
    public async Task<IActionResult> GetSearch(
        [FromServices] IMessageRepository messageRepository,
        [FromQuery] string q,
        [FromQuery] Guid? chatId = null,
        CancellationToken ct = default)
    {
        int userId = GetCurrentUserId();
        // When chatId is omitted it is null, so this action does not narrow the search to one
        // chat.
        SearchMessagesQuery query = new(userId, q, chatId);
        IReadOnlyList<MessageDto>? result = await Sender.Send(query, ct);
        return Ok(result);
    }

    [HttpPost("chat/{chatId:guid}")]
    public async Task<IActionResult> SendMessage(Guid chatId, [FromBody] SendMessageRequest request)
    {
        int userId = GetCurrentUserId();
        // Type falls back to "text" here as well as in the record. The record default applies only
        // when the JSON omits the field, while an explicit null arrives as null.
        Result<int> result = await ChatService.SendMessageAsync(chatId, userId, request.Content, request.Type ?? "text", request.Attachments, request.ReplyToId, request.Quote, request.ForwardedFromId);

        if (result.IsSuccess)
        {
            return Ok(new { id = result.Value });
        }

        return BadRequest(new { message = result.Message });
    }

    [HttpPost("upload")]
    public async Task<IActionResult> UploadFile(IFormFile file)
    {
        // A missing form part or a zero-byte file is rejected before any directory or file is
        // touched.
        if (file == null || file.Length == 0)
        {
            return BadRequest("No file uploaded");
        }

        // The path is relative to the process's current working directory, and the folder is
        // created on the first upload.
        string uploadsFolder = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot/uploads");
        if (!Directory.Exists(uploadsFolder))
        {
            Directory.CreateDirectory(uploadsFolder);
        }

        // The extension is taken from the client-supplied name, including the dot, and compared
        // case-insensitively. For example, "page.HTML" is saved as "<guid>.txt", "photo.jpg" as
        // "<guid>.jpg", and a name with no extension as just "<guid>". The client's name never
        // becomes the stored path.
        string extension = Path.GetExtension(file.FileName);
        string uniqueFileName = Guid.NewGuid().ToString() + (ActiveContentExtensions.Contains(extension) ? ".txt" : extension);
        string filePath = Path.Combine(uploadsFolder, uniqueFileName);

        // The using block closes the stream, so the file is fully written before its URL is
        // returned. FileMode.Create would overwrite an existing file, which a fresh Guid name
        // keeps from happening in practice.
        using (FileStream fileStream = new(filePath, FileMode.Create))
        {
            await file.CopyToAsync(fileStream);
        }

        // The URL uses the scheme and host of this request, so it points at whatever address the
        // client called. The name and type fields echo the client's original file name and
        // declared content type, not the stored name.
        string fileUrl = $"{Request.Scheme}://{Request.Host}/uploads/{uniqueFileName}";
        return Ok(new { url = fileUrl, name = file.FileName, size = file.Length, type = file.ContentType });
    }
}

/// <summary>
/// Only Content is required in the body; the other fields take their defaults when omitted.
/// </summary>
public sealed record SendMessageRequest(
    string Content, 
    string? Type = "text", 
    List<AttachmentDto>? Attachments = null,
    Guid? ReplyToId = null,
    string? Quote = null,
    Guid? ForwardedFromId = null);
public sealed record AttachmentDto(string Type, string Url, string FileName, long? FileSize);
