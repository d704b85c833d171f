/*
 * Wraps an SSH session to a storage system's command line and turns its '!'-delimited text output
 * into PowerShell objects for cmdlets to return. Each public operation builds a command string
 * with a private *CLI helper, runs it through runSSH, and treats any text on stderr as failure. On
 * success it parses stdout with the generic Parse or with a per-object parser for pools, hosts and
 * volumes. CLI failures go to the error callback, and the method returns null or false instead of
 * throwing. Debug, warning and error text goes through three caller-set callbacks, falling back to
 * the console when unset. A separate path prepares a remote Windows host as an iSCSI initiator
 * over PowerShell remoting, temporarily replacing the local WinRM TrustedHosts list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text.RegularExpressions;
using Renci.SshNet;

namespace VelvoZa.PowerShell.Raltafen.Storage
{
    /// <summary>
    /// Holds one SshClient for its whole life and runs every storage command on it one after
    /// another. Apart from the client and the three output callbacks it keeps no state between
    /// calls, so every query re-reads the storage system.
    /// </summary>
    public class VelvoZaConnection
    {
        /// <summary>
        /// Shared by every command. runSSH connects it on demand, so it may be handed in
        /// unconnected. It is protected so derived classes use the same session.
        /// </summary>
        protected SshClient Client;
        /// <summary>
        /// Each of these sinks stays null until its setter runs, and the matching write helper then
        /// prints to the console instead. Setting one after commands have run only affects output
        /// written later.
        /// </summary>
        private WritePSDebugInfo WritePSDebugInfo;
        private WritePSWarningInfo WritePSWarningInfo;
        private WritePSErrorInfo WritePSErrorInfo;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="sshClient"></param>
        public VelvoZaConnection(SshClient sshClient)
        {
            // The client is only stored here. No connection is attempted until the first runSSH
            // call.
            this.Client = sshClient;
        }

        public string ClusterIP
        {
            get
            {
                // Read from the client's connection settings, so this reports the configured
                // target even before any connection exists. UserName below works the same way.
                return this.Client.ConnectionInfo.Host;
            }
        }

        public string UserName
        {
            get
            {
                return this.Client.ConnectionInfo.Username;
            }
        }
        // 设置打印debug日志的回调函数，以便统一从PWCmdlet输出debug日志
        public void setWritePSDebugInfo(WritePSDebugInfo wpsdi)
        {
            this.WritePSDebugInfo = wpsdi;
        }
        // 设置打印warning日志的回调函数，以便统一从PWCmdlet输出warning日志
        public void setWritePSWarningInfo(WritePSWarningInfo wpswi)
        {
            this.WritePSWarningInfo = wpswi;
        }
        // 设置打印error日志的回调函数，以便统一从PWCmdlet输出error日志
        public void setWritePSErrorInfo(WritePSErrorInfo wpsei)
        {
            this.WritePSErrorInfo = wpsei;
        }

        /// <summary>
        /// StorPool操作
        /// </summary>
        /// <param name="opts"></param>
        /// <returns></returns>
        public PSObject[] lsmdiskgrp(string opts)
        {
            // 构造cli
            bool bolQueryAll;
            string sshCmd;
            // Empty ID and name leave bolQueryAll true, so Parse reads the first output line as
            // column names and returns one object per row. Example: output lines 'id!name',
            // '0!p0', '1!p1' give two objects, each with id and name properties.
            this.lsmdiskgrpCLI("", "", opts, out bolQueryAll, out sshCmd);

            this.writeDebugInfo("+++Execute CLI: " + sshCmd);
            var result = this.runSSH(sshCmd);

            // Any text on stderr counts as failure, even when stdout also holds data; that stdout
            // is then dropped.
            if (string.IsNullOrEmpty(result.Error))
            {
                return this.Parse(new Pool(),//回调Device获取对应的对象
                result.Result,
                "!",
                bolQueryAll);
            }
            else
            {
                // The failure is reported through the error callback rather than thrown. A null
                // return therefore means either a CLI error or, from Parse, output with no data
                // rows.
                ErrorRecord er = new ErrorRecord(new Exception("CLI Error"), VelvoZaErrors.ID_CliError, ErrorCategory.NotEnabled, null);
                string errmsg = "CLI Error in lsmdiskgrp(): " + sshCmd + "\n" + result.Error;
                er.ErrorDetails = new ErrorDetails(errmsg);
                this.writeErrorInfo(er);
                return null;
            }
        }

        /// <summary>
        /// Single-pool lookup. When both ID and name are given, only the ID goes into the command.
        /// bolQueryAll is not consulted, because ParsePool always reads key!value lines.
        /// </summary>
        public PSObject lsmdiskgrp(string poolId,
                                string poolName,
                                string opts)
        {
            // 构造cli
            bool bolQueryAll;
            string sshCmd;
            this.lsmdiskgrpCLI(poolId, poolName, opts, out bolQueryAll, out sshCmd);

            this.writeDebugInfo("+++Execute CLI: " + sshCmd);
            var result = this.runSSH(sshCmd);

            if (string.IsNullOrEmpty(result.Error))
            {
                /////可单独对pool解析
                return this.ParsePool(result.Result,
                                "!");
            }
            else
            {
                ErrorRecord er = new ErrorRecord(new Exception("CLI Error"), VelvoZaErrors.ID_CliError, ErrorCategory.NotEnabled, null);
                string errmsg = "CLI Error in lsmdiskgrp(): " + sshCmd + "\n" + result.Error;
                er.ErrorDetails = new ErrorDetails(errmsg);
                this.writeErrorInfo(er);
                return null;
            }
        }

        /// <summary>
        /// 组装lsmdiskgrpCLI,解析cli输出
        /// </summary>
        /// <param name="poolID"></param>
        /// <param name="poolName"></param>
        /// <param name="opts"></param>
        /// <param name="bolQueryAll"></param>
        /// <param name="sshCmd"></param>
        private void lsmdiskgrpCLI(string poolID,
                        string poolName,
                        string opts,
                        out bool bolQueryAll,
                        out string sshCmd)
        {
            // The list is joined with single spaces, with the target escaped and quoted. Example:
            // poolID '3' and empty opts give mcsinq lsmdiskgrp -bytes -delim ! "3".
            List<string> sshCmdList = new List<string> { "mcsinq",
                                                         "lsmdiskgrp",
                                                         "-bytes" ,
                                                         "-delim",
                                                         "!",
                                                        };

            // Stays true only when neither ID nor name is given, which is the case where Parse
            // treats the first line as a header.
            bolQueryAll = true;

            if (!string.IsNullOrEmpty(poolID))
            {
                sshCmdList.Add(this.stringAddQuotation(poolID));

                //包含查询目标，返回有头或无头视cli输出对象而定
                bolQueryAll = false;
            }
            else if (!string.IsNullOrEmpty(poolName))
            {
                sshCmdList.Add(this.stringAddQuotation(poolName));

                //包含查询，返回有头或无头视cli输出对象而定
                bolQueryAll = false;
            }

            // opts is appended without quoting or escaping, so it reaches the remote command line
            // exactly as written.
            if (!string.IsNullOrEmpty(opts))
            {
                sshCmdList.Add(opts);
            }

            sshCmd = string.Join(" ", sshCmdList);
        }

        /// <summary>
        /// host操作
        /// </summary>
        /// <param name="opts"></param>
        /// <returns></returns>
        public PSObject[] lshost(string opts)
        {
            // 构造cli
            bool bolQueryAll;
            string sshCmd;
            // Same flow as the pool listing: there is no target, Parse reads a header, and each
            // row becomes one Host-based object.
            this.lshostCLI("", "", opts, out bolQueryAll, out sshCmd);

            this.writeDebugInfo("+++Execute CLI: " + sshCmd);
            var result = this.runSSH(sshCmd);

            if (string.IsNullOrEmpty(result.Error))
            {
                return this.Parse(new Host(),//回调Device获取对应的对象
                result.Result,
                "!",
                bolQueryAll);
            }
            else
            {
                // 错误 error信息/cli命令
                ErrorRecord er = new ErrorRecord(new Exception("CLI Error"), VelvoZaErrors.ID_CliError, ErrorCategory.NotEnabled, null);
                string errmsg = "CLI Error in lshost(): " + sshCmd + "\n" + result.Error;
                er.ErrorDetails = new ErrorDetails(errmsg);
                this.writeErrorInfo(er);
                return null;
            }
        }

        /// <summary>
        /// Finds the hosts whose FC WWPNs or iSCSI names equal any string in initiator. This costs
        /// one listing command plus one detail command per host. Only the detail output, parsed by
        /// ParseHost, carries WWPN and iscsi_name as string arrays.
        /// </summary>
        public PSObject[] lshost(string[] initiator)
        {
            // 构造cli
            bool bolQueryAll;
            string sshCmd;
            // opts is empty here, so the listing is not filtered on the storage side; all
            // filtering happens locally below.
            this.lshostCLI("", "", "", out bolQueryAll, out sshCmd);

            this.writeDebugInfo("+++Execute CLI: " + sshCmd);
            var result = this.runSSH(sshCmd);
            PSObject[] lshosts;
            List<PSObject> psHosts = new List<PSObject>();
            if (string.IsNullOrEmpty(result.Error))
            {
                // If the listing has no data rows, Parse returns null. Iterating that null then
                // raises an exception inside the try below, so the method logs it and returns an
                // empty array.
                lshosts = this.Parse(new Host(),//回调Device获取对应的对象
                result.Result,
                "!",
                bolQueryAll);
                this.writeDebugInfo("get all hosts");
            }
            else
            {
                // 错误 error信息/cli命令
                ErrorRecord er = new ErrorRecord(new Exception("CLI Error"), VelvoZaErrors.ID_CliError, ErrorCategory.NotEnabled, null);
                string errmsg = "CLI Error in lshost(): " + sshCmd + "\n" + result.Error;
                er.ErrorDetails = new ErrorDetails(errmsg);
                this.writeErrorInfo(er);
                return null;
            }

            try
            {
                this.writeDebugInfo("Start to traverse each host");
                // Each row's id fetches that host's detail view. A CLI error there is reported by
                // the single-host lshost, which returns null; the first property access then lands
                // in the catch below.
                foreach (PSObject host in lshosts)
                {
                    this.writeDebugInfo("Traverse host, hostID: " + host.Properties["id"].Value.ToString());
                    PSObject psHost = this.lshost(host.Properties["id"].Value.ToString(), "", "");
                    // Matching uses exact, case-sensitive string equality. A WWPN written in
                    // another case or format does not match.
                    if (psHost.Properties["WWPN"] != null && psHost.Properties["WWPN"].Value != null)
                    {
                        string[] wwpns = (string[])psHost.Properties["WWPN"].Value;
                        this.writeDebugInfo("Crrent host wwpn: " + string.Join(" ", wwpns));  
                        foreach (string inname in initiator)
                        {
                            this.writeDebugInfo("Crrent Initiator: " + inname);
                            foreach (string wwpn in wwpns)
                            {
                                if (inname.Equals(wwpn))
                                {
                                    // The WWPN pass and the iSCSI pass can both match the same
                                    // host. This check keeps a single entry per host object.
                                    if (!psHosts.Contains(psHost))
                                    {
                                        psHosts.Add(psHost);
                                    }
                                    this.writeDebugInfo("Get host with wwpn :" + wwpn + ",hostID : " + host.Properties["id"].Value.ToString());
                                    // Leaves only the inner WWPN loop; the next initiator string
                                    // is still checked against this host.
                                    break;
                                }
                            }
                        }  
                    }

                    // The same matching over iSCSI names. It runs even when a WWPN already
                    // matched.
                    if (psHost.Properties["iscsi_name"] != null && psHost.Properties["iscsi_name"].Value != null)
                    {
                        string[] iscsi_names = (string[])psHost.Properties["iscsi_name"].Value;
                        this.writeDebugInfo("Crrent host iscsi_name: " + string.Join(" ", iscsi_names));
                        foreach (string inname in initiator)
                        {
                            foreach (string iscsiname in iscsi_names)
                            {
                                if (inname.Equals(iscsiname))
                                {
                                    if (!psHosts.Contains(psHost))
                                    {
                                        psHosts.Add(psHost);
                                    }
                                    this.writeDebugInfo("Get host with iscsi_name :" + iscsiname + ",hostID : " + host.Properties["id"].Value.ToString());
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // 错误 error信息/cli命令
                ErrorRecord er = new ErrorRecord(ex, VelvoZaErrors.ID_GeneralError, ErrorCategory.NotEnabled, null);
                // Any exception stops the scan but is not rethrown. Hosts matched before it are
                // still returned, so a partial array can come back alongside the error record.
                string errmsg = ex.Message;
                er.ErrorDetails = new ErrorDetails(errmsg);
                this.writeErrorInfo(er);
            }

            // Returns an empty array, not null, when nothing matched or the scan failed before its
            // first match.
            return psHosts.ToArray();

        }

        /// <summary>
        /// Detail view of one host, parsed by ParseHost so that repeated WWPN, SAS_WWPN and
        /// iscsi_name lines become string arrays. The ID wins when both ID and name are given.
        /// mkhost also calls this with the ID it extracted.
        /// </summary>
        public PSObject lshost(string hostId,
                                    string hostName,
                                    string opts)
        {
            // 构造cli
            bool bolQueryAll;
            string sshCmd;
            this.lshostCLI(hostId, hostName, opts, out bolQueryAll, out sshCmd);

            this.writeDebugInfo("+++Execute CLI: " + sshCmd);
            var result = this.runSSH(sshCmd);

            if (string.IsNullOrEmpty(result.Error))
            {
                
                return this.ParseHost(result.Result,
                                "!");
            }
            else
            {
                // 错误 error信息/cli命令
                ErrorRecord er = new ErrorRecord(new Exception("CLI Error"), VelvoZaErrors.ID_CliError, ErrorCategory.NotEnabled, null);
                string errmsg = "CLI Error in lshost(): " + sshCmd + "\n" + result.Error;
                er.ErrorDetails = new ErrorDetails(errmsg);
                this.writeErrorInfo(er);
                return null;
            }
        }

        private void lshostCLI(string hostId,
                        string hostName,
                        string opts,
                        out bool bolQueryAll,
                        out string sshCmd)
        {
            // Unlike the pool and volume helpers there is no -bytes flag. Example: hostId '7'
            // gives mcsinq lshost -delim ! "7", and hostName is then ignored.
            List<string> sshCmdList = new List<string> { "mcsinq",
                                                         "lshost",
                                                         "-delim",
                                                         "!",
                                                        };

            bolQueryAll = true;

            if (!string.IsNullOrEmpty(hostId))
            {
                sshCmdList.Add(this.stringAddQuotation(hostId));

                //包含查询目标，返回有头或无头视cli输出对象而定
                bolQueryAll = false;
            }
            else if (!string.IsNullOrEmpty(hostName))
            {
                sshCmdList.Add(this.stringAddQuotation(hostName));

                //包含查询，返回有头或无头视cli输出对象而定
                bolQueryAll = false;
            }

            if (!string.IsNullOrEmpty(opts))
            {
                sshCmdList.Add(opts);
            }


            sshCmd = string.Join(" ", sshCmdList);
        }

        /// <summary>
        /// volume操作
        /// </summary>
        /// <param name="opts"></param>
        /// <returns></returns>
        public PSObject[] lsvdisk(string opts)
        {
            // 构造cli
            bool bolQueryAll;
            string sshCmd;
            // Listing path: with no target, Parse reads a header and returns one Volume-based
            // object per row. The -bytes flag from lsvdiskCLI makes the capacity columns plain
            // byte counts.
            this.lsvdiskCLI("", "", opts, out bolQueryAll, out sshCmd);

            this.writeDebugInfo("+++Execute CLI: " + sshCmd);
            var result = this.runSSH(sshCmd);

            if (string.IsNullOrEmpty(result.Error))
            {

                return this.Parse(new Volume(),//回调Device获取对应的对象
                result.Result,
                "!",
                bolQueryAll);
            }
            else
            {
                ErrorRecord er = new ErrorRecord(new Exception("CLI Error"), VelvoZaErrors.ID_CliError, ErrorCategory.NotEnabled, null);
                string errmsg = "CLI Error in lsvdisk(): " + sshCmd + "\n" + result.Error;
                er.ErrorDetails = new ErrorDetails(errmsg);
                this.writeErrorInfo(er);
                return null;
            }
        }

        /// <summary>
        /// Single-volume detail. ParseVolume splits the lines into volume properties and a
        /// VdiskCopy array. mkvdisk reaches this with the ID it pulled from the creation message.
        /// </summary>
        public PSObject lsvdisk(string volumeId,
                                string volumeName,
                                string opts)
        {
            // 构造cli
            bool bolQueryAll;
            string sshCmd;
            this.lsvdiskCLI(volumeId, volumeName, opts, out bolQueryAll, out sshCmd);

            this.writeDebugInfo("+++Execute CLI: " + sshCmd);
            var result = this.runSSH(sshCmd);

            if (string.IsNullOrEmpty(result.Error))
            {
                //可单独解析vdisk支持解析vdiskcopy和tier
                return this.ParseVolume(new Volume(), result.Result, "!");
            }
            else
            {
                ErrorRecord er = new ErrorRecord(new Exception("CLI Error"), VelvoZaErrors.ID_CliError, ErrorCategory.NotEnabled, null);
                string errmsg = "CLI Error in lsvdisk(): " + sshCmd + "\n" + result.Error;
                er.ErrorDetails = new ErrorDetails(errmsg);
                this.writeErrorInfo(er);
                return null;
            }
        }

        /// <summary>
        /// 组装lsvdiskCLI，解析cli输出
        /// </summary>
        /// <param name="volumeId"></param>
        /// <param name="volumeName"></param>
        /// <param name="opts"></param>
        /// <param name="bolQueryAll"></param>
        /// <param name="sshCmd"></param>
        private void lsvdiskCLI(string volumeId,
                        string volumeName,
                        string opts,
                        out bool bolQueryAll,
                        out string sshCmd)
        {
            // Example: volumeName 'v 1' gives mcsinq lsvdisk -bytes -delim ! "v 1". The double
            // quotes keep the space inside one argument on a shell that honours them.
            List<string> sshCmdList = new List<string> { "mcsinq",
                                                         "lsvdisk",
                                                         "-bytes" ,
                                                         "-delim",
                                                         "!",
                                                        };

            bolQueryAll = true;

            if (!string.IsNullOrEmpty(volumeId))
            {
                sshCmdList.Add(this.stringAddQuotation(volumeId));

                //包含查询目标，返回有头或无头视cli输出对象而定
                bolQueryAll = false;
            }
            else if (!string.IsNullOrEmpty(volumeName))
            {
                sshCmdList.Add(this.stringAddQuotation(volumeName));

                //包含查询，返回有头或无头视cli输出对象而定
                bolQueryAll = false;
            }

            if (!string.IsNullOrEmpty(opts))
            {
                sshCmdList.Add(opts);
            }

            sshCmd = string.Join(" ", sshCmdList);
        }


        /// <summary>
        /// Host和Volume映射信息
        /// </summary>
        /// <param name="hostID"></param>
        /// <param name="hostName"></param>
        /// <returns></returns>
        public PSObject[] lshostvdiskmap(string hostID,
                                        string hostName)
        {
            string sshCmd;
            bool bolWithHeader;
            // bolWithHeader comes back true in every case. Parse therefore takes the first output
            // line as column names whether or not a host is given, and returns one
            // HostVolMap-based object per mapping row, or null when there are none.
            this.lshostvdiskmapCLI(hostID,
                                    hostName,
                                    out bolWithHeader,
                                    out sshCmd);

            this.writeDebugInfo("+++Execute CLI: " + sshCmd);
            SshCommand result = this.runSSH(sshCmd);

            if (string.IsNullOrEmpty(result.Error))
            {
                return this.Parse(new HostVolMap(),
                                result.Result,
                                "!",
                                bolWithHeader);
            }
            else
            {
                ErrorRecord er = new ErrorRecord(new Exception("CLI Error"), VelvoZaErrors.ID_CliError, ErrorCategory.NotEnabled, null);
                string errmsg = "CLI Error in lshostvdiskmap(): " + sshCmd + "\n" + result.Error;
                er.ErrorDetails = new ErrorDetails(errmsg);
                this.writeErrorInfo(er);
                return null;
            }
        }

        ///以hostID为查询条件，返回的映射第一项为头信息
        ///以hostName为查询条件，返回的映射第一项为头信息
        private void lshostvdiskmapCLI(string hostID,
                                        string hostName,
                                        out bool bolWithHeader,
                                        out string sshCmd)
        {
            // Without an ID or name the command has no target argument. With both, only the ID is
            // sent.
            List<string> sshCmdList = new List<string> { "mcsinq",
                                                         "lshostvdiskmap",
                                                         "-delim",
                                                         "!",
                                                        };

            bolWithHeader = true;
            if (!string.IsNullOrEmpty(hostID))
            {
                sshCmdList.Add(this.stringAddQuotation(hostID));
            }
            else if (!string.IsNullOrEmpty(hostName))
            {
                sshCmdList.Add(this.stringAddQuotation(hostName));
            }
            sshCmd = string.Join(" ", sshCmdList);
        }

        /// <summary>
        /// 新建Volume
        /// </summary>
        /// <param name="mdiskgrp"></param>
        /// <param name="name"></param>
        /// <param name="size"></param>
        /// <param name="unit"></param>
        /// <param name="opts"></param>
        /// <returns></returns>
        public PSObject mkvdisk(string mdiskgrp,
                                        string name,
                                        long size,
                                        string unit,
                                        string opts)
        {
            // Creation is a two-step exchange: run mcsop mkvdisk, then read the new volume back.
            // The caller receives its full details instead of the creation message.
            string sshCmd = mkvdiskCLI(mdiskgrp, name, size, unit, opts);
            this.writeDebugInfo("+++Execute CLI: " + sshCmd);
            SshCommand result = this.runSSH(sshCmd);

            if (string.IsNullOrEmpty(result.Error))
            {
                // Success is recognised only by this substring in stdout. Empty stderr with any
                // other text is reported as a parse failure, and the message includes both stdout
                // and stderr.
                if (result.Result.Contains("successfully created"))
                {
                    // Takes the text between the first '[' and the first ']'. If none is found,
                    // the ID is an empty string and the follow-up lsvdisk runs without a target.
                    var VdiskID = this.getCreatedObjectID(result.Result);
                    return this.lsvdisk(VdiskID, "", "");
                }
                else
                {
                    ErrorRecord er = new ErrorRecord(new Exception("CLI Error"), VelvoZaErrors.ID_CliError, ErrorCategory.NotEnabled, null);
                    string errmsg = "Vdisk Create Failed: Failed to parse CLI output:\n command:" + sshCmd + "\nstdout:" + result.Result + "\nstderr:" + result.Error;
                    er.ErrorDetails = new ErrorDetails(errmsg);
                    this.writeErrorInfo(er);
                    return null;
                }

            }
            else
            {
                ErrorRecord er = new ErrorRecord(new Exception("CLI Error"), VelvoZaErrors.ID_CliError, ErrorCategory.NotEnabled, null);
                string errmsg = "CLI Error in mkvdisk(): " + sshCmd + "\n" + result.Error;
                er.ErrorDetails = new ErrorDetails(errmsg);
                this.writeErrorInfo(er);
                return null;
            }
        }


        public PSObject mkhost(string name,
                                        string[] fcwwpn,
                                        string[] iscsiname,
                                        string opts)
        {
            // Same create-then-read-back flow as mkvdisk. The new host is re-read through the
            // single-host lshost, so the returned object carries WWPN or iscsi_name arrays.
            string sshCmd = mkhostCLI(name, fcwwpn, iscsiname, opts);
            this.writeDebugInfo("+++Execute CLI: " + sshCmd);
            SshCommand result = this.runSSH(sshCmd);

            if (string.IsNullOrEmpty(result.Error))
            {
                if (result.Result.Contains("successfully created"))
                {
                    var hostID = this.getCreatedObjectID(result.Result);
                    return this.lshost(hostID, "", "");
                }
                else
                {
                    ErrorRecord er = new ErrorRecord(new Exception("CLI Error"), VelvoZaErrors.ID_CliError, ErrorCategory.NotEnabled, null);
                    string errmsg = "Host Create Failed: Failed to parse CLI output:\n command:" + sshCmd + "\nstdout:" + result.Result + "\nstderr:" + result.Error;
                    er.ErrorDetails = new ErrorDetails(errmsg);
                    this.writeErrorInfo(er);
                    return null;
                }
            }
            else
            {
                ErrorRecord er = new ErrorRecord(new Exception("CLI Error"), VelvoZaErrors.ID_CliError, ErrorCategory.NotEnabled, null);
                string errmsg = "CLI Error in mkhost(): " + sshCmd + "\n" + result.Error;
                er.ErrorDetails = new ErrorDetails(errmsg);
                this.writeErrorInfo(er);
                return null;
            }
        }

        /// <summary>
        /// Prepares a remote Windows host as an iSCSI initiator for this storage system. It starts
        /// the Microsoft iSCSI service, registers storage portals and connects the discovered
        /// targets, all through invoke-command. For the duration, the local WinRM client
        /// TrustedHosts list holds only winHostName.
        /// </summary>
        public void newAndConnectIscsiTarget(string winHostName, PSCredential psCredential, string[] portalsArray)
        { 
            // 1.保存旧TrustedHosts值(本地TrustedHosts保存旧值)
            string oldTrustedHosts = this.getTrustedHosts();
            // Read before any change so the finally block can write it back. An empty string means
            // the list was empty, and restoring then writes an empty list.
            this.writeDebugInfo("get current TrustedHosts:" + oldTrustedHosts);
            // 2.设置本地主机TrustedHosts
            this.setTrustedHosts(winHostName);
            // The Set-Item above replaces the list rather than appending, so any other entries are
            // absent until the finally block restores the saved value.
            try
            {
                // 3.启动iscsi service
                runRemotePSCmdlet(winHostName, psCredential, "Set-Service -Name msiscsi -StartupType Automatic");
                // runRemotePSCmdlet logs failures instead of throwing, so later steps still run
                // even if the service could not be configured or started.
                this.writeDebugInfo(winHostName + ":" + "Set-Service -Name msiscsi -StartupType Automatic");
                runRemotePSCmdlet(winHostName, psCredential, "Start-Service msiscsi");
                this.writeDebugInfo(winHostName + ":" + "Start-Service msiscsi");

                // 添加等待，否则Connect-IscsiTarget时会报错：The operation requires an iSCSI Initiator to be present.
                System.Threading.Thread.Sleep(6000);


                // 4.远程建立session(target与session的概念请参考百度)
                discoverIscsiTarget(winHostName, psCredential, portalsArray);
                // 5.连接target
                this.writeDebugInfo("Connecting iscsiTarget...");
                // Connects only targets that are not yet connected, so a repeated run leaves
                // existing sessions alone.
                runRemotePSCmdlet(winHostName, psCredential, "Get-IscsiTarget | where-object {$_.IsConnected -eq $False} | Connect-IscsiTarget");
                this.writeDebugInfo("Connected iscsiTarget.");
                this.writeDebugInfo("set TrustedHosts....");
            }
            finally
            {
                // 恢复原TrustedHosts设置(出错时也恢复)
                this.setTrustedHosts(oldTrustedHosts);
                this.writeDebugInfo("set TrustedHosts:" + oldTrustedHosts);
            }
        }

        /// <summary>
        /// Registers storage iSCSI portals on the Windows host. The portal list comes from joining
        /// lsportip rows to lsnode rows, and a caller list can narrow it to addresses the storage
        /// actually reports.
        /// </summary>
        private void discoverIscsiTarget(string winHostName, PSCredential psCredential, string[] portalsArray)
        {
            List<string> portals;
            List<string> targets;
            PSObject[] portIPs;
            PSObject[] nodes;

            // Both listings are parsed with a header and return null on a CLI error or an empty
            // listing. A null makes the join below throw, and newAndConnectIscsiTarget's finally
            // block still restores TrustedHosts.
            portIPs = this.lsportip();

            nodes = this.lsnode();

            getISCSIPortalsAndTargets(portIPs, nodes, out portals, out targets);

            // Only caller portals that exactly match a discovered address are registered. Unknown
            // ones are skipped silently as long as at least one matched. Example: caller [A, B]
            // with discovered [A] registers only A.
            if (portalsArray != null && portalsArray.Length>0)
            {
                bool bolHasExisted = false;
                foreach (string p in portalsArray)
                {
                    if (portals.Contains(p))
                    {
                        bolHasExisted = true;
                        runRemotePSCmdlet(winHostName, psCredential, "New-IscsiTargetPortal –TargetPortalAddress " + p);
                        this.writeDebugInfo(winHostName + ": New - IscsiTargetPortal –TargetPortalAddress " + p);
                    }
                }
                if (!bolHasExisted)
                {
                    // The warning is the only signal. The caller still goes on to run
                    // Connect-IscsiTarget afterwards.
                    writeWarningInfo("portals[" + string.Join(",", portalsArray) + "] not exist on storage,Please check.");
                    return;
                }
            }
            else
            {
                // With no caller list, every discovered portal is registered, one remote
                // invocation each. An address that appears twice in the list is registered twice.
                foreach (string p in portals)
                {
                    runRemotePSCmdlet(winHostName, psCredential, "New-IscsiTargetPortal –TargetPortalAddress " + p);
                    this.writeDebugInfo(winHostName + ": New - IscsiTargetPortal –TargetPortalAddress " + p);
                }
            }

            return;
        }

        /// <summary>
        /// Runs scriptContent on winHostName by building invoke-command with -ComputerName,
        /// -Credential and -ScriptBlock in a fresh local runspace for each call. The runspace is
        /// disposed when the method returns. ScriptBlock.Create parses the script locally, outside
        /// the try, so a syntax error throws to the caller before any pipeline runs.
        /// </summary>
        private Collection<PSObject> runRemotePSCmdlet(string winHostName, PSCredential psCredential, string scriptContent)
        {
            this.writeDebugInfo("Enter runRemotePSCmdlet");
            this.writeDebugInfo("scriptContent: " + scriptContent);
            using var runspace = RunspaceFactory.CreateRunspace();
            runspace.Open();
            Pipeline pipeline = runspace.CreatePipeline();
            Command myCommand = new Command("invoke-command");
            myCommand.Parameters.Add("computername", winHostName);
            myCommand.Parameters.Add("credential", psCredential);
            myCommand.Parameters.Add("scriptBlock", ScriptBlock.Create(scriptContent));
            pipeline.Commands.Add(myCommand);

            // Stays null when Invoke throws. The callers in this class ignore the return value.
            Collection<PSObject> results = null;
            // An exception from Invoke is logged and swallowed, so callers cannot tell failure
            // from success through exceptions.
            try
            {
                results = pipeline.Invoke();
            }
            catch (Exception ex)
            {
                // 错误 error信息/cli命令
                ErrorRecord er = new ErrorRecord(ex, VelvoZaErrors.ID_RunRemotePScmdletError, ErrorCategory.NotEnabled, null);
                string errmsg = "runRemotePSCmdlet Failed. Host:" + winHostName + "; scriptContent: " + scriptContent + ";\r\n Exception:" + ex.ToString();
                er.ErrorDetails = new ErrorDetails(errmsg);
                this.writeErrorInfo(er);
            }

            // Non-terminating errors from the remote command are not thrown; they collect on
            // pipeline.Error. They are drained here, one error record per item.
            while (!pipeline.Error.EndOfPipeline)
            {
                // 错误 error信息/cli命令
                ErrorRecord er = new ErrorRecord(new Exception("RunRemotePScmdlet Error"), VelvoZaErrors.ID_RunRemotePScmdletError, ErrorCategory.NotEnabled, null);
                string errmsg = "runRemotePSCmdlet Error:" + pipeline.Error.Read();
                er.ErrorDetails = new ErrorDetails(errmsg);
                this.writeErrorInfo(er);
            }
            this.writeDebugInfo("Exit runRemotePSCmdlet");

            return results;
        }

        /// <summary>
        /// Joins ports to nodes where a port's node_id equals a node's id. Every port row must have
        /// state, IP_address, IP_address_6, link_state and node_id columns, and every node row must
        /// have status, id and iscsi_name; a missing column makes Value.ToString() throw.
        /// </summary>
        private void getISCSIPortalsAndTargets(PSObject[] portIPs, PSObject[] nodes, out List<string> portals, out List<string> targets)
        {
            string state, IP_address, IP_address_6, link_state, node_id, status, id;

            portals = new List<string>();
            targets = new List<string>();

            foreach (PSObject psObject in portIPs)
            {
                state = psObject.Properties["state"].Value.ToString();
                IP_address = psObject.Properties["IP_address"].Value.ToString();
                IP_address_6 = psObject.Properties["IP_address_6"].Value.ToString();
                link_state = psObject.Properties["link_state"].Value.ToString();
                node_id = psObject.Properties["node_id"].Value.ToString();

                // A port qualifies when it is 'configured' with an 'active' link, or when its
                // state is 'online'; it must also have an IPv4 or IPv6 address and belong to an
                // 'online' node. Example: configured, active, empty IP_address, IPv6 set, node
                // online adds the IPv6 address and that node's iscsi_name.
                if ((state == "configured" && link_state == "active") || state == "online")
                {
                    if (IP_address != "" || IP_address_6 != "")
                    {
                        foreach (PSObject node in nodes)
                        {
                            status = node.Properties["status"].Value.ToString();
                            id = node.Properties["id"].Value.ToString();
                            if (status == "online" && id == node_id)
                            {
                                if (IP_address != "")
                                {
                                    // IPv4 is preferred, and IPv6 is used only when IP_address is
                                    // empty. portals and targets grow in step, so index i of one
                                    // pairs with index i of the other. Only the IPv4 branch writes
                                    // debug lines.
                                    portals.Add(IP_address);

                                    // 获取target
                                    string target = node.Properties["iscsi_name"].Value.ToString();
                                    targets.Add(target);

                                    this.writeDebugInfo("Find iscsi Portal:" + IP_address);
                                    this.writeDebugInfo("Find iscsi Target:" + target);
                                }
                                else if (IP_address_6 != "")
                                {
                                    portals.Add(IP_address_6);

                                    // 获取target
                                    string target = node.Properties["iscsi_name"].Value.ToString();
                                    targets.Add(target);
                                }
                            }
                        }
                    }
                }
            }
        }

        private PSObject[] lsportip()
        {
            // 构造cli
            string sshCmd = this.lsportipCLI();


            this.writeDebugInfo("+++Execute CLI: " + sshCmd);
            var result = this.runSSH(sshCmd);

            if (string.IsNullOrEmpty(result.Error))
            {
                // Always the full listing read with a header, with no target or options, so each
                // port row becomes one PortIP-based object.
                return this.Parse(new PortIP(),//回调Device获取对应的对象
                result.Result,
                "!",
                true);
            }
            else
            {
                // 错误 error信息/cli命令
                ErrorRecord er = new ErrorRecord(new Exception("CLI Error"), VelvoZaErrors.ID_CliError, ErrorCategory.NotEnabled, null);
                string errmsg = "CLI Error in lsportip(): " + sshCmd + "\n" + result.Error;
                er.ErrorDetails = new ErrorDetails(errmsg);
                this.writeErrorInfo(er);
                return null;
            }
        }

        private PSObject[] lsnode()
        {
            // 构造cli
            string sshCmd = this.lsnodeCLI();

            this.writeDebugInfo("+++Execute CLI: " + sshCmd);
            var result = this.runSSH(sshCmd);

            if (string.IsNullOrEmpty(result.Error))
            {

                // Same fixed, header-based listing for nodes, giving one Node-based object per
                // row.
                return this.Parse(new Node(),//回调Device获取对应的对象
                result.Result,
                "!",
                true);
            }
            else
            {
                // 错误 error信息/cli命令
                ErrorRecord er = new ErrorRecord(new Exception("CLI Error"), VelvoZaErrors.ID_CliError, ErrorCategory.NotEnabled, null);
                string errmsg = "CLI Error in lsnode(): " + sshCmd + "\n" + result.Error;
                er.ErrorDetails = new ErrorDetails(errmsg);
                this.writeErrorInfo(er);
                return null;
            }
        }

        private string lsportipCLI()
        {
            List<string> sshCmdList = new List<string> { "mcsinq",
                                                         "lsportip",
                                                         "-delim",
                                                         "!",
                                                        };
            // Fixed command text: mcsinq lsportip -delim !
            return string.Join(" ", sshCmdList);
        }

        private string lsnodeCLI()
        {
            List<string> sshCmdList = new List<string> { "mcsinq",
                                                         "lsnode",
                                                         "-delim",
                                                         "!",
                                                        };
            // Fixed command text: mcsinq lsnode -delim !
            return string.Join(" ", sshCmdList);
        }


        /// <summary>
        /// Runs in a new local runspace. When several objects come back, the last one wins; with
        /// none, the result is an empty string.
        /// </summary>
        private string getTrustedHosts()
        {
            using var ps = new RunspaceInvoke();
            string cmd = "Get-Item WSMan:\\localhost\\client\\TrustedHosts | select-object -property value";
            var psObjects = ps.Invoke(cmd);
            string value = "";
            foreach (var psObject in psObjects)
            {
                // value is a selected property of the Get-Item output, so its Value holds the
                // TrustedHosts text itself.
                value = psObject.Properties["value"].Value.ToString();
            }
            return value;
        }

        /// <summary>
        /// Overwrites the local WinRM client TrustedHosts value with hostName; -force skips the
        /// confirmation prompt. The execution policy command runs first in the same RunspaceInvoke.
        /// </summary>
        private void setTrustedHosts(string hostName)
        {
            using var ps = new RunspaceInvoke();
            string cmd = "Set-ExecutionPolicy Unrestricted";
            ps.Invoke(cmd);

            // hostName is placed inside a single-quoted PowerShell string. PowerShell treats the
            // ASCII apostrophe and the curly single quotes U+2018 to U+201B as quote characters,
            // and a doubled quote stands for one literal quote. $0$0 repeats each match, so a'b
            // becomes a''b, and null becomes an empty value.
            string quotedHostName = Regex.Replace(hostName ?? "", "['\u2018\u2019\u201A\u201B]", "$0$0");
            cmd = "Set-Item WSMan:\\localhost\\client\\TrustedHosts –Value '" + quotedHostName + "' -force";
            ps.Invoke(cmd);
        }

        private string mkhostCLI(string name,
                                        string[] fcwwpn,
                                        string[] iscsiname,
                                        string opts)
        {
            // The name is always sent escaped and quoted, even when empty, and -force is always
            // present. Example: name h1 with iscsiname ['iqn.x'] and no WWPNs gives mcsop mkhost
            // -force -name "h1" -iscsiname "iqn.x".
            List<string> sshCmdList = new List<string> { "mcsop",
                                                         "mkhost",
                                                         "-force",
                                                         "-name",
                                                         this.stringAddQuotation(name),
                                                        };

            // FC WWPNs take precedence. iSCSI names are used only when no WWPN is given. Several
            // values are joined with ':' and quoted. Example: {"a","b"} gives -fcwwpn "a:b".
            if (fcwwpn != null && fcwwpn.Length>0)
            {
                sshCmdList.Add("-fcwwpn");
                string wwpns = string.Join(":", fcwwpn);
                sshCmdList.Add(this.stringAddQuotation(wwpns));
            }
            else if (iscsiname != null && iscsiname.Length>0)
            {
                sshCmdList.Add("-iscsiname");
                string iscsinames = string.Join(":", iscsiname);
                sshCmdList.Add(this.stringAddQuotation(iscsinames));
            }

            if (!string.IsNullOrEmpty(opts))
            {
                sshCmdList.Add(opts);
            }

            return string.Join(" ", sshCmdList);
        }


        /// <summary>
        /// 拼接mkvdisk CLI
        /// </summary>
        /// <param name="mdiskgrp"></param>
        /// <param name="name"></param>
        /// <param name="size"></param>
        /// <param name="unit"></param>
        /// <param name="opts"></param>
        /// <returns></returns>
        private string mkvdiskCLI(string mdiskgrp,
                                        string name,
                                        long size,
                                        string unit,
                                        string opts)
        {
            // Example: mdiskgrp p0, name v1, size 10, unit gb, no opts give mcsop mkvdisk
            // -mdiskgrp "p0" -name "v1" -size 10 -unit "gb".
            List<string> sshCmdList = new List<string> { "mcsop",
                                                         "mkvdisk",
                                                         "-mdiskgrp",
                                                         this.stringAddQuotation(mdiskgrp),
                                                        };


            if (!string.IsNullOrEmpty(name))
            {
                // The flag and its value go in as one list item; the final space join produces the
                // same text as two items would.
                sshCmdList.Add("-name " + this.stringAddQuotation(name));
            }

            // A long always has non-empty text, so -size is always emitted, unquoted. Size 0 sends
            // -size 0.
            if (!string.IsNullOrEmpty(size.ToString()))
            {
                sshCmdList.Add("-size " + size);
            }
            if (!string.IsNullOrEmpty(unit))
            {
                sshCmdList.Add("-unit " + this.stringAddQuotation(unit));
            }

            if (!string.IsNullOrEmpty(opts))
            {
                sshCmdList.Add(opts);
            }

            return string.Join(" ", sshCmdList);
        }

        /// <summary>
        /// 加载vdisk和host映射
        /// </summary>
        /// <param name="bolForce"></param>
        /// <param name="host"></param>
        /// <param name="vdisk"></param>
        /// <param name="opts"></param>
        /// <returns></returns>
        public bool mkvdiskhostmap(bool bolForce,
                                        string host,
                                        string vdisk,
                                        string opts)
        {
            // Returns true only when stdout contains 'successfully created'. The new mapping is
            // not read back.
            string sshCmd = mkvdiskhostmapCLI(bolForce,
                                                    host,
                                                    vdisk,
                                                    opts);

            this.writeDebugInfo("+++Execute CLI: " + sshCmd);
            SshCommand result = this.runSSH(sshCmd);

            if (string.IsNullOrEmpty(result.Error))
            {
                if (result.Result.Contains("successfully created"))
                {
                    return true;
                }
                else
                {
                    ErrorRecord er = new ErrorRecord(new Exception("CLI Error"), VelvoZaErrors.ID_CliError, ErrorCategory.NotEnabled, null);
                    string errmsg = "VdiskHostMap Create Failed: Failed to parse CLI output:\n command:" + sshCmd + "\nstdout:" + result.Result + "\nstderr:" + result.Error;
                    er.ErrorDetails = new ErrorDetails(errmsg);
                    this.writeErrorInfo(er);
                    return false;
                }
            }
            else
            {
                ErrorRecord er = new ErrorRecord(new Exception("CLI Error"), VelvoZaErrors.ID_CliError, ErrorCategory.NotEnabled, null);
                string errmsg = "CLI Error in mkvdiskhostmap(): " + sshCmd + "\n" + result.Error;
                er.ErrorDetails = new ErrorDetails(errmsg);
                this.writeErrorInfo(er);
                return false;
            }
        }

        /// <summary>
        /// 拼接mkvdiskhostmap CLI
        /// </summary>
        /// <param name="bolForce"></param>
        /// <param name="host"></param>
        /// <param name="vdisk"></param>
        /// <param name="opts"></param>
        /// <returns></returns>
        private string mkvdiskhostmapCLI(bool bolForce,
                                                string host,
                                                string vdisk,
                                                string opts)
        {
            // -force is listed first and removed below when not requested. Remove deletes the
            // first element equal to '-force'. Host and vdisk are stored with their quotes, so
            // they never equal the bare flag. Example: force false, host h1, vdisk v1 give mcsop
            // mkvdiskhostmap -host "h1" "v1".
            List<string> sshCmdList = new List<string> { "mcsop",
                                                         "mkvdiskhostmap",
                                                         "-force",
                                                         "-host",
                                                         this.stringAddQuotation(host),
                                                         this.stringAddQuotation(vdisk),
                                                        };

            if (!bolForce)
            {
                sshCmdList.Remove("-force");
            }
            if (!string.IsNullOrEmpty(opts))
            {
                sshCmdList.Add(opts);
            }

            return string.Join(" ", sshCmdList);
        }


        /// <summary>
        /// 删除volume
        /// </summary>
        /// <param name="vdisk"></param>
        /// <param name="bolForce"></param>
        ///  <param name="opts"></param>
        /// <returns></returns>
        public bool rmvdisk(string vdisk,
                                 bool bolForce,
                                        string opts)
        {
            // Success is judged from stderr alone. stdout is not inspected, so any run without
            // error text counts as removal.
            string sshCmd = rmvdiskCLI(vdisk,
                                        bolForce,
                                        opts);

            this.writeDebugInfo("+++Execute CLI: " + sshCmd);
            SshCommand result = this.runSSH(sshCmd);

            if (string.IsNullOrEmpty(result.Error))
            {
                return true;
            }
            else
            {
                ErrorRecord er = new ErrorRecord(new Exception("CLI Error"), VelvoZaErrors.ID_CliError, ErrorCategory.NotEnabled, null);
                string errmsg = "CLI Error in rmvdisk(): " + sshCmd + "\n" + result.Error;
                er.ErrorDetails = new ErrorDetails(errmsg);
                this.writeErrorInfo(er);
                return false;
            }
        }


        public bool rmhost(bool bolForce,
                                        string host)
        {
            // Same stderr-only success test as rmvdisk. This command takes no extra options.
            string sshCmd = rmhostCLI(bolForce,
                                                    host);

            this.writeDebugInfo("+++Execute CLI: " + sshCmd);
            SshCommand result = this.runSSH(sshCmd);

            if (string.IsNullOrEmpty(result.Error))
            {
                return true;
            }
            else
            {
                ErrorRecord er = new ErrorRecord(new Exception("CLI Error"), VelvoZaErrors.ID_CliError, ErrorCategory.NotEnabled, null);
                string errmsg = "CLI Error in rmhost(): " + sshCmd + "\n" + result.Error;
                er.ErrorDetails = new ErrorDetails(errmsg);
                this.writeErrorInfo(er);
                return false;
            }
        }

        /// <summary>
        /// 拼接rmhost CLI
        /// </summary>
        /// <param name="bolForce"></param>
        /// <param name="host"></param>
        /// <returns></returns>
        private string rmhostCLI(bool bolForce,
                                                string host)
        {
            // Example: force true, host h1 gives mcsop rmhost -force "h1"; with force false the
            // flag is removed.
            List<string> sshCmdList = new List<string> { "mcsop",
                                                         "rmhost",
                                                         "-force",
                                                         this.stringAddQuotation(host),
                                                        };

            if (!bolForce)
            {
                sshCmdList.Remove("-force");
            }

            return string.Join(" ", sshCmdList);
        }

        /// <summary>
        /// 拼接rmvdisk CLI
        /// </summary>
        /// <param name="vdisk"></param>
        /// <param name="bolForce"></param>
        /// <param name="opts"></param>
        /// <returns></returns>
        private string rmvdiskCLI(string vdisk,
                                                bool bolForce,
                                                string opts)
        {
            // Here -force is added rather than removed, and it comes before the quoted volume.
            // Example: vdisk v1, force true, empty opts give mcsop rmvdisk -force "v1".
            List<string> sshCmdList = new List<string> { "mcsop",
                                                         "rmvdisk",
                                                        };

            if (bolForce)
            {
                sshCmdList.Add("-force");
            }

            sshCmdList.Add(this.stringAddQuotation(vdisk));

            if (!string.IsNullOrEmpty(opts))
            {
                sshCmdList.Add(opts);
            }

            return string.Join(" ", sshCmdList);
        }

        public bool rmvdiskhostmap(string host,
                                        string vdisk)
        {
            // Same stderr-only success test as the other removals.
            string sshCmd = rmvdiskhostmapCLI(host,
                                                    vdisk);

            this.writeDebugInfo("+++Execute CLI: " + sshCmd);
            SshCommand result = this.runSSH(sshCmd);

            if (string.IsNullOrEmpty(result.Error))
            {
                return true;
            }
            else
            {
                ErrorRecord er = new ErrorRecord(new Exception("CLI Error"), VelvoZaErrors.ID_CliError, ErrorCategory.NotEnabled, null);
                string errmsg = "CLI Error in rmvdiskhostmap(): " + sshCmd + "\n" + result.Error;
                er.ErrorDetails = new ErrorDetails(errmsg);
                this.writeErrorInfo(er);
                return false;
            }
        }

        /// <summary>
        /// 拼接rmvdiskhostmap CLI
        /// </summary>
        /// <param name="host"></param>
        /// <param name="vdisk"></param>
        /// <returns></returns>
        private string rmvdiskhostmapCLI(string host,
                                                string vdisk)
        {
            // Example: host h1, vdisk v1 give mcsop rmvdiskhostmap -host "h1" "v1"; no force
            // option exists for this command.
            List<string> sshCmdList = new List<string> { "mcsop",
                                                         "rmvdiskhostmap",
                                                         "-host",
                                                         this.stringAddQuotation(host),
                                                         this.stringAddQuotation(vdisk),
                                                        };

            return string.Join(" ", sshCmdList);
        }

        /// <summary>
        /// Uses the first '[' and the first ']' in the text. If either is missing, or ']' comes
        /// first, the result is an empty string.
        /// </summary>
        private string getCreatedObjectID(string createResult)
        {
            string ID = "";
            int iFrom = createResult.IndexOf('[') ;
            int iTo = createResult.IndexOf(']');

            if (iFrom !=-1 && iTo !=-1 && iTo > iFrom)
            {
                // Example: for 'ab[12]' iFrom is 2 and iTo is 5, so Substring(3, 2) gives '12'.
                ID = createResult.Substring(iFrom + 1, iTo - iFrom - 1); //当我们需要从第几位开始截取时，我们要考虑到第几位是从0开始的。
            }

            return ID;
        }

        /// <summary>
        /// Connects lazily. An exception from Connect is not caught here and propagates out of the
        /// public method that called it.
        /// </summary>
        private SshCommand runSSH(string sshCmd)
        {
            if (!this.Client.IsConnected)
            {
                this.Client.Connect();
            }

            // RunCommand blocks until the remote command finishes. Result holds stdout and Error
            // holds stderr, which every caller checks first.
            return this.Client.RunCommand(sshCmd);
        }

        /// <summary>
        /// 解析cli
        /// </summary>
        /// <param name="velvozaObject"></param>
        /// <param name="sshResult"></param>
        /// <param name="delim"></param>
        /// <param name="withHeader">带头1</param>
        /// <returns></returns>
        private PSObject[] Parse(VelvoZaObject velvozaObject,
                                string sshResult,
                                string delim,
                                bool withHeader)
        {
            // Splitting on each character of Environment.NewLine with RemoveEmptyEntries drops
            // blank lines, so a trailing newline adds no empty row. On Windows both carriage
            // return and line feed act as separators.
            string[] lines = sshResult.Split(Environment.NewLine.ToCharArray(),
                                                StringSplitOptions.RemoveEmptyEntries);

            //待返回对象
            PSObject[] velvozaObjects = null;
            if (withHeader)
            {
                if (lines.Length > 1) //没有错误且有数据
                {
                    // Sized for every data row. A row whose field count differs from the header is
                    // not stored, and its slot stays null in the returned array.
                    velvozaObjects = new PSObject[lines.Length - 1];
                    // delim is split into single characters, so each character in it separates
                    // fields. A value containing '!' would yield extra fields and fail the count
                    // check below.
                    string[] names = lines[0].Split(delim.ToCharArray());// 获取列名

                    for (int i = 1; i < lines.Length; i++)
                    {
                        string[] values = lines[i].Split(delim.ToCharArray());
                        if (values.Length == names.Length)
                        {
                            PSObject velvozaObj = velvozaObject.Get();//中间传递层，复制一个host对象

                            for (int j = 0; j < names.Length; j++)
                            {

                                velvozaObj.Properties.Add(new PSNoteProperty(names[j],
                                                                        values[j]));
                            }

                            velvozaObjects[i - 1] = velvozaObj;
                        }
                        else
                        {
                            // The mismatch is reported unless the row split into a single empty
                            // field.
                            if (values.Length != 1 || !string.IsNullOrEmpty(values[0]))
                            {
                                ErrorRecord er = new ErrorRecord(new Exception("CLI Error"), VelvoZaErrors.ID_CliError, ErrorCategory.NotEnabled, null);
                                string errmsg = "Unexpected CLI response: header/row mismatch.\n header: " + string.Join(" ", names) + " \n row: " + string.Join(" ", values);
                                er.ErrorDetails = new ErrorDetails(errmsg);
                                this.writeErrorInfo(er);
                            }
                        }
                    }
                }
            }
            else
            {
                // Without a header, key!value lines become properties of one object. Extra fields
                // are rejoined with spaces, so 'name!a!b' gives name 'a b'. Single-field lines are
                // skipped. Empty output still yields a one-element array.
                velvozaObjects = new PSObject[1];
                PSObject velvozaObj = velvozaObject.Get();//无表头只解析为1个对象
                for (int i = 0; i < lines.Length; i++)
                {
                    string[] values = lines[i].Split(delim.ToCharArray());
                    if (values.Length > 1)
                    {
                        velvozaObj.Properties.Add(new PSNoteProperty(values[0],
                                                                    string.Join(" ", values, 1, values.Length - 1)));
                    }
                    else
                    {
                        //为空的属性信息，暂时不做添加
                    }

                }
                velvozaObjects[0] = velvozaObj;
            }

            return velvozaObjects;
        }

        /// <summary>
        /// 对Volume对象解析，可解析VdiskCopy和Tier
        /// </summary>
        /// <param name="velvozaObject"></param>
        /// <param name="sshResult"></param>
        /// <param name="delim"></param>
        /// <returns></returns>
        private PSObject ParseVolume(VelvoZaObject velvozaObject,
                                string sshResult,
                                string delim)
        {
            // Parses the key!value detail output of a single volume into one Volume-based object.
            // Lines before the first copy_id line become volume properties. Each copy_id line
            // starts a copy object that collects every line after it, including its tiers.
            string[] lines = sshResult.Split(Environment.NewLine.ToCharArray(),
                                                StringSplitOptions.RemoveEmptyEntries);

            PSObject velvozaObj = velvozaObject.Get();
            List<PSObject> vdiskCopies = new List<PSObject>();
            PSObject vdiskCopy = null;
            // Flips to true at the first copy_id line and never back, so every later line belongs
            // to a copy, never to the volume itself.
            bool bolIsVdiskCopy = false;

            List<PSObject> tiers = new List<PSObject>();
            PSObject tier = null;
            for (int i = 0; i < lines.Length; i++)
            {
                string[] values = lines[i].Split(delim.ToCharArray());
                if (values.Length > 0)
                {
                    // A new copy_id pushes the current copy to vdiskCopies and starts a fresh one.
                    // It also clears tiers so tier entries from one copy do not carry into the
                    // next.
                    if (values[0].Equals("copy_id"))
                    {
                        if (vdiskCopy != null)
                        {
                            vdiskCopies.Add(vdiskCopy);
                        }
                        bolIsVdiskCopy = true;
                        tiers.Clear();
                        vdiskCopy = new PSObject();//写进新对象，后放到数组中，方便JSON2对象
                        vdiskCopy.Properties.Add(new PSNoteProperty(values[0],
                                                                    string.Join(" ", values, 1, values.Length - 1)));
                    }
                    if (bolIsVdiskCopy)
                    {
                        // tier opens a tier object and tier_capacity closes it. The pair is
                        // appended to tiers, and the copy's tier property gets an array of all
                        // tiers collected so far. ToArray copies, so the later Clear does not
                        // empty arrays already attached. Example: tier!ssd, tier_capacity!100 give
                        // [{tier ssd, tier_capacity 100}].
                        if (values[0].Equals("tier"))
                        {
                            tier = new PSObject();
                            tier.Properties.Add(new PSNoteProperty(values[0],
                                                                    string.Join(" ", values, 1, values.Length - 1)));
                        }
                        else if(values[0].Equals("tier_capacity"))
                        {
                            tier.Properties.Add(new PSNoteProperty(values[0],
                                                                    string.Join(" ", values, 1, values.Length - 1)));
                            if (tier != null)
                            {
                                tiers.Add(tier);
                            }
                            
                            vdiskCopy.Properties.Add(new PSNoteProperty("tier",
                                                                    tiers.ToArray()));//Tier是vdiskcopy的一部分
                        }
                        else
                        {//若是vdiskcopy中的其它属性
                            vdiskCopy.Properties.Add(new PSNoteProperty(values[0],
                                                                    string.Join(" ", values, 1, values.Length - 1)));
                        }
                    }
                    else
                    {
                        

                        // A key with no value becomes an empty-string volume property.
                        if (values.Length==1)
                        {
                            //表示为vdisk属性
                            velvozaObj.Properties.Add(new PSNoteProperty(values[0],
                                                                    ""));
                        }
                        else
                        {
                            //表示非vdiskCopy属性且非vdiskCopy属性，是vdisk属性
                            velvozaObj.Properties.Add(new PSNoteProperty(values[0],
                                                                    string.Join(" ", values, 1, values.Length - 1)));
                        }
                    }
                }
            }

            // The last copy has no later copy_id line to push it, so it is added here.
            if (vdiskCopy != null)
            {
                vdiskCopies.Add(vdiskCopy);
            }

            // VdiskCopy is only added when at least one copy_id line appeared.
            if (vdiskCopies.Count>0)
            {
                velvozaObj.Properties.Add(new PSNoteProperty("VdiskCopy",
                                                                    vdiskCopies.ToArray()));//VdiskCopy是vdisk的一部分
            }
            return velvozaObj;
        }

        /// <summary>
        /// 单独解析Pool对象
        /// </summary>
        /// <param name="sshResult"></param>
        /// <param name="delim"></param>
        /// <returns></returns>
        private PSObject ParsePool(string sshResult,
                                string delim)
        {
            string[] lines = sshResult.Split(Environment.NewLine.ToCharArray(),
                                                StringSplitOptions.RemoveEmptyEntries);

            // Parses key!value detail output into one Pool-based object. A key that repeats with
            // values has those values joined with spaces, which gathers the per-tier lines before
            // they are split apart below.
            PSObject velvozaObj = new Pool().Get();
            List<string> keys = new List<string>();
            for (int i = 0; i < lines.Length; i++)
            {
                bool bolIsDuplicate = false;
                string[] values = lines[i].Split(delim.ToCharArray());
                if (values.Length > 0)
                {
                    // keys records the names seen so far in this output, to detect repeats.
                    // Example: tier!ssd then tier!hdd give the single text 'ssd hdd'.
                    if (!keys.Contains(values[0]))
                    {
                        keys.Add(values[0]);
                    }
                    else
                    {
                        bolIsDuplicate = true;
                    }

                    // A bare key always gets an empty value, even when it repeats.
                    if (values.Length == 1)
                    {
                        velvozaObj.Properties.Add(new PSNoteProperty(values[0], ""));
                    }
                    else if (bolIsDuplicate)
                    {
                        var strTmp = velvozaObj.Properties[values[0]].Value.ToString();
                        velvozaObj.Properties.Add(new PSNoteProperty(values[0], strTmp + " " + string.Join(" ", values, 1, values.Length - 1)));
                    }
                    else
                    {
                        velvozaObj.Properties.Add(new PSNoteProperty(values[0], string.Join(" ", values, 1, values.Length - 1)));
                    }
                }
            }

            //对Tier属性拆封为多个Tier
            if (velvozaObj.Properties["tier"] != null)
            {
                // Splits the gathered tier columns on spaces and pairs them by index into one
                // object per tier. tier_mdisk_count, tier_capacity and tier_free_capacity must
                // exist and hold at least as many entries as tier. Example: tier 'ssd hdd' and
                // capacity '100 200' give two objects, the second hdd with 200.
                string[] tiers = velvozaObj.Properties["tier"].Value.ToString().Split(" ".ToCharArray());
                string[] tier_mdisk_counts = velvozaObj.Properties["tier_mdisk_count"].Value.ToString().Split(" ".ToCharArray());
                string[] tier_capacitys = velvozaObj.Properties["tier_capacity"].Value.ToString().Split(" ".ToCharArray());
                string[] tier_free_capacitys = velvozaObj.Properties["tier_free_capacity"].Value.ToString().Split(" ".ToCharArray());

                List<PSObject> velvozaObjs = new List<PSObject>();
                for (int i = 0; i < tiers.Length; i++)
                {
                    PSObject obj = new PSObject();
                    obj.Properties.Add(new PSNoteProperty("tier",
                                                                    tiers[i]));
                    obj.Properties.Add(new PSNoteProperty("tier_mdisk_count",
                                                               tier_mdisk_counts[i]));
                    obj.Properties.Add(new PSNoteProperty("tier_capacity",
                                                               tier_capacitys[i]));
                    obj.Properties.Add(new PSNoteProperty("tier_free_capacity",
                                                               tier_free_capacitys[i]));

                    velvozaObjs.Add(obj);
                }
                // The flat tier text gives way to the array of tier objects. The three companion
                // properties are removed, so each tier value appears only inside those objects.
                velvozaObj.Properties.Add(new PSNoteProperty("tier",
                                                                velvozaObjs.ToArray()));

                velvozaObj.Properties.Remove("tier_mdisk_count");
                velvozaObj.Properties.Remove("tier_capacity");
                velvozaObj.Properties.Remove("tier_free_capacity");
            }
            return velvozaObj;
        }

        /// <summary>
        /// 单独解析Host对象
        /// </summary>
        /// <param name="sshResult"></param>
        /// <param name="delim"></param>
        /// <returns></returns>
        private PSObject ParseHost(string sshResult,
                                string delim)
        {
            string[] lines = sshResult.Split(Environment.NewLine.ToCharArray(),
                                                StringSplitOptions.RemoveEmptyEntries);

            // Only WWPN, SAS_WWPN and iscsi_name are collected into string arrays, since a host
            // can list several of each. Every other key with a value becomes a plain string, and a
            // bare key an empty one.
            PSObject velvozaObj = new Host().Get();
            List<string> arrayTypeProperties = new List<string>() { "WWPN", "SAS_WWPN", "iscsi_name" };
            for (int i = 0; i < lines.Length; i++)
            {
                string[] values = lines[i].Split(delim.ToCharArray());
                if (values.Length > 0)
                {
                    if (values.Length == 1)
                    {
                        velvozaObj.Properties.Add(new PSNoteProperty(values[0], ""));
                    }
                    else if (arrayTypeProperties.Contains(values[0]))
                    {
                        // The first occurrence creates a one-element array. Each later one copies
                        // the current array, appends the new value and adds the result under the
                        // same name. Example: WWPN lines A and B produce ['A','B'], which
                        // lshost(string[]) casts to string[].
                        if (velvozaObj.Properties[values[0]] == null)
                        {
                            List<string> hostPropName = new List<string>();
                            hostPropName.Add(string.Join(" ", values, 1, values.Length - 1));
                            velvozaObj.Properties.Add(new PSNoteProperty(values[0],
                                                                    hostPropName.ToArray()));
                        }
                        else
                        {
                            List<string> hostPropName = new List<string>((string[])velvozaObj.Properties[values[0]].Value);
                            hostPropName.Add(string.Join(" ", values, 1, values.Length - 1));
                            velvozaObj.Properties.Add(new PSNoteProperty(values[0],
                                                                    hostPropName.ToArray()));
                        }

                    }
                    else
                    {
                        velvozaObj.Properties.Add(new PSNoteProperty(values[0],
                                                                    string.Join(" ", values, 1, values.Length - 1)));
                    }
                }
            }
            return velvozaObj;
        }

        /// <summary>
        /// 打印Debug回调函数
        /// </summary>
        /// <param name="text"></param>
        private void writeDebugInfo(string text)
        {
            // Without a callback the text goes to standard output and bypasses PowerShell's debug
            // stream entirely.
            if (this.WritePSDebugInfo != null)
            {
                this.WritePSDebugInfo(text);
            }
            else
            {
                Console.WriteLine(text);
            }
        }

        /// <summary>
        /// 打印Warning回调函数
        /// </summary>
        /// <param name="text"></param>
        private void writeWarningInfo(string text)
        {
            // The same fallback as debug output, so warnings printed without a callback carry no
            // warning marking.
            if (this.WritePSWarningInfo != null)
            {
                this.WritePSWarningInfo(text);
            }
            else
            {
                Console.WriteLine(text);
            }
        }
        /// <summary>
        /// 打印Error回调函数
        /// </summary>
        /// <param name="errorRecord"></param>
        private void writeErrorInfo(ErrorRecord errorRecord)
        {
            // The console fallback prints only ErrorDetails, which every record built in this
            // class sets, and not the wrapped exception.
            if (this.WritePSErrorInfo != null)
            {
                this.WritePSErrorInfo(errorRecord);
            }
            else
            {
                Console.WriteLine(errorRecord.ErrorDetails);
            }
        }

        private string stringAddQuotation(string str)
        {
            // Backslash is escaped first, so the backslashes added for the other characters are
            // not doubled again. Double quote, dollar sign and backtick follow; these are the
            // characters a POSIX shell still interprets inside double quotes. Null becomes "".
            // Example: a"b$c becomes "a\"b\$c".
            string escaped = (str ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`");
            return "\"" + escaped + "\"";
        }
    }
}
