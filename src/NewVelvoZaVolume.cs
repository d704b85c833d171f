/*
 * Implements New-VelvoZaVolume, which creates a volume with mkvdisk in a pool named by ID or by
 * name, then writes the returned object. Size and Unit are both mandatory, and Unit is limited to
 * b, kb, mb, gb, tb or pb. A call such as Size 10 with Unit gb is passed on as exactly those two
 * values. The connection gets this cmdlet's output writers first, and any exception is written as
 * a non-terminating connection error.
 */
using System;
using System.Management.Automation;

namespace VelvoZa.PowerShell.Raltafen.Storage
{
    [Cmdlet(VerbsCommon.New, "VelvoZaVolume", DefaultParameterSetName = "MdiskgrpID")]
    public class NewVelvoZaVolume : Cmdlet
    {
        // attributes
        private VelvoZaConnection conn;
        private string mdiskgrpID;
        private string mdiskgrpName;
        private string name;
        private long size;
        private string unit;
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
        /// MdiskgrpID and MdiskgrpName share position 1 in separate mandatory sets, so exactly one
        /// of them is bound.
        /// </summary>
        [Parameter(Position = 1, Mandatory = true, ParameterSetName = "MdiskgrpID")]
        public String MdiskgrpID
        {
            get
            {
                return mdiskgrpID;
            }

            set
            {
                mdiskgrpID = value;
            }
        }
        [Parameter(Position = 1, Mandatory = true, ParameterSetName = "MdiskgrpName")]
        public String MdiskgrpName
        {
            get
            {
                return mdiskgrpName;
            }

            set
            {
                mdiskgrpName = value;
            }
        }
        [Parameter(Position = 2, Mandatory = true)]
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
        /// A long, so sizes beyond the int range can be given. The value is passed unchanged
        /// together with Unit.
        /// </summary>
        [Parameter(Position = 3, Mandatory = true)]
        public long Size
        {
            get
            {
                return size;
            }

            set
            {
                size = value;
            }
        }
        /// <summary>
        /// ValidateSet rejects any other text before ProcessRecord runs, and PowerShell's check
        /// ignores case by default.
        /// </summary>
        [Parameter(Position = 4, Mandatory = true)]
        [ValidateSet("b", "kb", "mb", "gb", "tb", "pb")]
        public String Unit
        {
            get
            {
                return unit;
            }

            set
            {
                unit = value;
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
        private string CmdletName = "New-VelvoZaVolume";

        // ProcessRecord
        protected override void ProcessRecord()
        {
            Conn.setWritePSDebugInfo(new WritePSDebugInfo(WriteDebug));
            Conn.setWritePSWarningInfo(new WritePSWarningInfo(WriteWarning));
            Conn.setWritePSErrorInfo(new WritePSErrorInfo(WriteError));

            try
            {
                WriteVerbose(CmdletName + " Enter");
                PSObject volume;
                // The null test relies on the parameter sets: MdiskgrpID is null only when the
                // MdiskgrpName set is bound.
                if (MdiskgrpID != null)
                {
                    volume = Conn.mkvdisk(MdiskgrpID, Name, Size, Unit, Opts);
                }
                else
                {
                    // MdiskgrpName goes into the same first argument of mkvdisk that the ID would.
                    volume = Conn.mkvdisk(MdiskgrpName, Name, Size, Unit, Opts);
                }
                
                WriteVerbose(CmdletName + " Exit");
                base.WriteObject(volume);
            }
            catch (Exception ex)
            {
                WriteError(new ErrorRecord(ex, VelvoZaErrors.ID_ConnectionError, ErrorCategory.ConnectionError, null));
            }

        }

    }
}
