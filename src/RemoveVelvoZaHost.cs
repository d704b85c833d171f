/*
 * Implements Remove-VelvoZaHost, which deletes a host by ID or by name through rmhost, passes the
 * Force switch along, and writes a text line saying whether it worked. The connection is given
 * this cmdlet's output writers first. An exception is written as a non-terminating connection
 * error and also produces the failure line. The caller therefore gets a status string in every
 * outcome.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;

namespace VelvoZa.PowerShell.Raltafen.Storage
{
    [Cmdlet(VerbsCommon.Remove, "VelvoZaHost", DefaultParameterSetName = "ID")]
    public class RemoveVelvoZaHost : Cmdlet
    {
        // attributes
        private VelvoZaConnection conn;
        /// <summary>
        /// Holds the switch state. The value reaches rmhost as a bool through SwitchParameter's
        /// implicit conversion.
        /// </summary>
        private Boolean force;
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

        // cmdlet name
        private string CmdletName = "Remove-VelvoZaHost";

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
                // ID and Name are in separate mandatory sets, so ID is null exactly when the Name
                // set is bound. The same test picks the text in the messages below.
                if (ID != null)
                {
                    result = Conn.rmhost(Force, ID);
                }
                else {
                    result = Conn.rmhost(Force, Name);
                }

                WriteVerbose(CmdletName + " Exit");
                if (result)
                {
                    // For example, ID 7 gives "Host: 7, is removed successfully."
                    base.WriteObject("Host: " + (ID != null ? ID : Name) + ", is removed successfully.");
                }
                else
                {
                    base.WriteObject("Failed to remove Host: " + (ID != null ? ID : Name));
                }
            }
            catch (Exception ex)
            {
                WriteError(new ErrorRecord(ex, VelvoZaErrors.ID_ConnectionError, ErrorCategory.ConnectionError, null));
                // Written after the error record, so the output stream sees a failure string even
                // when rmhost threw.
                base.WriteObject("Failed to remove Host: " + (ID != null ? ID : Name));
            }

        }

    }
}
