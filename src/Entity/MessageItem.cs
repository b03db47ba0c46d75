/*
 * One conversation row; HasUnread follows UnreadCount, so a count of zero or below reads as no
 * unread messages.
 */
namespace JalnoVan.Entity
{
    /// <summary>
    /// 消息列表中的一条会话
    /// </summary>
    public class MessageItem
    {
        public string Name { get; set; }

        //未读数
        public int UnreadCount { get; set; }

        public string LastMessage { get; set; }

        public string AvatarUrl { get; set; }

        public string Info { get; set; }

        public long Time { get; set; }

        public string UID { get; set; }

        public bool HasUnread
        {
            get { return UnreadCount > 0; }
        }
    }
}
