/*
 * Builds a small always-on-top popup that lists up to five recent chat entries parsed from JSON,
 * and starts or signals an external IM client when an entry is clicked. LoadJsonData parses the
 * JSON under a lock and stores the site origin and user ids in fields and on the socket info. It
 * then filters the list against per-entry and global cancel times, and resizes, repositions and
 * redraws the rows. Clicking a row records its time so older copies are dropped on later loads,
 * removes the row, hides the form and calls ImStart. The cancel link records the newest time shown
 * and hides the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Fleck;
using Newtonsoft.Json.Linq;
using XFrame.Data;
using XFrame.Util;
using JalnoVan.Entity;
using System.Web;
using Client.BELROBEX;
using System.Configuration;
using Microsoft.Win32;
using System.Diagnostics;
using Client.BELROBEX.BLL;

namespace JalnoVan
{
    public class MessageListForm : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// These three are overwritten on every DrawJsonData call and read by ImStart: the host
        /// begins the IM login URL, the user id fetches the login token, and xid is encrypted into
        /// the exid query value.
        /// </summary>
        private string imHost = string.Empty;
        //用户id
        private int dcsUserid = 0;
        private int xid = 0;

        /// <summary>
        /// CancelFlickeringEvent fires after the cancel link hides the form.
        /// MessageItemsChangeEvent fires whenever the list is rebuilt or an item is removed.
        /// MessageItemsSendEvent fires when a clicked item is handed to an IM process that is
        /// already running.
        /// </summary>
        public event EventHandler<System.EventArgs> CancelFlickeringEvent;
        public event EventHandler<System.EventArgs> MessageItemsChangeEvent;
        public event EventHandler<MessageItemsSendEventArgs> MessageItemsSendEvent;
        private IWebSocketConnection imSocket;
        // 保存 MessageControl 与 AvatarControl 的对应关系
        private Dictionary<string, PictureBox> avatarControls = new Dictionary<string, PictureBox>();
        /// <summary>
        /// The live list, also exposed by MessageItems; it is rebuilt by each DrawJsonData call
        /// that finds a list array.
        /// </summary>
        private List<MessageItem> messageItems = new List<MessageItem>();

        Panel messagePanel;
        private Color normalColor = Color.White;
        private Color hoverColor = Color.FromArgb(245, 245, 245);
        /// <summary>
        /// Holds the newest item Time shown when the cancel link was last clicked; DrawJsonData
        /// drops any entry whose time is not greater than this.
        /// </summary>
        private long lastCancelTime = 0;
        /// <summary>
        /// Maps an entry id to that entry's Time when it was clicked; a later entry with the same
        /// id is shown only if its time is larger.
        /// </summary>
        private Dictionary<string, long> msgCancelTime = new Dictionary<string, long>();
        int frmWidth = 222;
        /// <summary>
        /// frmHeight starts at the height of a full five-row list (5 × 50 + 31 = 281) and is
        /// recomputed by ResetFormSize.
        /// </summary>
        int frmHeight = 281;

        /// <summary>
        /// Returns the same list instance, so callers see later changes.
        /// </summary>
        public List<MessageItem> MessageItems {
            get { return messageItems; }
        }

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Text = "MessageListForm";
        }

        #endregion

        public MessageListForm()
        {
            this.InitializeComponent();
            this.InitializeControl();
            this.InitializeMessageList();
        }

        private void InitializeControl()
        {
            this.Text = "";
            this.Size = new Size(frmWidth, frmHeight);
            this.StartPosition = FormStartPosition.Manual; // 先设为Manual，后续再手动设置位置
            this.BackColor = Color.White;
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.TopMost = true;  // 确保窗体始终显示在最前面
            this.ShowInTaskbar = false;  // 不在任务栏显示
            this.ControlBox = false;  // 隐藏控制按钮
            this.MinimizeBox = false;  // 隐藏最小化按钮
            this.MaximizeBox = false;  // 隐藏最大化按钮
        }

        private void InitializeMessageList()
        {
            // 创建一个面板用于放置消息项
            this.messagePanel = new Panel();
            this.messagePanel.Location = new Point(1, 1);
            // The initial height is 260; ResetFormSize replaces it with frmHeight − 25 once items
            // arrive.
            this.messagePanel.Size = new Size(frmWidth - 2, 260);
            this.messagePanel.AutoScroll = false;  // 禁用自动滚动
            this.messagePanel.BackColor = Color.White;

            // 将面板添加到窗体
            this.Controls.Add(this.messagePanel);
        }

        /// <summary>
        /// The lock is static, so loads are serialized across every instance of this form, not just
        /// this one.
        /// </summary>
        private static readonly object _lockObject = new object();

        public void LoadJsonData(string jsonData, SocketConnectInfo socket)
        {
            lock (_lockObject)
            {
                DrawJsonData(jsonData, socket);
            }
        }

        private void DrawJsonData(string jsonData, SocketConnectInfo socket)
        {
            if (string.IsNullOrEmpty(jsonData)) return;

            // Invalid JSON throws here and the exception leaves LoadJsonData; the lock statement
            // still releases the lock.
            JToken jObj = JToken.Parse(jsonData);
            if (jObj == null)
            {
                return;
            }

            // The socket info is updated in place with the app code, app name and user id, so the
            // caller's object carries them afterwards.
            imSocket = socket.SocketConn;
            this.imHost = _c.IfNull(jObj.Value<string>("origin"));
            if (string.IsNullOrEmpty(imHost))
            {
                JLogger.Current.Error("im站点地址origin参数为空");
            }
            this.dcsUserid = _c.ToInt(jObj.Value<string>("dcsUserId"));
            this.xid = _c.ToInt(jObj.Value<string>("xpartsId"));

            string appcode = _c.IfNull(jObj.Value<string>("appcode"));
            string appname = _c.IfNull(jObj.Value<string>("appname"));
            socket.AppCode = appcode;
            socket.AppName = appname;
            socket.DCSUserId = dcsUserid;

            // Without a list array the method returns before clearing, so the previous items stay
            // and no change event is raised.
            JArray list = jObj["list"] as JArray;
            if (list == null)
            {
                return;
            }

            messageItems.Clear();

            var itemCount = 0;
            foreach (var item in list)
            {
                var time = _c.ToLong(item.Value<string>("time"));
                // For example, after a cancel that set lastCancelTime to 100, entries with time 90
                // or 100 are skipped and one with time 101 is kept.
                if ((time <= lastCancelTime)) continue;
                var uid = _c.IfNull(item.Value<string>("id"));
                if (string.IsNullOrEmpty(uid))
                {
                    continue;
                }

                // For example, if entry "a" was clicked at time 120, a reload with "a" at time 120
                // is skipped, but "a" at time 130 is shown again.
                if (msgCancelTime.ContainsKey(uid) && msgCancelTime[uid] >= time)
                {
                    continue;
                }

                // The cap counts only entries that passed the filters above, so up to five rows
                // are shown even when earlier entries were dropped.
                if (itemCount >= 5)
                {
                    break;
                }

                itemCount++;

                // A missing "info" property is serialized as the text null.
                messageItems.Add(new MessageItem
                {
                    Name = _c.IfNull(item.Value<string>("name")),
                    UnreadCount = _c.ToInt(item.Value<string>("unreadnum")),
                    LastMessage = _c.IfNull(item.Value<string>("msgcontent")),
                    AvatarUrl = _c.IfNull(item.Value<string>("avatar")),
                    Info = Newtonsoft.Json.JsonConvert.SerializeObject(item["info"]),
                    Time = time,
                    UID = uid
                });
            }

            // When no entries survive, the old rows and size stay on screen and only the change
            // event below fires.
            if (messageItems.Count > 0)
            {
                ResetFormSize();
                //这里一定要加，因为窗体调整大小导致窗体位置变了
                SetPosition();

                RenderMessageList();
            }

            //消息内容列表事件触发
            if (this.MessageItemsChangeEvent != null)
            {
                this.MessageItemsChangeEvent(this, new System.EventArgs());
            }
        }

        //调整窗体大小
        private void ResetFormSize()
        {
            // Each row takes 50 pixels, plus 31 for margins and the cancel link: three items give
            // 181, five give 281, and zero give 31.
            frmHeight = messageItems.Count * (50) + 5 + 1 + 20 + 5;
            this.Size = new Size(frmWidth, frmHeight);

            // The 25 pixels left below the panel hold the cancel link; for three rows the panel is
            // 220 × 156.
            this.messagePanel.Size = new Size(frmWidth - 2, frmHeight - 25);
        }

        private void RenderMessageList()
        {
            // 清除现有消息项
            messagePanel.Controls.Clear();

            // 绘制每个消息项
            int yPos = 5;
            // Rows are stacked from y = 5 in 50-pixel steps (5, 55, 105, and so on), matching the
            // per-row height used by ResetFormSize.
            foreach (var item in messageItems)
            {
                var messageControl = CreateMessageControl(item, yPos);
                this.messagePanel.Controls.Add(messageControl);
                yPos += 50;
            }

            LinkLabel cancelLink = new LinkLabel();
            cancelLink.Text = "取消闪烁";
            cancelLink.Size = new Size(60, 20);
            // The link is placed on the form, not the panel, just below the panel's bottom edge:
            // with a 156-pixel panel at y = 1, the link sits at y = 160.
            cancelLink.Location = new Point(150, this.messagePanel.Location.Y + 3 + this.messagePanel.Height);
            cancelLink.LinkBehavior = LinkBehavior.NeverUnderline;
            cancelLink.Click += (object s, EventArgs e) =>
            {
                // Records the newest time among the shown items, so the next DrawJsonData skips
                // all of them and anything older.
                foreach(var itm in messageItems)
                {
                    if(itm.Time > lastCancelTime)
                    {
                        lastCancelTime = itm.Time;
                    }
                }

                this.Hide();
                //取消闪烁事件触发
                if (this.CancelFlickeringEvent != null)
                {
                    this.CancelFlickeringEvent(this, EventArgs.Empty);
                }
            };

            this.Controls.Add(cancelLink);
        }

        // 创建消息项控件
        private Control CreateMessageControl(MessageItem item, int yPos)
        {
            var container = new Panel
            {
                Location = new Point(0, yPos),
                Size = new Size(frmWidth - 2, 50),
                BackColor = this.normalColor,
                BorderStyle = BorderStyle.None,
                Cursor = Cursors.Hand
            };
            // Hover colouring on the row itself; the loop below repeats it for each child, so the
            // row stays highlighted while the pointer is over a label.
            container.MouseEnter += (s, e) => container.BackColor = hoverColor;
            container.MouseLeave += (s, e) => container.BackColor = normalColor;

            //首字母默认头像
            var avatarPanel = new Panel
            {
                Location = new Point(5, 5),
                Size = new Size(40, 40),
                BackColor = GetAvatarColor(item.Name)
            };
            // The avatar is drawn on every paint of the panel, not once, so it is redrawn after
            // the panel has been covered or resized.
            avatarPanel.Paint += (s, e) => DrawAvatar(avatarPanel, item, avatarPanel.Size);

            //名字
            var nameLabel = new Label
            {
                Location = new Point(50, 5),
                Size = new Size(140, 20),
                Text = item.Name.Length > 20 ? item.Name.Remove(20) : item.Name,
                Font = new Font("微软雅黑", 9, FontStyle.Bold),
                ForeColor = Color.Black
            };

            //消息内容
            var contentLabel = new Label
            {
                Location = new Point(50, 29),
                Size = new Size(140, 20),
                Text = item.LastMessage.Length > 25 ? item.LastMessage.Remove(25) : item.LastMessage,
                Font = new Font("微软雅黑", 9),
                ForeColor = item.HasUnread ? Color.FromArgb(25, 25, 25) : Color.Gray
            };
            // 创建未读数图标（红色圆形白色数字）
            var countLabel = new Label
            {
                Location = new Point(195, 15), // 放置在内容标签右侧
                Size = new Size(20, 20),
                Text = item.UnreadCount > 99 ? "99" : item.UnreadCount.ToString(),
                Font = new Font("微软雅黑", 7, FontStyle.Bold),
                BackColor = Color.FromArgb(255, 68, 68),
                ForeColor = Color.White,
                TextAlign = ContentAlignment.MiddleCenter,
                BorderStyle = BorderStyle.None
            };

            // On each paint the label's region is clipped to an ellipse, so only a round badge
            // stays visible.
            countLabel.Paint += (s, e) =>
            {
                using (var path = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    path.AddEllipse(0, 0, countLabel.Width - 1, countLabel.Height - 1);
                    countLabel.Region = new Region(path);
                }
            };

            container.Controls.Add(countLabel);

            //分割线
            var dividerPanel = new Panel
            {
                Location = new Point(40, 49),
                Size = new Size(175, 1),
                BackColor = Color.FromArgb(240, 240, 240)
            };

            container.Controls.Add(avatarPanel);
            container.Controls.Add(nameLabel);
            container.Controls.Add(contentLabel);
            container.Controls.Add(dividerPanel);

            // Every child, the badge included, routes its clicks to the same item, so a click
            // anywhere on the row opens it.
            foreach (Control ctrl in container.Controls)
            {
                ctrl.MouseEnter += (s, e) => { container.BackColor = hoverColor; ctrl.BackColor = hoverColor; };
                ctrl.MouseLeave += (s, e) => { container.BackColor = normalColor; ctrl.BackColor = normalColor; };
                ctrl.Click += (s, e) => MessageItem_Click(item);
                ctrl.Cursor = Cursors.Hand;
            }

            container.Click += (s, e) => MessageItem_Click(item);

            return container;
        }

        //绘制默认头像
        private void DrawDefaultAvatar(Graphics g, MessageItem item, Size size)
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // 根据姓名取固定背景色
            Color bgColor = GetAvatarColor(item.Name);

            // 绘制圆形背景
            using (var brush = new SolidBrush(bgColor))
            {
                g.FillEllipse(brush, 0, 0, size.Width - 1, size.Height - 1);
            }

            // 绘制姓名首字母
            using (var font = new Font("微软雅黑", 16, FontStyle.Bold))
            {
                string initial = item.Name.Substring(0, 1).ToUpper();
                var textSize = g.MeasureString(initial, font);
                g.DrawString(initial, font, Brushes.White,
                    (size.Width - textSize.Width) / 2,
                    (size.Height - textSize.Height) / 2);
            }
        }

        //获取头像背景色
        private Color GetAvatarColor(string name)
        {
            // 根据姓名生成哈希值确定背景色
            int hash = name.GetHashCode();
            // The name's hash modulo six picks one of these colors, so the same name gets the same
            // color within a run.
            Color[] colors = new[] {
                Color.FromArgb(74, 144, 226),  // 蓝色
                Color.FromArgb(85, 190, 100),  // 绿色
                Color.FromArgb(255, 136, 0),   // 橙色
                Color.FromArgb(155, 89, 182),  // 紫色
                Color.FromArgb(230, 126, 34),  // 棕色
                Color.FromArgb(52, 152, 219)   // 浅蓝
            };
            return colors[Math.Abs(hash) % colors.Length];
        }

        /// <summary>
        /// Only URLs starting with "http", which also covers https, are loaded. An empty or other
        /// value, or any exception, falls back to a colored circle with the name's first letter.
        /// </summary>
        private void DrawAvatar(System.Windows.Forms.Panel p, MessageItem item, Size size)
        {
            //加载网络头像
            if (!string.IsNullOrEmpty(item.AvatarUrl) && item.AvatarUrl.StartsWith("http"))
            {
                try
                {
                    string url = item.AvatarUrl;

                    // 先尝试从缓存获取图片
                    var loader = new AsyncImageLoader(null);
                    // Runs only if an asynchronous load was started below; on failure or
                    // cancellation it draws the initial instead of the image.
                    loader.LoadCompleted += (s, e) =>
                    {
                        if (e.Error != null || e.Cancelled)
                        {
                            //图片加载失败或取消加载，画首字母头像
                            DrawDefault(p.CreateGraphics(), item.Name, size);
                        }
                        else
                        {
                            //这里重新声明一个graphics是为了避免pictureBox被移除了GraphicsDisposed这是错误，
                            var g = p.CreateGraphics();
                            g.DrawImage(e.Result.Image, new Rectangle(0, 0, size.Width, size.Height));
                        }
                    };
                    // A cached image is drawn at once and disposed after drawing; otherwise the
                    // handler above draws the image when the download ends.
                    if (loader.IsImageCached(url))
                    {
                        var g = p.CreateGraphics();
                        var img = loader.GetCachedImage(url);
                        g.DrawImage(img, new Rectangle(0, 0, size.Width, size.Height));
                        img.Dispose();
                    }
                    else
                    {
                        // 图片不在缓存中，启动异步加载
                        loader.LoadImageAsync(url);
                    }
                }
                catch (Exception)
                {
                    DrawDefault(p.CreateGraphics(), item.Name, size);
                }
            }
            else
            {
                DrawDefault(p.CreateGraphics(), item.Name, size);
            }

        }

        //根据名称绘制头像
        private void DrawDefault(Graphics g, string name, Size size)
        {
            // An empty name becomes "...", so the drawn initial is a dot and the color comes from
            // that text.
            if (string.IsNullOrEmpty(name))
            {
                name = "...";
            }

            //根据名称取颜色作为背景
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.FillEllipse(new SolidBrush(GetAvatarColor(name)), 0, 0, size.Width - 1, size.Height - 1);

            using (var font = new Font("微软雅黑", 16, FontStyle.Bold))
            {
                // The initial is centered by measuring it: in a 40-pixel circle, text 20 pixels
                // wide starts at x = 10.
                string initial = name.Substring(0, 1).ToUpper();
                var textSize = g.MeasureString(initial, font);
                g.DrawString(initial, font, Brushes.White,
                    (size.Width - textSize.Width) / 2,
                    (size.Height - textSize.Height) / 2);
            }
        }

        private void MessageItem_Click(MessageItem item)
        {
            // Storing the time lets DrawJsonData drop this entry on reload unless a newer one
            // arrives.
            msgCancelTime[item.UID] = item.Time;
            messageItems.Remove(item);

            if (this.MessageItemsChangeEvent != null)
            {
                this.MessageItemsChangeEvent(this, new System.EventArgs());
            }
            
            // The form is resized after the removal: with one row left, the height drops to 81,
            // and SetPosition then puts the bottom edge back on the working area.
            ResetFormSize();
            //这里一定要加，因为窗体调整大小导致窗体位置变了
            SetPosition();

            RenderMessageList();
            this.Hide();
            // Called after the item is removed and the form is hidden; ImStart uses the host and
            // ids stored by the last DrawJsonData call.
            this.ImStart(item);
        }

        //启动IM
        private void ImStart(MessageItem item)
        {
            //检查 belremexIM.exe 是否已启动
            var allprocess = Process.GetProcessesByName("belremexIM");
            var isIMRunning = false;
            foreach (var process in allprocess)
            {
                // GetProcessesByName already matches on the name; the loop sets the flag on the
                // first process it returns.
                if (process.ProcessName.Equals("belremexIM", StringComparison.CurrentCultureIgnoreCase))
                {
                    isIMRunning = true;
                    break;
                }
            }

            if (isIMRunning)
            {
                // When the client is running, the item and user id go to subscribers and no new
                // process is started; with no subscribers, nothing happens.
                if (this.MessageItemsSendEvent != null)
                {
                    this.MessageItemsSendEvent(this, new MessageItemsSendEventArgs
                    {
                        Item = item,
                        DCSUserId = dcsUserid
                    });
                }
            }
            else
            {
                //启动IM
                string regPath = @"SOFTWARE\belremexIM";
                string regKeyName = "ExecutablePath";
                string imPath = "";

                //读取注册表中的值
                try
                {
                    // Reads the install path from the 64-bit view of the local-machine hive. A
                    // missing key or value leaves imPath empty, and a read error is logged and
                    // handled the same way.
                    using (RegistryKey localMachineX64View = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (RegistryKey key = localMachineX64View.OpenSubKey(regPath))
                    {
                        if (key != null)
                        {
                            object value = key.GetValue(regKeyName);
                            if (value != null)
                            {
                                imPath = value.ToString();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    JLogger.Current.Error("读取注册表失败: " + ex.Message);
                }

                // Without an install path, the configured download link is opened, with a built-in
                // address used when the setting is absent.
                if (string.IsNullOrEmpty(imPath))
                {
                    var downLinkUrl = ConfigurationManager.AppSettings["use.downLink"] ?? "https://login.vendor.example/Logins/Login";
                    System.Diagnostics.Process.Start(downLinkUrl);
                }
                else
                {
                    try
                    {
                        var exidStr = HttpUtility.UrlEncode(Coder.DesEncrypt(this.xid.ToString())).Trim();
                        string loginToken = BLLBarCode.GetLoginTokenByUser(this.dcsUserid);//获取登录token
                        // An empty token stops the launch after a message box; nothing else is
                        // attempted.
                        if (string.IsNullOrEmpty(loginToken))
                        {
                            MessageBox.Show("用户登录信息获取失败");
                            return;
                        }

                        // The query carries the token, the encoded exid, fixed login flags and the
                        // clicked entry's id as the target.
                        var url = this.imHost + "/Reception.aspx?t=" + loginToken + "&exid=" + exidStr
                            + "&pwdiseasy=0&isloginim=1&isNotCheckPwd=0&sendToImId=" + HttpUtility.UrlEncode(item.UID);
                        // The launch is queued on the form's UI thread; exceptions raised earlier
                        // in this try block are logged, not shown.
                        this.BeginInvoke(new Action(() =>
                        {
                           Client.BELROBEX.FrmHelper.StartProgram(imPath, ". url=" + url);
                        }));
                    }
                    catch (Exception ex)
                    {
                        JLogger.Current.Error("[启动im]异常:" + ex.Message, "openPrinterMenuItem_Click", ex);
                    }
                }
            }
        }

        #region 系统事件

        /// <summary>
        /// Positions the form when it is first loaded; later size changes call SetPosition
        /// themselves, because resizing keeps Top and Left fixed.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // 设置一个合适的位置：屏幕右下角，但确保完全可见
            SetPosition();
        }

        private void SetPosition()
        {
            // Aligns the form's bottom-right corner with that of the primary screen's working
            // area: a 222 × 181 form on a 1920 × 1040 area gets Left 1698 and Top 859.
            Rectangle screenBounds = Screen.PrimaryScreen.WorkingArea;
            // 将窗口的右下角与任务栏的右上角对齐
            this.Left = screenBounds.Right - this.Width;
            this.Top = screenBounds.Bottom - this.Height;
        }

        #endregion


    }
}
