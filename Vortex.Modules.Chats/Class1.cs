/*
 * Declares an empty public class with no members in the chats module namespace.
 */
namespace Vortex.Modules.Chats;

public class Class1
{
}
