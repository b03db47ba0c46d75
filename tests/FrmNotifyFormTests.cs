/*
 * Shows a notification and checks three things: its one label is centred in the client area, the
 * form's bottom-right corner meets the primary screen's working area, and clicking the title bar's
 * close label hides it. The assembly attribute makes all tests here run one at a time, since they
 * pump messages and read the screen.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalnoVan.Tests
{
    public class FrmNotifyFormTests
    {
        [Fact]
        public void ShowWin_ShowsCentredTextAtBottomRight_AndCloseButtonHidesIt()
        {
            using (var form = new FrmNotifyForm())
            {
                form.ShowMessage = "你有新消息";
                form.ShowWin();
                Application.DoEvents();

                var label = form.Controls.OfType<Label>().Single();
                Assert.Equal("你有新消息", label.Text);
                Assert.Equal((form.ClientSize.Width - label.Width) / 2, label.Left);
                Assert.Equal((form.ClientSize.Height - label.Height) / 2, label.Top);
                var area = Screen.PrimaryScreen.WorkingArea;
                Assert.True(form.Visible);
                Assert.Equal(area.Right, form.Right);
                Assert.Equal(area.Bottom, form.Bottom);

                var closeButton = form.Controls.OfType<GradientPanel>().Single().Controls[0];
                FormDriver.Click(closeButton);
                Assert.False(form.Visible);
            }
        }
    }
}
