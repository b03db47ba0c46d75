/*
 * LoadJsonData fills AppCode, AppName and DCSUserId from the JSON's appcode, appname and dcsUserId
 * fields.
 */
using Fleck;

namespace JalnoVan.Entity
{
    /// <summary>
    /// 与IM的socket连接信息
    /// </summary>
    public class SocketConnectInfo
    {
        public IWebSocketConnection SocketConn { get; set; }

        public string AppCode { get; set; }

        public string AppName { get; set; }

        public int DCSUserId { get; set; }
    }
}
