/*
 * Implements Get-VelvoZaPool. With an ID or Name, it writes the single object returned by
 * lsmdiskgrp(ID, Name, Opts). With neither (the QueryAll default), it writes each element of
 * lsmdiskgrp(Opts). The connection is first handed this cmdlet's debug, warning and error writers.
 * Any exception is written as a non-terminating connection error.
 */
using System;
using System.Management.Automation;

namespace VelvoZa.PowerShell.Raltafen.Storage
{
    [Cmdlet(VerbsCommon.Get, "VelvoZaPool", DefaultParameterSetName = "QueryAll")]
    public class GetVelvoZaPool : Cmdlet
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
        /// Declared without a set, so Opts can go with any of the three query forms and is
        /// forwarded to both lsmdiskgrp overloads.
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
        private string CmdletName = "Get-VelvoZaPool";

        // ProcessRecord
        protected override void ProcessRecord()
        {
            Conn.setWritePSDebugInfo(new WritePSDebugInfo(WriteDebug));
            Conn.setWritePSWarningInfo(new WritePSWarningInfo(WriteWarning));
            Conn.setWritePSErrorInfo(new WritePSErrorInfo(WriteError));

            try
            {
                WriteVerbose(CmdletName + " Enter");
                // Name and ID sit in separate mandatory sets, so at most one is bound. The other
                // is passed to lsmdiskgrp as null.
                if ((!String.IsNullOrEmpty(Name) || !String.IsNullOrEmpty(ID)))
                {
                    PSObject poolDetail = Conn.lsmdiskgrp(ID, Name, Opts);
                    base.WriteObject(poolDetail);
                }

                else
                {
                    PSObject[] result = Conn.lsmdiskgrp(Opts);
                    // Each pool in the array becomes its own pipeline object.
                    base.WriteObject(result, true);
                }
                WriteVerbose(CmdletName + " Exit");
            }
            catch (Exception ex)
            {
                // The exception is wrapped with ID_ConnectionError whatever its real cause, and
                // Exit is not logged.
                WriteError(new ErrorRecord(ex, VelvoZaErrors.ID_ConnectionError, ErrorCategory.ConnectionError, null));
            }

        }

    }
}
