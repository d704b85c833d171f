// Stand-in for RunspaceInvoke of Windows PowerShell's System.Management.Automation, which
// PowerShell 7 no longer has. Only what VelvoZaConnection calls: the constructor opens a new
// runspace and Invoke(string) runs a script in it through PowerShell, returning its results.
using System.Collections.ObjectModel;
using System.Management.Automation.Runspaces;

namespace System.Management.Automation
{
    public class RunspaceInvoke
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
    }
}
