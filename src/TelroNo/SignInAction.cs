using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows.Automation;

namespace TelroNo
{
    /// <summary>
    /// One step of an automated sign-in; Unknown when nothing matches.
    /// </summary>
    public enum SignInAction
    {
        Wait,
        Reveal,
        PickUser,
        Options,
        PasswordProvider,
        Fill,
        Submit,
        WrongPassword,
        Unknown,
    }
}
