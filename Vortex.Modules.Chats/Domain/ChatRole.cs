/*
 * Holds lowercase string constants for the owner, admin and member roles.
 */
namespace Vortex.Modules.Chats.Domain;

public static class ChatRole
{
    public const string Owner = "owner";
    public const string Admin = "admin";
    public const string Member = "member";
}
