/*
 * Implements Get-VelvoZaHost, which looks up hosts through a VelvoZaConnection and writes them to
 * the pipeline. The bound parameter set picks one of three lshost overloads. By ID or Name, a
 * single object comes back. By Initiator, an array comes back. With no selector (QueryAll, the
 * default set), the full array comes back. Before the query, the connection is given this cmdlet's
 * debug, warning and error writers, so messages it raises land in this cmdlet's streams. Any
 * exception is turned into a non-terminating connection error.
 */
using System;
using System.Linq;
using System.Management.Automation;

namespace VelvoZa.PowerShell.Raltafen.Storage
{
    [Cmdlet(VerbsCommon.Get, "VelvoZaHost", DefaultParameterSetName = "QueryAll")]
    public class GetVelvoZaHost : Cmdlet
    {
        // attributes
        private VelvoZaConnection conn;
        private string id;
        private string name;
        private string[] initiator;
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

        [Parameter(Position = 1, Mandatory = true, ParameterSetName = "QueryByID")]
        public String ID
        {
            get
            {
                return id;
            }

            set
            {
                id = value;
            }
        }
        [Parameter(Position = 1, Mandatory = true, ParameterSetName = "QueryByName")]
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
        /// <summary>
        /// Takes an array, so several initiators can be queried in one call. Opts is not declared
        /// in this set, and the initiator query passes no options.
        /// </summary>
        [Parameter(Position = 1, Mandatory = true, ParameterSetName = "QueryByInitiator")]
        public String[] Initiator
        {
            get
            {
                return initiator;
            }

            set
            {
                initiator = value;
            }
        }
        [Parameter(ParameterSetName = "QueryByID")]
        [Parameter(ParameterSetName = "QueryByName")]
        [Parameter(ParameterSetName = "QueryAll")]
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
        private string CmdletName = "Get-VelvoZaHost";

        // ProcessRecord
        protected override void ProcessRecord()
        {
            // Rebinds the connection's output callbacks to this cmdlet on each record, because the
            // same connection object can also be passed to other cmdlets that set their own.
            Conn.setWritePSDebugInfo(new WritePSDebugInfo(WriteDebug));
            Conn.setWritePSWarningInfo(new WritePSWarningInfo(WriteWarning));
            Conn.setWritePSErrorInfo(new WritePSErrorInfo(WriteError));

            try
            {
                WriteVerbose(CmdletName + " Enter");
                // ID and Name belong to separate mandatory sets, so at most one is set here. Both
                // are passed to lshost, and the unused one stays null.
                if (!String.IsNullOrEmpty(ID) || !String.IsNullOrEmpty(Name))
                {
                    // For example, ID 5 gives "Query host by id: 5". The name text is used only
                    // when ID is empty.
                    string debugInfo = String.IsNullOrEmpty(ID) ? "Query host by name: " + Name : "Query host by id: " + ID;
                    WriteDebug(debugInfo);
                    PSObject hostDetail = Conn.lshost(ID, Name, Opts);
                    base.WriteObject(hostDetail);
                }
                else if (Initiator != null && Initiator.Length > 0)
                {
                    WriteDebug("Query host by Initiator:" + String.Join(" ", Initiator));
                    PSObject[] hosts = Conn.lshost(Initiator);
                    if (hosts.Length > 0)
                    {
                        // The true flag enumerates the array, so each host becomes a separate
                        // pipeline object.
                        base.WriteObject(hosts, true);
                    }
                    else
                    {
                        // An empty result is reported as a non-terminating ObjectNotFound error,
                        // with the initiators listed in ErrorDetails. Nothing is written to the
                        // output; for example, initiators a and b give "No host can be found with
                        // Initiator: a b".
                        ErrorRecord errorRecord = new ErrorRecord(new Exception("Query host Error"), VelvoZaErrors.ID_GeneralError, ErrorCategory.ObjectNotFound, null);
                        String errorInfo = "No host can be found with Initiator: " + String.Join(" ", Initiator);
                        errorRecord.ErrorDetails = new ErrorDetails(errorInfo);
                        WriteError(errorRecord);
                    }
                }
                else
                {
                    WriteDebug("Query all host");
                    PSObject[] hosts = Conn.lshost(Opts);
                    base.WriteObject(hosts, true);
                }
                WriteVerbose(CmdletName + " Exit");
            }
            catch (Exception ex)
            {
                // Every exception, whatever its cause, is wrapped as a ConnectionError. Exit is
                // then not logged, and later pipeline records are still processed.
                WriteError(new ErrorRecord(ex, VelvoZaErrors.ID_ConnectionError, ErrorCategory.ConnectionError, null));
            }

        }

    }
}
