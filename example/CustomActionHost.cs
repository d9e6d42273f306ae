using Microsoft.Deployment.WindowsInstaller;
using System;

namespace InstallChainer
{
    /// <summary>
    /// Does Windows Installer's part for the custom action: hands it the session whose handle is given on
    /// the command line, and prints the ActionResult that comes back.
    /// </summary>
    class CustomActionHost
    {
        static void Main(string[] Args)
        {
            Session session = Session.FromHandle(new IntPtr(Convert.ToInt32(Args[0])), false);
            Console.WriteLine(CustomActions.InstallationChaining(session));
        }
    }
}
