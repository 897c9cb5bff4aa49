/*
 * Serves authenticated user endpoints under api/users for searching, reading profiles, editing
 * profile and settings, and managing the avatar. Each action that changes data first loads the
 * caller through IUserContext and the repository, then calls a domain method on that user, and
 * then commits through the unit of work before building the response from the same object. Avatar
 * uploads are written under uploads/avatars in the working directory with GUID file names. The
 * user stores only the relative URL of the uploaded file.
 */
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using Vortex.Modules.Identity.Application.Abstractions;
using Vortex.Modules.Identity.Domain;
using Vortex.Shared.Kernel;

namespace Vortex.Host.Controllers;

[Authorize]
[ApiController]
[Route("api/users")]
public sealed class UsersController : ControllerBase
{
    private readonly IUserRepository _userRepository;
    private readonly IUserContext _userContext;
    /// <summary>
    /// Each mutating action changes the loaded user and then calls SaveChangesAsync here, so the
    /// response reflects values set before the commit.
    /// </summary>
    private readonly IIdentityUnitOfWork _unitOfWork;

    public UsersController(IUserRepository userRepository, IUserContext userContext, IIdentityUnitOfWork unitOfWork)
    {
        _userRepository = userRepository;
        _userContext = userContext;
        _unitOfWork = unitOfWork;
    }

    [HttpGet("search")]
    public async Task<IActionResult> Search([FromQuery] string? q, CancellationToken ct)
    {
        var users = await _userRepository.SearchUsersAsync(q, ct);

        // Every search result reports IsOnline as false and LastSeenAt as the current UTC time,
        // whichever user it is.
        var result = users.Select(user => new
        {
            user.Id,
            user.Username,
            user.DisplayName,
            user.Avatar,
            IsOnline = false,
            LastSeenAt = DateTime.UtcNow
        }).ToList();

        return Ok(result);
    }

    [HttpPut("settings")]
    public async Task<IActionResult> UpdateSettings([FromBody] UpdateSettingsRequest request, CancellationToken ct)
    {
        var user = await _userRepository.GetByIdAsync(_userContext.UserId, ct);
        if (user is null) return NotFound();

        // A null HideStoryViews keeps the stored value. For example, a body of {} leaves the
        // setting unchanged, while {"hideStoryViews":true} sets it to true.
        user.UpdateSettings(request.HideStoryViews ?? user.HideStoryViews);
        
        await _unitOfWork.SaveChangesAsync(ct);

        // Only this response includes HideStoryViews; the other profile responses leave it out.
        return Ok(new { user.Id, user.Username, user.DisplayName, user.Avatar, user.Bio, user.Birthday, user.CreatedAt, user.HideStoryViews });
    }

    [HttpPost("avatar")]
    public async Task<IActionResult> UploadAvatar(IFormFile? avatar, CancellationToken ct)
    {
        var user = await _userRepository.GetByIdAsync(_userContext.UserId, ct);
        if (user is null) return NotFound();

        string avatarUrl;

        // The bound avatar field is tried first. If it is missing or empty, the first file in the
        // form is used whatever its field name, and a request with no files at all gets 400.
        if (avatar is not null && avatar.Length > 0)
        {
            var uploadsPath = Path.Combine(Directory.GetCurrentDirectory(), "uploads", "avatars");
            if (!Directory.Exists(uploadsPath)) Directory.CreateDirectory(uploadsPath);

            // The format is checked before anything is written, so an unreadable image returns 400
            // and leaves no file behind. The directory may already have been created by then.
            var ext = await GetImageExtensionAsync(avatar, ct);
            if (ext is null) return BadRequest("Unsupported image format");
            // The GUID name keeps the client's file name out of the path; only the checked
            // extension is reused.
            var fileName = $"{Guid.NewGuid()}{ext}";
            var filePath = Path.Combine(uploadsPath, fileName);

            using (var stream = new FileStream(filePath, FileMode.Create))
            {
                await avatar.CopyToAsync(stream, ct);
            }

            avatarUrl = "/uploads/avatars/" + fileName;
        }
        else if (Request.Form.Files.Count > 0)
        {
            var file = Request.Form.Files[0];
            var uploadsPath = Path.Combine(Directory.GetCurrentDirectory(), "uploads", "avatars");
            if (!Directory.Exists(uploadsPath)) Directory.CreateDirectory(uploadsPath);

            var ext = await GetImageExtensionAsync(file, ct);
            if (ext is null) return BadRequest("Unsupported image format");
            var fileName = $"{Guid.NewGuid()}{ext}";
            var filePath = Path.Combine(uploadsPath, fileName);

            using (var stream = new FileStream(filePath, FileMode.Create))
            {
                await file.CopyToAsync(stream, ct);
            }

            avatarUrl = "/uploads/avatars/" + fileName;
        }
        else
        {
            return BadRequest("No file uploaded");
        }

        user.UpdateAvatar(avatarUrl);
        await _unitOfWork.SaveChangesAsync(ct);

        return Ok(new { user.Id, user.Username, user.DisplayName, user.Avatar, user.Bio, user.Birthday, user.CreatedAt });
    }

