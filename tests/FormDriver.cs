/*
 * Calls the protected Control.OnClick by reflection, so Click fires without real mouse input.
 */
using System;
using System.Reflection;
using System.Windows.Forms;

namespace JalnoVan.Tests
{
    // 像用户点击一样触发控件的 Click 事件
    static class FormDriver
    {
        public static void Click(Control control)
        {
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(control, new object[] { EventArgs.Empty });
        }
    }
}
