/*
 * Manages friendships through an api/friends HTTP API that reads and writes the Friendships set of
 * IdentityDbContext directly, without going through a mediator. Each row pairs a UserId, treated
 * as the sender, with a FriendId, treated as the recipient, and holds a status. The list endpoints
 * filter on the caller's side of that pair and on Pending or Accepted. They then load each
 * counterpart through IUserRepository one at a time and drop rows whose user is not found. The
 * write endpoints check that the caller is a party to the row before changing or deleting it, then
 * save with SaveChangesAsync.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Vortex.Modules.Identity.Domain;
using Vortex.Modules.Identity.Infrastructure.Persistence;
using Vortex.Shared.Kernel;

namespace Vortex.Host.Controllers;

[Authorize]
[ApiController]
[Route("api/friends")]
public sealed class FriendsController : ControllerBase
{
    private readonly IdentityDbContext _context;
    private readonly IUserContext _userContext;
    private readonly IUserRepository _userRepository;

    public FriendsController(IdentityDbContext context, IUserContext userContext, IUserRepository userRepository)
    {
        _context = context;
        _userContext = userContext;
        _userRepository = userRepository;
    }

    [HttpGet]
    public async Task<IActionResult> GetFriends(CancellationToken ct)
    {
        var currentUserId = _userContext.UserId;
        
        // Once accepted, the caller may sit on either side of the row, so both columns are
        // matched.
        var friendships = await _context.Friendships
            .Where(f => (f.UserId == currentUserId || f.FriendId == currentUserId) && f.Status == FriendshipStatus.Accepted)
            .ToListAsync(ct);
        
        // Picks the other side of each row: for a row with UserId=A and FriendId=B, read by caller
        // B, the friend id is A.
        var friendIds = friendships.Select(f => f.UserId == currentUserId ? f.FriendId : f.UserId).ToList();
        
        var friends = new List<object>();
        foreach (var id in friendIds)
        {
            // One repository call per friend, awaited in turn; a friend with no user record is
            // left out rather than failing the whole list.
            var user = await _userRepository.GetByIdAsync(id, ct);
            if (user is null) continue;
            
            // Every row loaded above includes the caller, so the first row that names this id is
            // the row shared with this friend.
            var fs = friendships.First(f => f.UserId == id || f.FriendId == id);
            friends.Add(new
            {
                UserId = user.Id,
                user.Username,
                user.DisplayName,
                user.Avatar,
                IsOnline = false,
                LastSeenAt = DateTime.UtcNow,
                FriendshipId = fs.Id
            });
        }
        
        return Ok(friends);
    }

    [HttpGet("requests")]
    public async Task<IActionResult> GetRequests(CancellationToken ct)
    {
        var currentUserId = _userContext.UserId;
        
        // Incoming requests: the caller is the recipient and the row is still Pending; the user
        // shown is the sender, UserId.
        var friendships = await _context.Friendships
            .Where(f => f.FriendId == currentUserId && f.Status == FriendshipStatus.Pending)
            .ToListAsync(ct);
        
        var requests = new List<object>();
        foreach (var f in friendships)
        {
            var user = await _userRepository.GetByIdAsync(f.UserId, ct);
            if (user is null) continue;
            requests.Add(new
            {
                Id = f.Id,
                User = new
                {
                    user.Id,
                    user.Username,
                    user.DisplayName,
                    user.Avatar
                },
                CreatedAt = f.CreatedAt
            });
        }
        
        return Ok(requests);
    }

    [HttpGet("outgoing")]
    public async Task<IActionResult> GetOutgoingRequests(CancellationToken ct)
    {
        var currentUserId = _userContext.UserId;
        
        // Mirror of the incoming list: the caller is the sender, and the user shown is looked up
        // by FriendId.
        var friendships = await _context.Friendships
            .Where(f => f.UserId == currentUserId && f.Status == FriendshipStatus.Pending)
            .ToListAsync(ct);
        
        var requests = new List<object>();
        foreach (var f in friendships)
        {
            var user = await _userRepository.GetByIdAsync(f.FriendId, ct);
            if (user is null) continue;
            requests.Add(new
            {
                Id = f.Id,
                User = new
                {
                    user.Id,
                    user.Username,
                    user.DisplayName,
                    user.Avatar
                },
                CreatedAt = f.CreatedAt
            });
        }
        
        return Ok(requests);
    }

    [HttpPost("request")]
    public async Task<IActionResult> SendRequest([FromBody] SendFriendRequest request, CancellationToken ct)
    {
        var currentUserId = _userContext.UserId;
        
        // A request to oneself returns 400 before any database work.
        if (currentUserId == request.FriendId)
            return BadRequest("Cannot add yourself");
        
        // Both directions and every status are checked, so any existing row blocks a new one; for
        // example, if B has already asked A, a request from A to B gets 400 instead of creating a
        // second row.
        var existing = await _context.Friendships
            .FirstOrDefaultAsync(f => 
                (f.UserId == currentUserId && f.FriendId == request.FriendId) ||
                (f.UserId == request.FriendId && f.FriendId == currentUserId), ct);
        
        if (existing is not null)
            return BadRequest("Friendship already exists");
        
        // The caller goes in as the sender, which the incoming and outgoing lists depend on to
        // place the row.
        var friendship = Friendship.Create(currentUserId, request.FriendId);
        _context.Friendships.Add(friendship);
        await _context.SaveChangesAsync(ct);
        
        return Ok(new { Status = "pending" });
    }

    [HttpPost("{id:guid}/accept")]
    public async Task<IActionResult> AcceptRequest(Guid id, CancellationToken ct)
    {
        // Only the recipient may accept. A missing row and one addressed to someone else both
        // return 404.
        var friendship = await _context.Friendships.FindAsync([id], ct);
        if (friendship is null || friendship.FriendId != _userContext.UserId)
            return NotFound();
        
        // The status change itself is done by the entity; this action only checks who owns the row
        // and then saves it.
        friendship.Accept();
        await _context.SaveChangesAsync(ct);
        
        return Ok(new { FriendshipId = friendship.Id });
    }

    [HttpPost("{id:guid}/decline")]
    public async Task<IActionResult> DeclineRequest(Guid id, CancellationToken ct)
    {
        var friendship = await _context.Friendships.FindAsync([id], ct);
        if (friendship is null || friendship.FriendId != _userContext.UserId)
            return NotFound();
        
        // Same ownership check as accept: only the recipient can decline.
        friendship.Decline();
        await _context.SaveChangesAsync(ct);
        
        return Ok(new { Success = true });
    }

    [HttpGet("status/{userId:guid}")]
    public async Task<IActionResult> GetStatus(Guid userId, CancellationToken ct)
    {
        var currentUserId = _userContext.UserId;
        
        // Asking about oneself returns "self" without querying.
        if (currentUserId == userId)
            return Ok(new { Status = "self" });

        var fs = await _context.Friendships
            .FirstOrDefaultAsync(f => 
                (f.UserId == currentUserId && f.FriendId == userId) ||
                (f.UserId == userId && f.FriendId == currentUserId), ct);

        if (fs is null)
            return Ok(new { Status = "none" });

        // Status is the enum name in lower case, so Pending becomes "pending"; Direction is
        // "outgoing" when the caller is the row's UserId and "incoming" otherwise.
        return Ok(new 
        { 
            Status = fs.Status.ToString().ToLower(),
            FriendshipId = fs.Id,
            Direction = fs.UserId == currentUserId ? "outgoing" : "incoming"
        });
    }

    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> RemoveFriend(Guid id, CancellationToken ct)
    {
        var currentUserId = _userContext.UserId;
        var friendship = await _context.Friendships.FindAsync([id], ct);
        // Either party may delete, and the status is not checked, so this also withdraws a pending
        // request. Once the row is gone, SendRequest accepts a new request between the two.
        if (friendship is null || (friendship.UserId != currentUserId && friendship.FriendId != currentUserId))
            return NotFound();
        
        _context.Friendships.Remove(friendship);
        await _context.SaveChangesAsync(ct);
        
        return Ok(new { Success = true });
    }
}

/// <summary>
/// Body for POST request; FriendId is the user being asked.
/// </summary>
public sealed record SendFriendRequest(Guid FriendId);