    /// <summary>
    /// Detects the format from the file's bytes and keeps the client's extension only when the
    /// detected format lists it. A PNG named photo.PNG keeps ".PNG". The same PNG named photo.jpg,
    /// or sent with no extension, gets "." plus the first extension that the detected format lists.
    /// </summary>
    private static async Task<string?> GetImageExtensionAsync(IFormFile file, CancellationToken ct)
    {
        try
        {
            using var stream = file.OpenReadStream();
            var format = await SixLabors.ImageSharp.Image.DetectFormatAsync(stream, ct);
            // ImageSharp 2 answers null, rather than throwing, for a stream it can't read.
            if (format is null) return null;
            var ext = Path.GetExtension(file.FileName);
            var match = format.FileExtensions.FirstOrDefault(e => string.Equals(e, ext.TrimStart('.'), StringComparison.OrdinalIgnoreCase));
            return match is not null ? ext : "." + format.FileExtensions.First();
        }
        catch (UnknownImageFormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Crops the uploaded image to a rectangle clamped inside its bounds, scales the result to
    /// 400x400, and saves it as JPEG whatever the input format was.
    /// </summary>
    [HttpPost("avatar/crop")]
    public async Task<IActionResult> CropAvatar([FromForm] IFormFile avatar, [FromForm] int x, [FromForm] int y, [FromForm] int width, [FromForm] int height, CancellationToken ct)
    {
        var user = await _userRepository.GetByIdAsync(_userContext.UserId, ct);
        if (user is null) return NotFound();

        if (avatar is null || avatar.Length == 0) return BadRequest("No file");

        var uploadsPath = Path.Combine(Directory.GetCurrentDirectory(), "uploads", "avatars");
        if (!Directory.Exists(uploadsPath)) Directory.CreateDirectory(uploadsPath);

        var ext = ".jpg"; // Always convert to standard JPG
        var fileName = $"{Guid.NewGuid()}{ext}";
        var filePath = Path.Combine(uploadsPath, fileName);

        try
        {
            using (var inputStream = avatar.OpenReadStream())
            using (var image = await SixLabors.ImageSharp.Image.LoadAsync(inputStream))
            {
                // The rectangle is clamped to the image and is always at least 1x1. For a 300x200
                // image with x=250, y=-10, width=100 and height=500, the values become startX 250,
                // startY 0, width min(100,50)=50 and height min(500,200)=200. A width of 0 or less
                // becomes 1.
                var startX = Math.Max(0, Math.Min(x, image.Width - 1));
                var startY = Math.Max(0, Math.Min(y, image.Height - 1));
                var rectWidth = Math.Max(1, Math.Min(width, image.Width - startX));
                var rectHeight = Math.Max(1, Math.Min(height, image.Height - startY));

                // Cropping runs before the resize, so the coordinates refer to the original image.
                image.Mutate(ctx => ctx.Crop(new SixLabors.ImageSharp.Rectangle(startX, startY, rectWidth, rectHeight)));

                // Resize for consistency (400x400)
                image.Mutate(ctx => ctx.Resize(400, 400));

                await image.SaveAsJpegAsync(filePath, ct);
            }
        }
        catch (Exception ex)
        {
            // Any failure while loading, cropping or saving returns 500, and the user's avatar is
            // left unchanged.
            return StatusCode(StatusCodes.Status500InternalServerError, "Error processing image: " + ex.Message);
        }

        // The avatar is updated only after the JPEG has been written.
        var avatarUrl = "/uploads/avatars/" + fileName;
        user.UpdateAvatar(avatarUrl);
        await _unitOfWork.SaveChangesAsync(ct);

        return Ok(new { user.Id, user.Username, user.DisplayName, user.Avatar, user.Bio, user.Birthday, user.CreatedAt });
    }

    [HttpDelete("avatar")]
    public async Task<IActionResult> DeleteAvatar(CancellationToken ct)
    {
        var user = await _userRepository.GetByIdAsync(_userContext.UserId, ct);
        if (user is null) return NotFound();

        // Clearing the avatar only sets the stored URL to null.
        user.UpdateAvatar(null);
        await _unitOfWork.SaveChangesAsync(ct);

        return Ok(new { user.Id, user.Username, user.DisplayName, user.Avatar, user.Bio, user.Birthday, user.CreatedAt });
    }

    [HttpPut("profile")]
    public async Task<IActionResult> UpdateProfile([FromBody] UpdateProfileRequest request, CancellationToken ct)
    {
        var user = await _userRepository.GetByIdAsync(_userContext.UserId, ct);
        if (user is null) return NotFound();

        // Only DisplayName falls back to its current value. Bio and Birthday are passed as sent,
        // so leaving them out of the body passes null for both.
        user.UpdateProfile(request.DisplayName ?? user.DisplayName, request.Bio, request.Birthday);
        await _unitOfWork.SaveChangesAsync(ct);

        return Ok(new { user.Id, user.Username, user.DisplayName, user.Avatar, user.Bio, user.Birthday, user.CreatedAt });
    }

    [HttpGet("{id:guid}")]
    public async Task<IActionResult> GetUser(Guid id, CancellationToken ct)
    {
        // This looks up any user by id, not the caller. The guid route constraint means an id that
        // is not a GUID never reaches this action.
        var user = await _userRepository.GetByIdAsync(id, ct);
        if (user is null) return NotFound();
        return Ok(new { user.Id, user.Username, user.DisplayName, user.Avatar, user.Bio, user.Birthday, user.CreatedAt, IsOnline = false, LastSeenAt = DateTime.UtcNow });
    }
}

/// <summary>
/// All fields are nullable, so clients may send a partial body. UpdateProfile treats each field as
/// described there.
/// </summary>
public sealed record UpdateProfileRequest(string? DisplayName, string? Bio, DateTime? Birthday);

/// <summary>
/// A null HideStoryViews means "keep current", as applied in UpdateSettings.
/// </summary>
public sealed record UpdateSettingsRequest(bool? HideStoryViews);
