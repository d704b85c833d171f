/*
 * Implements New-VelvoZaVolHostMap, which maps a volume to a host with mkvdiskhostmap. When that
 * returns true, it reads the host's mappings back with lshostvdiskmap and writes the entry for the
 * new mapping. The connection first gets this cmdlet's debug, warning and error writers. Any
 * exception, including one raised while reading the result back, is written as a non-terminating
 * connection error.
 */
using System;
using System.Management.Automation;

namespace VelvoZa.PowerShell.Raltafen.Storage
{
    [Cmdlet(VerbsCommon.New, "VelvoZaVolHostMap")]
    public class NewVelvoZaVolHostMap : Cmdlet
    {
        // attributes
        private VelvoZaConnection conn;
        /// <summary>
        /// Stores the switch state as a bool. SwitchParameter converts to and from bool implicitly,
        /// and the value is unset (false) unless -Force is given.
        /// </summary>
        private Boolean force;
        private string host;
        private string vdisk;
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
        private string CmdletName = "New-VelvoZaVolHostMap";

        // ProcessRecord
        protected override void ProcessRecord()
        {
            Conn.setWritePSDebugInfo(new WritePSDebugInfo(WriteDebug));
            Conn.setWritePSWarningInfo(new WritePSWarningInfo(WriteWarning));
            Conn.setWritePSErrorInfo(new WritePSErrorInfo(WriteError));

            try
            {
                WriteVerbose(CmdletName + " Enter");
                // A false result writes nothing, and only the Exit message follows.
                if (Conn.mkvdiskhostmap(Force, this.Host, Vdisk, Opts))
                {
                    // Host is passed in the name position with an empty ID, and every mapping of
                    // that host comes back.
                    PSObject[] list = Conn.lshostvdiskmap("", this.Host);
                    //the vdisk can be found in list
                    PSObject map = null;
                    foreach (PSObject item in list)
                    {
                        // Vdisk is compared with both the id and the name field, so -Vdisk 12 and
                        // -Vdisk vol12 both find a mapping whose id is 12 and name is vol12. The
                        // first match wins.
                        if (item.Properties["vdisk_id"].Value.ToString() == Vdisk || item.Properties["vdisk_name"].Value.ToString() == Vdisk)
                        {
                            map = item;
                            break;
                        }
                    }
                    // If no entry matches, map is still null, and that null is what gets written.
                    base.WriteObject(map);
                }

                WriteVerbose(CmdletName + " Exit");
            }
            catch (Exception ex)
            {
                WriteError(new ErrorRecord(ex, VelvoZaErrors.ID_ConnectionError, ErrorCategory.ConnectionError, null));
            }

        }

    }
}
