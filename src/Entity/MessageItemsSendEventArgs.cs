/*
 * Carries the clicked conversation with the dcsUserId of the loaded data.
 */
using System;

namespace JalnoVan.Entity
{
    /// <summary>
    /// 点击会话时发给已启动的IM的参数
    /// </summary>
    public class MessageItemsSendEventArgs : EventArgs
    {
        public MessageItem Item { get; set; }

        public int DCSUserId { get; set; }
    }
}
