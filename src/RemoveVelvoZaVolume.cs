/*
 * Implements Remove-VelvoZaVolume, which deletes a volume by ID or by name through rmvdisk, passes
 * the Force switch and any options, and writes a status string. The connection first gets this
 * cmdlet's debug, warning and error writers. If rmvdisk throws, a non-terminating connection error
 * is written, then the failure string. Each record therefore yields exactly one status line.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;

namespace VelvoZa.PowerShell.Raltafen.Storage
{
    [Cmdlet(VerbsCommon.Remove, "VelvoZaVolume", DefaultParameterSetName = "ID")]
    public class RemoveVelvoZaVolume : Cmdlet
    {
        // attributes
        private VelvoZaConnection conn;
        private Boolean force;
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

        /// <summary>
        /// Unset means false. The value reaches rmvdisk as a bool through SwitchParameter's
        /// implicit conversion.
        /// </summary>
        [Parameter]
        public SwitchParameter Force
        {
            get
            {
                return force;
            }

            set
            {
                force = value;
            }
        }

        [Parameter(Position = 1, Mandatory = true, ParameterSetName = "ID")]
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
        [Parameter(Position = 1, Mandatory = true, ParameterSetName = "Name")]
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
        /// Declared without a set, so it can accompany either ID or Name.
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
        private string CmdletName = "Remove-VelvoZaVolume";

        // ProcessRecord
        protected override void ProcessRecord()
        {
            Conn.setWritePSDebugInfo(new WritePSDebugInfo(WriteDebug));
            Conn.setWritePSWarningInfo(new WritePSWarningInfo(WriteWarning));
            Conn.setWritePSErrorInfo(new WritePSErrorInfo(WriteError));

            try
            {
                WriteVerbose(CmdletName + " Enter");
                bool result;
                // ID is non-null only in the ID set, which is the default. Otherwise Name is bound
                // and goes into the same argument position.
                if (ID != null)
                {
                     result = Conn.rmvdisk(ID, Force, Opts);
                }
                else
                {
                    result = Conn.rmvdisk(Name, Force, Opts);
                }
               

                WriteVerbose(CmdletName + " Exit");
                if (result)
                {
                    // For example, Name vol1 gives "Vdisk: vol1, is removed successfully."
                    base.WriteObject("Vdisk: " + (ID != null ? ID : Name) + ", is removed successfully.");
                }
                else
                {
                    base.WriteObject("Failed to remove Vdisk: " + (ID != null ? ID : Name));
                }
                
            }
            catch (Exception ex)
            {
                WriteError(new ErrorRecord(ex, VelvoZaErrors.ID_ConnectionError, ErrorCategory.ConnectionError, null));
                // Exit is not logged on this path, but the failure line matches the one written
                // for a false result.
                base.WriteObject("Failed to remove Vdisk: " + (ID != null ? ID : Name));
            }

        }

    }
}
