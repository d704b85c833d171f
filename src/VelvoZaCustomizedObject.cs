/*
 * Declares the delegate types the cmdlets use to hand their WriteDebug, WriteWarning and
 * WriteError methods to a VelvoZaConnection.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security;

namespace VelvoZa.PowerShell.Raltafen.Storage
{
    public delegate void WritePSDebugInfo(String text);
    public delegate void WritePSWarningInfo(String text);
    public delegate void WritePSErrorInfo(ErrorRecord errorRecord);
}
