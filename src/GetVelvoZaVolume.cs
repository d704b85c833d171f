/*
 * Implements Get-VelvoZaVolume, which reads volumes through the connection's lsvdisk overloads. An
 * ID or Name selects the single-object overload, and its result is written as one object. With
 * neither (the QueryAll default), the array overload is used and each volume is written
 * separately. Before querying, the connection is given this cmdlet's debug, warning and error
 * writers. Any exception is reported as a non-terminating connection error rather than stopping
 * the pipeline.
 */
using System;
using System.Management.Automation;

namespace VelvoZa.PowerShell.Raltafen.Storage
{
    [Cmdlet(VerbsCommon.Get, "VelvoZaVolume", DefaultParameterSetName = "QueryAll")]
    public class GetVelvoZaVolume : Cmdlet
    {
        // attributes
        private VelvoZaConnection conn;
        private string id;
        private string name;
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
        /// Belongs to every set, so extra options reach lsvdisk in both the single and the list
        /// form.
        /// </summary>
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
        private string CmdletName = "Get-VelvoZaVolume";

        // ProcessRecord
        protected override void ProcessRecord()
        {
            Conn.setWritePSDebugInfo(new WritePSDebugInfo(WriteDebug));
            Conn.setWritePSWarningInfo(new WritePSWarningInfo(WriteWarning));
            Conn.setWritePSErrorInfo(new WritePSErrorInfo(WriteError));

            try
            {
                WriteVerbose(CmdletName + " Enter");
                // ID and Name sit in separate mandatory sets, so at most one is non-empty. lsvdisk
                // receives the other one as null.
                if (!String.IsNullOrEmpty(ID) || !String.IsNullOrEmpty(Name))
                {
                    PSObject volumeDetail = Conn.lsvdisk(ID, Name, Opts);
                    base.WriteObject(volumeDetail);
                }

                else
                {
                    PSObject[] volumes = Conn.lsvdisk(Opts);
                    base.WriteObject(volumes, true);
                }
                WriteVerbose(CmdletName + " Exit");
            }
            catch (Exception ex)
            {
                // Every exception is wrapped with ID_ConnectionError whatever its real cause, and
                // the Exit message is skipped.
                WriteError(new ErrorRecord(ex, VelvoZaErrors.ID_ConnectionError, ErrorCategory.ConnectionError, null));
            }

        }

    }
}
