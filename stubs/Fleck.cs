// Stand-in for Fleck, the WebSocket server package, which can't be had here.
// Only the type that JalnoVan names; nothing calls a member of it.
namespace Fleck
{
    /// <summary>
    /// Empty here, unlike Fleck's IWebSocketConnection, which declares Send and Close.
    /// </summary>
    public interface IWebSocketConnection
    {
    }
}
