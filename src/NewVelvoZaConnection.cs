using System;
using System.Text;
using System.Linq;
using System.Management.Automation;
using System.Security;
using System.Runtime.InteropServices;
using Renci.SshNet;

namespace VelvoZa.PowerShell.Raltafen.Storage
{
    // New-VelvoZaConnection cmdlet
    [Cmdlet(VerbsCommon.New, "VelvoZaConnection", DefaultParameterSetName = "Password")]
    public class NewVelvoZaConnection : Cmdlet
    {
        private String clusterIP;
        private String userName;
        private String password;
        private PSCredential psCredential;
        [Parameter(Position = 0, Mandatory = true)]
        public string ClusterIP
        {
            get
            {
                return clusterIP;
            }

            set
            {
                clusterIP = value;
            }
        }
        [Parameter(Position = 1, Mandatory = true, ParameterSetName = "Password")]
        public string UserName
        {
            get
            {
                return userName;
            }

            set
            {
                userName = value;
            }
        }
        [Parameter(Position = 2, Mandatory = true, ParameterSetName = "Password")]
        public string Password
        {
            get
            {
                return password;
            }

            set
            {
                password = value;
            }
        }
        [Parameter(Position = 1, Mandatory = true, ParameterSetName = "Credentials")]
        [Credential()]
        public PSCredential PsCredential
        {
            get
            {
                return psCredential;
            }

            set
            {
                psCredential = value;
            }
        }

        private string CmdletName = "New-VelvoZaConnection";
        /// <summary>
        /// The login source is chosen by whether UserName is set. The "Password" set always binds
        /// it and the "Credentials" set never does, so an empty UserName here means PsCredential
        /// was supplied.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                WriteVerbose(CmdletName + " Enter");
                SshClient sshClient;
                if (!string.IsNullOrEmpty(UserName))
                {
                    sshClient = new SshClient(ClusterIP, UserName, Password);
                }
                else
                {
                    sshClient = new SshClient(ClusterIP, PsCredential.UserName, SecureStringToString(PsCredential.Password));
                }
                
                // The session is connected before it is wrapped, so the emitted connection is
                // already open. A failed connect goes to the catch, and nothing is written to the
                // pipeline.
                sshClient.Connect();
                VelvoZaConnection conn = new Raltafen.Storage.VelvoZaConnection(sshClient);
                WriteVerbose(CmdletName + " Exit");
                base.WriteObject(conn);
            }
            catch (Exception ex)
            {
                // Any failure, including a bad credential, is reported as a connection error. It
                // is not rethrown.
                WriteError(new ErrorRecord(ex, VelvoZaErrors.ID_ConnectionError, ErrorCategory.ConnectionError, null));
            }
        }

        /// <summary>
        /// Copies a SecureString into a managed string one UTF-16 code unit at a time.
        /// </summary>
        private string SecureStringToString(SecureString value)
        {
            IntPtr valuePtr = IntPtr.Zero;
            try
            {
                valuePtr = Marshal.SecureStringToGlobalAllocUnicode(value);
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < value.Length; ++i)
                {
                    // The offset is i * 2 because each char takes two bytes; for example, the
                    // third character starts at byte offset 4.
                    char c = (char)Marshal.ReadInt16(valuePtr, i * 2);
                    sb.Append(c);
                }
                return sb.ToString();
            }
            finally
            {
                // Runs whether or not the copy throws, so the unmanaged buffer is zeroed and
                // released on every path.
                Marshal.ZeroFreeGlobalAllocUnicode(valuePtr);
            }
        }
    }

}
