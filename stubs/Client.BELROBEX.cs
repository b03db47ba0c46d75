// Stand-in for Client.BELROBEX, the host client's library: starting a program,
// and a plain stand-in for the client's sign-in service that hands out login tokens.
using System;
using System.Diagnostics;

namespace Client.BELROBEX
{
    public static class FrmHelper
    {
        public static void StartProgram(string path, string args)
        {
            Process.Start(new ProcessStartInfo(path, args) { UseShellExecute = false });
        }
    }
}

namespace Client.BELROBEX.BLL
{
    public static class BLLBarCode
    {
        public static string GetLoginTokenByUser(int userId)
        {
            return userId > 0 ? Guid.NewGuid().ToString("N") : string.Empty;
        }
    }
}
