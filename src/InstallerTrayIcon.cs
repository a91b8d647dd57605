/*
 * Declares parameterless and process-taking callback types, plus the icon choices for balloon
 * notices.
 */
using System.Diagnostics;
using System.Windows.Forms;

namespace GarleTro
{
    public delegate void AsyncAction();
    public delegate void ClientRunningCallback(Process ixneviaClientProcess);

    public enum BalloonIcon
    {
        None,
        Info,
        Warning,
        Error
    }
}
