/*
 * Runs the notification and message-list windows on their own. A first command-line argument is
 * shown once in a notification popup. Each line of standard input is loaded as JSON into the list
 * form, which is then shown. A background thread reads the lines and hands each one to the UI
 * thread through Invoke, so the list form's handle has to exist before that thread starts. The
 * list form's three events and the connection fields filled by each load are echoed to standard
 * output.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using JalnoVan.Entity;

namespace JalnoVan.Example
{
    /// <summary>
    /// 代替托盘客户端：参数作为通知弹出，标准输入每行一份消息列表
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                var notifyForm = new FrmNotifyForm();
                notifyForm.ShowMessage = args[0];
                notifyForm.ShowWin();
            }

            var socketInfo = new SocketConnectInfo();
            var listForm = new MessageListForm();
            // Mono 仍为无控制框、无标题的工具窗口画标题栏（Windows 不画），会把“取消闪烁”挤出窗体；去掉边框后与 Windows 上一样可见
            listForm.FormBorderStyle = FormBorderStyle.None;
            listForm.MessageItemsChangeEvent += (s, e) => Console.WriteLine("MessageItemsChangeEvent: " + listForm.MessageItems.Count);
            listForm.CancelFlickeringEvent += (s, e) => Console.WriteLine("CancelFlickeringEvent");
            listForm.MessageItemsSendEvent += (s, e) => Console.WriteLine("MessageItemsSendEvent: " + e.Item.UID + " " + e.DCSUserId);
            var handle = listForm.Handle; // 先创建句柄，后台线程才能 Invoke

            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    listForm.Invoke(new Action(() =>
                    {
                        // The same socketInfo goes into every load, so the line printed below
                        // shows the fields as the latest JSON set them.
                        listForm.LoadJsonData(line, socketInfo);
                        listForm.Show();
                        Console.WriteLine("AppCode: " + socketInfo.AppCode + " AppName: " + socketInfo.AppName + " DCSUserId: " + socketInfo.DCSUserId);
                    }));
                }
            });
            reader.IsBackground = true;
            reader.Start();

            Application.Run();
        }
    }
}
