namespace Vortex.Shared.Kernel;

/// <summary>
/// The signed-in user of the current request.
/// </summary>
public interface IUserContext
{
    Guid UserId { get; }
}

public static class ClaimTypes
{
    /// <summary>
    /// The claim that holds the user's id in a signed-in user's token.
    /// </summary>
    public const string INTERNAL_ID = "internal_id";
}
