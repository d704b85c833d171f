/*
 * Implements New-VelvoZaHost, which creates a host on the array through mkhost and writes the
 * returned object. The parameter set decides the port type. The fc set binds Fcwwpn and the iscsi
 * set binds Iscsiname. The iscsiAutoConnect set also adds WinHostName, a credential and optional
 * Portals, which lead to a newAndConnectIscsiTarget call before the host is made. The connection
 * first receives this cmdlet's output writers, and exceptions are reported as non-terminating
 * connection errors.
 */
using System;
using System.Management.Automation;

namespace VelvoZa.PowerShell.Raltafen.Storage
{
    [Cmdlet(VerbsCommon.New, "VelvoZaHost", DefaultParameterSetName = "fc")]
    public class NewVelvoZaHost : Cmdlet
    {
        // attributes
        private VelvoZaConnection conn;
        private string[] fcwwpn;
        private string name;
        private string[] iscsiname;
        private string winHostName;
        private PSCredential psCredential;
        private string[] portals;
        private string opts;

        //properties
        [Parameter(Position = 0, Mandatory = true)]
        public VelvoZaConnection Conn
        {
            get
            {
                return conn;
            }

            set
            {
                conn = value;
            }
        }

        [Parameter(Position = 1, Mandatory = true)]
        public String Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }
        [Parameter(Position = 2, Mandatory = true, ParameterSetName="fc")]
        public String[] Fcwwpn
        {
            get
            {
                return fcwwpn;
            }

            set
            {
                fcwwpn = value;
            }
        }
        /// <summary>
        /// Iscsiname is shared by the iscsi and iscsiAutoConnect sets at the same position. The set
        /// is therefore chosen by whether WinHostName and the credential are also given.
        /// </summary>
        [Parameter(Position = 2, Mandatory = true, ParameterSetName = "iscsi")]
        [Parameter(Position = 2, Mandatory = true, ParameterSetName = "iscsiAutoConnect")]
        public String[] Iscsiname
        {
            get
            {
                return iscsiname;
            }

            set
            {
                iscsiname = value;
            }
        }

        [Parameter(Position = 3, Mandatory = true, ParameterSetName = "iscsiAutoConnect")]
        public String WinHostName
        {
            get
            {
                return winHostName;
            }

            set
            {
                winHostName = value;
            }
        }

        /// <summary>
        /// Used by this cmdlet only as an argument to newAndConnectIscsiTarget.
        /// </summary>
        [Parameter(Position = 4, Mandatory = true, ParameterSetName = "iscsiAutoConnect")]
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

        /// <summary>
        /// Optional, so Portals may be null when newAndConnectIscsiTarget is called.
        /// </summary>
        [Parameter(Position = 5, ParameterSetName = "iscsiAutoConnect")]
        public String[] Portals
        {
            get
            {
                return portals;
            }

            set
            {
                portals = value;
            }
        }

        [Parameter]
        public String Opts
        {
            get
            {
                return opts;
            }

            set
            {
                opts = value;
            }
        }

        // cmdlet name
        private string CmdletName = "New-VelvoZaHost";

        // ProcessRecord
        protected override void ProcessRecord()
        {
            Conn.setWritePSDebugInfo(new WritePSDebugInfo(WriteDebug));
            Conn.setWritePSWarningInfo(new WritePSWarningInfo(WriteWarning));
            Conn.setWritePSErrorInfo(new WritePSErrorInfo(WriteError));

            try
            {
                WriteVerbose(CmdletName + " Enter");
                // WinHostName is bound only in iscsiAutoConnect, so the target connection runs
                // only in that set. It happens before mkhost, so an exception there leaves no host
                // created; failed remote steps are only reported.
                if (Iscsiname != null && Iscsiname.Length > 0 && WinHostName != null) {
                    Conn.newAndConnectIscsiTarget(WinHostName, PsCredential, Portals);
                    WriteVerbose("setup iscsi connection complete");
                }
                // Fcwwpn is null in the iscsi sets and Iscsiname is null in the fc set. mkhost
                // therefore receives exactly one port list, plus Opts from any set.
                PSObject host = Conn.mkhost(Name, Fcwwpn, Iscsiname, Opts);
                WriteVerbose(CmdletName + " Exit");
                base.WriteObject(host);
            }
            catch (Exception ex)
            {
                // The same handler covers a failure in the target setup and in mkhost. In either
                // case, nothing is written to the output.
                WriteError(new ErrorRecord(ex, VelvoZaErrors.ID_ConnectionError, ErrorCategory.ConnectionError, null));
            }

        }

    }
}
