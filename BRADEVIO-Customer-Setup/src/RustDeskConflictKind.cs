using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;

namespace AlnoLix
{
    /// <summary>
    /// OtherBradevio means another copy of this tool, not a third-party product.
    /// </summary>
    internal enum RustDeskConflictKind { Service, Process, Profile, OtherBradevio }
}
