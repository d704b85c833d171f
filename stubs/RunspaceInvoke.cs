// Stand-in for RunspaceInvoke of Windows PowerShell's System.Management.Automation, which
// PowerShell 7 no longer has. Only what VelvoZaConnection calls: the constructor opens a new
// runspace, Invoke(string) runs a script in it through PowerShell, returning its results, and
// Dispose closes the runspace.
using System.Collections.ObjectModel;
using System.Management.Automation.Runspaces;

namespace System.Management.Automation
{
    public class RunspaceInvoke : IDisposable
    {
        private readonly Runspace runspace;

        public RunspaceInvoke()
        {
            runspace = RunspaceFactory.CreateRunspace();
            runspace.Open();
        }

        public Collection<PSObject> Invoke(string script)
        {
            using (var ps = PowerShell.Create())
            {
                ps.Runspace = runspace;
                return ps.AddScript(script).Invoke();
            }
        }

        public void Dispose()
        {
            runspace.Dispose();
        }
    }
}
