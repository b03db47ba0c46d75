/*
 * Drives MessageListForm through LoadJsonData with generated JSON and checks which conversations
 * it keeps, what it shows and what a click does. Conversations gives entry i the time argument
 * minus i, so the argument decides which entries count as newer than an earlier load. The tests
 * cover the five-row limit and text cuts, the fields copied into SocketConnectInfo, logging of an
 * empty origin, the avatar fallback and the cancel-flicker link. They also cover a row click that
 * either sends to a running IM process or starts the registered one.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using JalnoVan.Entity;
using Microsoft.Win32;
using Newtonsoft.Json;
using Xunit;

namespace JalnoVan.Tests
{
    public class MessageListFormTests
    {
        // 7 个会话，其中一个没有 id
        private static string Conversations(long time)
        {
            // With time 1000, u1 has time 999 and u7 has 993. Entry 1 has a name over 20
            // characters and 150 unread to test the cuts, and entry 2 has an empty id.
            var list = Enumerable.Range(1, 7).Select(i => new
            {
                id = i == 2 ? "" : "u" + i,
                name = i == 1 ? "一个非常非常非常非常非常非常长的名字超过二十个字" : "用户" + i,
                unreadnum = i == 1 ? "150" : i.ToString(),
                msgcontent = "消息内容" + new string('长', 30),
                avatar = "",
                time = (time - i).ToString(),
                info = new { type = "user" }
            });
            return JsonConvert.SerializeObject(new
            {
                origin = "https://im.example.com",
                dcsUserId = "1024",
                xpartsId = "88",
                appcode = "oa",
                appname = "办公平台",
                list
            });
        }

        private static Control Row(MessageListForm form, int index)
        {
            // Rows are the children of the form's first Panel, in MessageItems order; index 1 is
            // u3.
            return form.Controls.OfType<Panel>().First().Controls[index];
        }

        [Fact]
        public void LoadJsonData_KeepsFiveConversations_FillsSocketAndSizesForm()
        {
            using (var form = new MessageListForm())
            {
                var socket = new SocketConnectInfo();
                var changes = 0;
                form.MessageItemsChangeEvent += (s, e) => changes++;

                form.LoadJsonData(Conversations(1000), socket);

                // The empty-id entry is dropped and only the first five of the rest are kept, so
                // u7 is left out as well.
                Assert.Equal(new[] { "u1", "u3", "u4", "u5", "u6" }, form.MessageItems.Select(m => m.UID));
                Assert.Equal("oa", socket.AppCode);
                Assert.Equal("办公平台", socket.AppName);
                Assert.Equal(1024, socket.DCSUserId);
                Assert.Equal(1, changes);
                // Each row is 50 pixels high, plus 31 for the rest of the form: 5 × 50 + 31 = 281.
                Assert.Equal(5 * 50 + 31, form.Height);

                // 名字截到 20 个字，消息截到 25 个字，未读数最多显示 99
                var labels = Row(form, 0).Controls.OfType<Label>().Select(l => l.Text).ToList();
                Assert.Contains("99", labels);
                Assert.Contains(form.MessageItems[0].Name.Remove(20), labels);
                Assert.Contains(form.MessageItems[0].LastMessage.Remove(25), labels);
            }
        }

        [Fact]
        public void LoadJsonData_WithoutOrigin_LogsError()
        {
            var error = new StringWriter();
            var standardError = Console.Error;
            // JLogger.Error writes to Console.Error, so that stream is captured here and restored
            // in finally for the later tests.
            Console.SetError(error);
            try
            {
                using (var form = new MessageListForm())
                {
                    form.LoadJsonData(Conversations(1000).Replace("https://im.example.com", ""), new SocketConnectInfo());
                }
            }
            finally
            {
                Console.SetError(standardError);
            }
            Assert.Contains("im站点地址origin参数为空", error.ToString());
        }

        [Fact]
        public void HttpAvatarThatFailsToLoad_ShowsInitial()
        {
            // 本机 1 号端口没有服务在听：下载失败
            var json = Conversations(1000).Replace("\"avatar\":\"\"", "\"avatar\":\"http://127.0.0.1:1/a.png\"");
            using (var form = new MessageListForm())
            {
                form.LoadJsonData(json, new SocketConnectInfo());
                form.Show();
                var avatar = Row(form, 2).Controls.OfType<Panel>().First();

                // 头像底色上出现白色的首字母
                var initialShown = false;
                // Polls up to 100 times at 50 ms, pumping messages so the failed download's result
                // arrives and the avatar repaints, then screenshots the avatar and looks for any
                // white pixel.
                for (var i = 0; i < 100 && !initialShown; i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(50);
                    using (var shot = new Bitmap(avatar.Width, avatar.Height))
                    {
                        using (var g = Graphics.FromImage(shot))
                        {
                            g.CopyFromScreen(avatar.PointToScreen(Point.Empty), Point.Empty, avatar.Size);
                        }
                        initialShown = Enumerable.Range(0, shot.Width * shot.Height)
                            .Any(n => shot.GetPixel(n % shot.Width, n / shot.Width).ToArgb() == Color.White.ToArgb());
                    }
                }
                Assert.True(initialShown);
            }
        }

        [Fact]
        public void CancelFlickering_HidesForm_AndKeepsShownConversationsOutUntilNewer()
        {
            using (var form = new MessageListForm())
            {
                var socket = new SocketConnectInfo();
                var cancelled = 0;
                form.CancelFlickeringEvent += (s, e) => cancelled++;
                form.LoadJsonData(Conversations(1000), socket);
                form.Show();

                FormDriver.Click(form.Controls.OfType<LinkLabel>().Last(l => l.Text == "取消闪烁"));

                Assert.False(form.Visible);
                Assert.Equal(1, cancelled);
                // This load has the same times as before, all 999 or older, so the conversations
                // shown when flickering was cancelled stay out.
                form.LoadJsonData(Conversations(1000), socket);
                Assert.Empty(form.MessageItems);
                // Only u1, now at 1000, is newer than 999, the latest time shown before. u3 moved
                // from 997 to 998 and still stays out, so one cut-off time is used, not one per
                // conversation.
                form.LoadJsonData(Conversations(1001), socket);
                Assert.Equal(new[] { "u1" }, form.MessageItems.Select(m => m.UID));
            }
        }

        [Fact]
        public void ClickingRow_WhileImRuns_SendsItemToIm_AndLeavesItOut()
        {
            // A copy of /bin/sleep under the IM's process name runs for 60 seconds, so the form
            // finds the IM running when the row is clicked.
            var imCopy = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "belremexIM");
            Directory.CreateDirectory(Path.GetDirectoryName(imCopy));
            File.Copy("/bin/sleep", imCopy);
            Run("chmod", "+x " + imCopy);
            using (var im = Process.Start(new ProcessStartInfo(imCopy, "60") { UseShellExecute = false }))
            using (var form = new MessageListForm())
            {
                try
                {
                    var socket = new SocketConnectInfo();
                    MessageItemsSendEventArgs sent = null;
                    form.MessageItemsSendEvent += (s, e) => sent = e;
                    form.LoadJsonData(Conversations(1000), socket);
                    form.Show();
                    var item = form.MessageItems[1];

                    FormDriver.Click(Row(form, 1));

                    Assert.DoesNotContain(item, form.MessageItems);
                    Assert.Same(item, sent.Item);
                    Assert.Equal(1024, sent.DCSUserId);
                    // Reloading the same data keeps the sent conversation out of the list.
                    form.LoadJsonData(Conversations(1000), socket);
                    Assert.DoesNotContain(item.UID, form.MessageItems.Select(m => m.UID));
                }
                finally
                {
                    // Killed in finally so a failing assertion does not leave the copy running.
                    im.Kill();
                    im.WaitForExit();
                }
            }
        }

        [Fact]
        public void ClickingRow_WithoutIm_StartsRegisteredImWithLoginUrl()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Points Mono's file-based registry into the temp folder, so the LocalMachine key
            // below is written there.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(folder, "registry"));
            var argsFile = Path.Combine(folder, "args.txt");
            var fakeIm = Path.Combine(folder, "im.sh");
            // The script writes its arguments to a temporary file and then renames it, so the
            // polling loop sees args.txt only when it is complete.
            File.WriteAllText(fakeIm, "#!/bin/sh\necho \"$@\" > " + argsFile + ".tmp && mv " + argsFile + ".tmp " + argsFile + "\n");
            Run("chmod", "+x " + fakeIm);
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\belremexIM"))
            {
                key.SetValue("ExecutablePath", fakeIm);
            }
            try
            {
                using (var form = new MessageListForm())
                {
                    form.LoadJsonData(Conversations(1000), new SocketConnectInfo());
                    form.Show();

                    FormDriver.Click(Row(form, 0));

                    for (var i = 0; i < 100 && !File.Exists(argsFile); i++)
                    {
                        Application.DoEvents();
                        Thread.Sleep(50);
                    }
                    // exid is the URL-encoded DES encryption of xpartsId 88. t must be 32
                    // lowercase hex digits, and sendToImId must be the clicked row's id, u1.
                    var exid = HttpUtility.UrlEncode(XFrame.Util.Coder.DesEncrypt("88"));
                    Assert.Matches("^\\. url=https://im\\.example\\.com/Reception\\.aspx\\?t=[0-9a-f]{32}&exid=" + Regex.Escape(exid)
                        + "&pwdiseasy=0&isloginim=1&isNotCheckPwd=0&sendToImId=u1$", File.ReadAllText(argsFile).Trim());
                }
            }
            finally
            {
                // The registry path set above stays for the rest of the process, so the key is
                // removed here.
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\belremexIM");
            }
        }

        private static void Run(string file, string args)
        {
            using (var process = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false }))
            {
                process.WaitForExit();
            }
        }
    }
}
