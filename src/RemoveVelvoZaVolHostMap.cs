/*
 * Implements Remove-VelvoZaVolHostMap, which removes the mapping of one volume to one host through
 * rmvdiskhostmap and writes a status string. The connection first gets this cmdlet's output
 * writers. An exception is written as a connection error, followed by the same failure string that
 * a false result gives.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;

namespace VelvoZa.PowerShell.Raltafen.Storage
{
    [Cmdlet(VerbsCommon.Remove, "VelvoZaVolHostMap")]
    public class RemoveVelvoZaVolHostMap : Cmdlet
    {
        // attributes
        private VelvoZaConnection conn;
        private string host;
        private string vdisk;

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
        public String Host
        {
            get
            {
                return host;
            }

            set
            {
                host = value;
            }
        }
        [Parameter(Position = 2, Mandatory = true)]
        public String Vdisk
        {
            get
            {
                return vdisk;
            }

            set
            {
                vdisk = value;
            }
        }


        // cmdlet name
        private string CmdletName = "Remove-VelvoZaVolHostMap";

        // ProcessRecord
        protected override void ProcessRecord()
        {
            Conn.setWritePSDebugInfo(new WritePSDebugInfo(WriteDebug));
            Conn.setWritePSWarningInfo(new WritePSWarningInfo(WriteWarning));
            Conn.setWritePSErrorInfo(new WritePSErrorInfo(WriteError));

            try
            {
                WriteVerbose(CmdletName + " Enter");
                // Host comes first and Vdisk second in this call, while the messages below list
                // Vdisk first. No force flag or options are passed.
                bool result  = Conn.rmvdiskhostmap(this.Host, Vdisk);

                WriteVerbose(CmdletName + " Exit");
                if (result)
                {
                    // With Vdisk v1 and Host h1, this writes "Vdisk,Host Map: v1,h1, is removed
                    // successfully."
                    base.WriteObject("Vdisk,Host Map: " + Vdisk +","+this.Host+ ", is removed successfully.");
                }
                else
                {
                    base.WriteObject("Failed to removeVdisk,Host Map: " + Vdisk + "," + this.Host);
                }
            }
            catch (Exception ex)
            {
                WriteError(new ErrorRecord(ex, VelvoZaErrors.ID_ConnectionError, ErrorCategory.ConnectionError, null));
                // The failure text is written in both the false path and the exception path, so
                // every run ends with one status line.
                base.WriteObject("Failed to removeVdisk,Host Map: " + Vdisk + "," + this.Host);
            }

        }

    }
}
