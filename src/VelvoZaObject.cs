/*
 * Defines per-kind display defaults for objects shown in PowerShell. Get builds an empty PSObject
 * carrying a PSStandardMembers member set. Its DefaultDisplayPropertySet lists the subclass's
 * displayPropertySet, so the formatter shows only those properties by default. Each subclass
 * supplies its own fixed list and lets a caller replace it through the setter, which stores the
 * new list in the base field.
 */
using System;
using System.Management.Automation;


namespace VelvoZa.PowerShell.Raltafen.Storage
{
    public abstract class VelvoZaObject
    {
        /// <summary>
        /// The returned object holds only the standard member set. Properties named in the display
        /// set show up only once properties with those names are added to it.
        /// </summary>
        public PSObject Get()
        {
            var psObj = new PSObject();
            // Reads displayPropertySet on each call, so a setter call made before Get changes the
            // list that is used.
            var defaultDisplayPropertySet = new PSPropertySet("DefaultDisplayPropertySet", this.displayPropertySet);
            var standardMembers = new PSMemberSet("PSStandardMembers", new[] { defaultDisplayPropertySet });
            psObj.Members.Add(standardMembers);
            return psObj;
        }
        public abstract String[] displayPropertySet { get; set; }
        // A set given through a subclass's setter; while null, the subclass's own set is used.
        protected String[] displayPropertySetValue;
    }

    public class Pool : VelvoZaObject
    {
        public override String[] displayPropertySet
        {
            get
            {
                // A null stored value falls back to this list, so setting null restores the
                // default.
                return this.displayPropertySetValue ?? new[] { "id", "name", "capacity", "free_capacity" };
            }
            set
            {
                this.displayPropertySetValue = value;
            }
        }
    }
    public class Host : VelvoZaObject
    {
        public override String[] displayPropertySet
        {
            get
            {
                return this.displayPropertySetValue ?? new[] { "id", "name", "status" };
            }
            set
            {
                this.displayPropertySetValue = value;
            }
        }
    }
    public class Volume : VelvoZaObject
    {
        public override String[] displayPropertySet
        {
            get
            {
                return this.displayPropertySetValue ?? new[] { "id", "name", "mdisk_grp_name", "capacity" };
            }
            set
            {
                this.displayPropertySetValue = value;
            }
        }
    }

    public class HostVolMap : VelvoZaObject
    {
        public override String[] displayPropertySet
        {
            get
            {
                // Pairs the host id and name with the volume's id, name and UID. These are the
                // same vdisk_id and vdisk_name fields that New-VelvoZaVolHostMap matches on.
                return this.displayPropertySetValue ?? new[] { "id", "name", "vdisk_id", "vdisk_name", "vdisk_UID" };
            }
            set
            {
                this.displayPropertySetValue = value;
            }
        }
    }

    public class PortIP : VelvoZaObject
    {
        public override String[] displayPropertySet
        {
            get
            {
                return this.displayPropertySetValue ?? new[] { "node_id", "IP_address", "IP_address_6", "state", "link_state" };
            }
            set
            {
                this.displayPropertySetValue = value;
            }
        }
    }
    public class Node : VelvoZaObject
    {
        public override string[] displayPropertySet
        {
            get { return this.displayPropertySetValue ?? new[] {"id","name","iscsi_name"}; }
            set { this.displayPropertySetValue = value; }
        }
    }
}
