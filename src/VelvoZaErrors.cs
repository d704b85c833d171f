/*
 * Holds string identifiers naming error categories: connection, CLI, local or remote PowerShell
 * cmdlet runs, and general failures.
 */
using System;

namespace VelvoZa.PowerShell.Raltafen.Storage
{
    public class VelvoZaErrors
    {
        public static String ID_ConnectionError = "ConnectionError";
        public static String ID_CliError = "CLIError";
        /// <summary>
        /// Local and remote cmdlet failures get separate identifiers so the two can be told apart.
        /// </summary>
        public static String ID_RunPScmdletError = "RunPScmdletError";
        public static String ID_RunRemotePScmdletError = "RunRemotePScmdletError";
        public static String ID_GeneralError = "GeneralError";
    }
} //VelvoZaErrors.cs ends here
