/*
 * Shows a borderless, always-on-top popup in the bottom-right corner of the primary screen's
 * working area, with a gradient title bar and one centered text label. Callers set ShowMessage and
 * then call ShowWin, which starts a 15-second timer. Both the timer tick and the title bar's close
 * button go to CloseWin. CloseWin stops the timer and hides the form instead of closing it, so the
 * same instance can be shown again.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace JalnoVan
{
    public class FrmNotifyForm : System.Windows.Forms.Form
    {
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Timer closeTimer;
        private GradientPanel titleBarPanel;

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

        /// <summary>
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("宋体", 10.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.label1.Location = new System.Drawing.Point(107, 72);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(49, 14);
            this.label1.TabIndex = 0;
            this.label1.Text = "label1";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // FrmNotifyForm
            // 
            this.AutoSize = true;
            this.ClientSize = new System.Drawing.Size(272, 178);
            this.Controls.Add(this.label1);
            this.Name = "FrmNotifyForm";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Write-only. The label is AutoSize, so setting the text resizes it, and MoveTextLabel
        /// then re-centers it from the new size.
        /// </summary>
        public string ShowMessage {
            set
            {
                label1.Text = value;
                MoveTextLabel();
            }
        }

        public FrmNotifyForm()
        {
            // 启用双缓冲
            this.DoubleBuffered = true;

            this.InitializeComponent();
            this.label1.Font = new Font(label1.Font.Name, 9, FontStyle.Bold);
            var rect = Screen.FromControl(this).WorkingArea;
            // The popup is a seventh of the width and a fifth of the height of the current
            // screen's working area, so a 1920 × 1040 area gives 274 × 208.
            var iWidth = rect.Width / 7;
            var iHeight = rect.Height / 5;
            this.ClientSize = new Size(iWidth, iHeight);//设置窗体大小

            this.TopMost = true;//使主窗口显示在显示窗口上面
            this.FormBorderStyle = FormBorderStyle.None; // 去掉边框,解决窗口调整问题
            this.StartPosition = FormStartPosition.Manual;//窗体的初始位置通过Location来指定
            //出现的位置
            this.Location = new Point(Screen.PrimaryScreen.WorkingArea.Right - this.Width, Screen.PrimaryScreen.WorkingArea.Bottom - this.Height);

            // 创建定时器
            closeTimer = new System.Windows.Forms.Timer();
            // The interval is in milliseconds. The tick hides the form only once, because CloseWin
            // also stops the timer.
            closeTimer.Interval = 15000; // 设置间隔为15秒
            closeTimer.Tick += CloseTimer_Tick;

            // 渐变标题
            this.titleBarPanel = new GradientPanel
            {
                BackColor = Color.FromArgb(255, 68, 118, 167),
                Dock = DockStyle.Top,
                Height = 30,
                Title = "信息"
            };
            titleBarPanel.CloseButtonClicked += titleBarCloseButton_Click;

            this.Controls.Add(this.titleBarPanel);
        }

        private void MoveTextLabel()
        {
            // 获取窗体的宽度和高度
            Rectangle clientRectangle = this.ClientRectangle;

            // 计算 Label 的位置以确保它在窗体中居中
            int labelWidth = label1.Width;
            int labelHeight = label1.Height;
            // The label is centered over the whole client area, title bar included: a client width
            // of 274 and a label width of 49 give x = 112.
            int x = (clientRectangle.Width - labelWidth) / 2;
            int y = (clientRectangle.Height - labelHeight) / 2;

            label1.Location = new Point(x, y);
        }

        private void CloseTimer_Tick(object sender, EventArgs e)
        {
            this.CloseWin();
        }

        //关闭窗体
        public void CloseWin()
        {
            closeTimer.Stop(); // 停止定时器
            this.Hide();
        }

        public void ShowWin()
        {
            // The timer starts before the form is shown, so the 15 seconds count from this call.
            this.closeTimer.Start(); // 启动定时器

            this.Show();
        }

        private void titleBarCloseButton_Click(object sender, EventArgs e)
        {
            this.CloseWin();
        }

    }
}
