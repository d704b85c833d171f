/*
 * Implements Get-VelvoZaHostVolMap, which lists host-to-volume mappings through lshostvdiskmap and
 * writes each one to the pipeline. The connection first gets this cmdlet's debug, warning and
 * error writers. Any exception becomes a non-terminating connection error.
 */
using System;
using System.Management.Automation;

namespace VelvoZa.PowerShell.Raltafen.Storage
{
    [Cmdlet(VerbsCommon.Get, "VelvoZaHostVolMap", DefaultParameterSetName = "QueryAll")]
    public class GetVelvoZaHostVolMap : Cmdlet
    {
        // attributes
        private VelvoZaConnection conn;
        private string id;
        private string name;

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

        // cmdlet name
        private string CmdletName = "Get-VelvoZaHostVolMap";

        // ProcessRecord
        protected override void ProcessRecord()
        {
            Conn.setWritePSDebugInfo(new WritePSDebugInfo(WriteDebug));
            Conn.setWritePSWarningInfo(new WritePSWarningInfo(WriteWarning));
            Conn.setWritePSErrorInfo(new WritePSErrorInfo(WriteError));
            try
            {
                WriteVerbose(CmdletName + " Enter");
                // ID and Name are both passed whatever the set. In QueryAll neither is bound, so
                // both are null; in the other two sets exactly one is.
                PSObject[] hostVolMap = Conn.lshostvdiskmap(ID, Name);
                WriteVerbose(CmdletName + " Exit");
                // Exit is logged before the results are written. The true flag sends each mapping
                // as its own object, so an empty array writes nothing.
                base.WriteObject(hostVolMap, true);
            }
            catch (Exception ex)
            {
                // A failure in lshostvdiskmap skips both the Exit message and the output.
                WriteError(new ErrorRecord(ex, VelvoZaErrors.ID_ConnectionError, ErrorCategory.ConnectionError, null));
            }

        }

    }
}
