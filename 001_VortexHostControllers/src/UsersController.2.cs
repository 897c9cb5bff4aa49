using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Vortex.Modules.Identity.Domain;
using Vortex.Modules.Identity.Application.Abstractions;
using Vortex.Shared.Kernel;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using System.IO;

namespace Vortex.Host.Controllers;

[ApiController]
[Authorize]
[Route("api/users")]
public sealed class UsersController(
    IUserRepository userRepository,
    IUserContext userContext,
    IIdentityUnitOfWork unitOfWork) : ControllerBase
{
    [HttpGet("search")]
    public async Task<IActionResult> Search([FromQuery] string? q, CancellationToken ct)
    {
        var users = await userRepository.SearchUsersAsync(q, ct);
        var result = users.Select(user => new
        {
            user.Id,
            user.Username,
            user.DisplayName,
            user.Avatar,
            IsFriend = false,
            LastActive = DateTime.UtcNow
        }).ToList();
        return Ok(result);
    }

    [HttpPut("settings")]
    public async Task<IActionResult> UpdateSettings([FromBody] UpdateSettingsRequest request, CancellationToken ct)
    {
        var user = await userRepository.GetByIdAsync(userContext.UserId, ct);
        if (user is null) return NotFound();

        user.UpdateSettings(request.HideStoryViews ?? user.HideStoryViews);

        await unitOfWork.SaveChangesAsync(ct);

        return Ok(new
        {
            user.Id,
            user.Username,
            user.DisplayName,
            user.Avatar,
            user.Bio,
            user.Birthday,
            user.CreatedAt,
            user.HideStoryViews
        });
    }

    [HttpPost("avatar")]
    public async Task<IActionResult> UploadAvatar(IFormFile avatar, CancellationToken ct)
    {
        var user = await userRepository.GetByIdAsync(userContext.UserId, ct);
        if (user is null) return NotFound();

        string avatarUrl;
        if (avatar is not null && avatar.Length > 0) {
            var uploadsPath = Path.Combine(Directory.GetCurrentDirectory(), "uploads", "avatars");
            if (!Directory.Exists(uploadsPath)) Directory.CreateDirectory(uploadsPath);

            var ext = Path.GetExtension(avatar.FileName);
            var fileName = $"{Guid.NewGuid()}{ext}";
            var filePath = Path.Combine(uploadsPath, fileName);
            
            using (var stream = new FileStream(filePath, FileMode.Create)) {
                await avatar.CopyToAsync(stream, ct);
            }
            avatarUrl = $"/uploads/avatars/{fileName}";
        } else if (Request.Form.Files.Count > 0) {
            var file = Request.Form.Files[0];
            var uploadsPath = Path.Combine(Directory.GetCurrentDirectory(), "uploads", "avatars");
            if (!Directory.Exists(uploadsPath)) Directory.CreateDirectory(uploadsPath);

            var ext = Path.GetExtension(file.FileName);
            var fileName = $"{Guid.NewGuid()}{ext}";
            var filePath = Path.Combine(uploadsPath, fileName);
            
            using (var stream = new FileStream(filePath, FileMode.Create)) {
                await file.CopyToAsync(stream, ct);
            }
            avatarUrl = $"/uploads/avatars/{fileName}";
        } else {
            return BadRequest("No file uploaded");
        }

        user.UpdateAvatar(avatarUrl);
        await unitOfWork.SaveChangesAsync(ct);

        return Ok(new
        {
            user.Id,
            user.Username,
            user.DisplayName,
            user.Avatar,
            user.Bio,
            user.Birthday,
            user.CreatedAt
        });
    }

    [HttpDelete("avatar")]
    public async Task<IActionResult> DeleteAvatar(CancellationToken ct)
    {
        var user = await userRepository.GetByIdAsync(userContext.UserId, ct);
        if (user is null) return NotFound();

        user.UpdateAvatar(null);
        await unitOfWork.SaveChangesAsync(ct);

        return Ok(new
        {
            user.Id,
            user.Username,
            user.DisplayName,
            user.Avatar,
            user.Bio,
            user.Birthday,
            user.CreatedAt
        });
    }

    [HttpPut("profile")]
    public async Task<IActionResult> UpdateProfile([FromBody] UpdateProfileRequest request, CancellationToken ct)
    {
        var user = await userRepository.GetByIdAsync(userContext.UserId, ct);
        if (user is null) return NotFound();

        user.UpdateProfile(request.DisplayName ?? user.DisplayName, request.Bio, request.Birthday);
        await unitOfWork.SaveChangesAsync(ct);

        return Ok(new
        {
            user.Id,
            user.Username,
            user.DisplayName,
            user.Avatar,
            user.Bio,
            user.Birthday,
            user.CreatedAt
        });
    }

    [HttpGet("{id:guid}")]
    public async Task<IActionResult> GetUser(Guid id, CancellationToken ct)
    {
        var user = await userRepository.GetByIdAsync(id, ct);
        if (user is null) return NotFound();

        return Ok(new
        {
            user.Id,
            user.Username,
            user.DisplayName,
            user.Avatar,
            user.Bio,
            user.Birthday,
            user.CreatedAt,
            IsFriend = false,
            LastActive = DateTime.UtcNow
        });
    }
}

public sealed record UpdateProfileRequest(string? DisplayName, string? Bio, DateTime? Birthday);
public sealed record UpdateSettingsRequest(bool? HideStoryViews);
