/*
 * A title-bar panel that paints a horizontal gradient from BackColor to a lighter shade of it,
 * with the title in white on the left. A label docked on the right acts as a close button.
 * Clicking that label only raises CloseButtonClicked; hiding or closing the form is left to
 * whoever subscribes. Setting Title repaints the panel, and the panel takes its parent's width
 * when it is added to one.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace JalnoVan
{
    /// <summary>
    /// 渐变标题栏：标题在左，关闭按钮在右
    /// </summary>
    public class GradientPanel : System.Windows.Forms.Panel
    {
        private string title = string.Empty;
        private System.Windows.Forms.Label closeButton;

        public event EventHandler CloseButtonClicked;

        public string Title
        {
            get { return title; }
            set
            {
                title = value;
                this.Invalidate();
            }
        }

        public GradientPanel()
        {
            // Background and text are painted in two passes; double buffering shows them together
            // without flicker.
            this.DoubleBuffered = true;

            // 关闭按钮
            this.closeButton = new System.Windows.Forms.Label
            {
                Text = "×",
                Dock = DockStyle.Right,
                Width = 30,
                Font = new Font("微软雅黑", 12, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleCenter,
                Cursor = Cursors.Hand
            };
            this.closeButton.Click += (s, e) =>
            {
                if (this.CloseButtonClicked != null)
                {
                    this.CloseButtonClicked(this, EventArgs.Empty);
                }
            };
            this.Controls.Add(this.closeButton);
        }

        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);

            // 标题栏与父窗体同宽（Mono 不为 AutoSize 的窗体停靠子控件）
            if (this.Parent != null)
            {
                // The width is taken once, when the parent is set; later resizes of the parent do
                // not change it.
                this.Width = this.Parent.ClientSize.Width;
            }
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // 从背景色渐变到它的浅色
            using (var brush = new LinearGradientBrush(this.ClientRectangle, this.BackColor, ControlPaint.Light(this.BackColor), LinearGradientMode.Horizontal))
            {
                e.Graphics.FillRectangle(brush, this.ClientRectangle);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            // 标题：白色，靠左，垂直居中
            using (var font = new Font("微软雅黑", 10, FontStyle.Bold))
            {
                TextRenderer.DrawText(e.Graphics, this.title, font, new Rectangle(10, 0, this.Width - 10, this.Height),
                    Color.White, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
            }
        }
    }
}
