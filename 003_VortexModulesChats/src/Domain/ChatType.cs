namespace Vortex.Modules.Chats.Domain;

public enum ChatType
{
    Personal,
    Group,
    Favorites
}
