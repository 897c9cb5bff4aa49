namespace Vortex.Modules.Chats.Domain;

/// <summary>
/// Explicit numbers keep stored values stable if members are reordered.
/// </summary>
public enum ChatType
{
    Personal = 0,   // Диалог 1-на-1
    Group = 1,      // Групповой чат
    Favorites = 2   // Облачный чат "Избранное"
}
