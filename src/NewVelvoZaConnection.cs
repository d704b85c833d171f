using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Management.Automation;
using System.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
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
            SshClient sshClient = null;
            try
            {
                WriteVerbose(CmdletName + " Enter");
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
                // pipeline. The array's host key is checked first, see KnownHostKey.
                sshClient.HostKeyReceived += (sender, e) => e.CanTrust = KnownHostKey(e.HostKeyName, e.HostKey);
                sshClient.Connect();
                VelvoZaConnection conn = new VelvoZaConnection(sshClient);
                WriteVerbose(CmdletName + " Exit");
                base.WriteObject(conn);
            }
            catch (Exception ex)
            {
                // Any failure, including a bad credential, is reported as a connection error. It
                // is not rethrown. The client is released.
                sshClient?.Dispose();
                WriteError(new ErrorRecord(ex, VelvoZaErrors.ID_ConnectionError, ErrorCategory.ConnectionError, null));
            }
        }

        /// <summary>
        /// Checks the array's host key against the user's ~/.ssh/known_hosts, as ssh does, by
        /// ClusterIP (plain or hashed entries) and key type: the same key is trusted and a
        /// different one is refused. A key type not yet known for ClusterIP is added there and
        /// trusted on this first use.
        /// </summary>
        private bool KnownHostKey(string keyType, byte[] hostKey)
        {
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh", "known_hosts");
            string key = Convert.ToBase64String(hostKey);
            bool known = false;
            foreach (string line in File.Exists(file) ? File.ReadAllLines(file) : new string[0])
            {
                string[] fields = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length >= 3 && fields[1] == keyType && fields[0].Split(',').Any(IsClusterIP))
                {
                    if (fields[2] == key)
                    {
                        return true;
                    }
                    known = true;
                }
            }
            if (known)
            {
                return false;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.AppendAllText(file, ClusterIP + " " + keyType + " " + key + "\n");
            return true;
        }

        /// <summary>
        /// A known_hosts name matches ClusterIP as written or hashed ("|1|salt|HMAC-SHA1").
        /// </summary>
        private bool IsClusterIP(string name)
        {
            string[] hashed = name.Split('|');
            if (hashed.Length == 4 && hashed[1] == "1")
            {
                using (var hmac = new HMACSHA1(Convert.FromBase64String(hashed[2])))
                {
                    return Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(ClusterIP))) == hashed[3];
                }
            }
            return name == ClusterIP;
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
