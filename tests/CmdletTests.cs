/*
 * Runs the built module's cmdlets end to end in one shared runspace and checks the objects they
 * return and the error records they write. xUnit creates ModuleFixture once for the class; it sets
 * HOME, imports the module and connects $c. Each CmdletTests instance then writes its own suffix
 * into $u in that same runspace. Every Run goes through the fixture, so variables such as $c, $u
 * and $cred stay set across calls and across tests. Errors are compared by the leading segment of
 * their FullyQualifiedErrorId, or by category and message.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using Xunit;

namespace VelvoZa.PowerShell.Raltafen.Storage.Tests
{
    /// <summary>
    /// One runspace with the built module imported and $c connected to the array stand-in
    /// (stubs/array/start must have run). HOME is a new folder, so ~/.ssh/known_hosts starts empty.
    /// </summary>
    public sealed class ModuleFixture : IDisposable
    {
        /// <summary>
        /// One runspace for the whole class, so a variable set by one Run is still visible to every
        /// later Run.
        /// </summary>
        private readonly Runspace runspace = RunspaceFactory.CreateRunspace(InitialSessionState.CreateDefault2());

        public ModuleFixture()
        {
            // This must happen before the first connection so that known_hosts is read and written
            // under the new folder; because it is process-wide, the host key test later finds the
            // same folder through HOME.
            Environment.SetEnvironmentVariable("HOME", Directory.CreateTempSubdirectory().FullName);
            runspace.Open();
            // The module path comes from an assembly-level AssemblyMetadata entry keyed
            // ModulePath; Single throws if that entry is missing or repeated, and the fixture then
            // fails.
            string module = typeof(ModuleFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .Single(a => a.Key == "ModulePath").Value!;
            // This is the first connection the process makes, and $c is left defined for every
            // test script.
            Run($"Import-Module '{module}'; $c = New-VelvoZaConnection 127.0.0.1 arrayuser arraypass");
        }

        /// <summary>
        /// Non-terminating errors are collected from the error stream instead of being thrown, so a
        /// test can assert on both output and errors; a terminating error still throws out of
        /// Invoke.
        /// </summary>
        public (Collection<PSObject> Out, ErrorRecord[] Errors) Run(string script)
        {
            // A fresh PowerShell per call, attached to the shared runspace, so commands from
            // earlier calls are not re-run while session state persists.
            using var ps = System.Management.Automation.PowerShell.Create();
            ps.Runspace = runspace;
            Collection<PSObject> output = ps.AddScript(script).Invoke();
            // The error stream is copied into an array before ps is disposed at the end of the
            // method.
            return (output, ps.Streams.Error.ToArray());
        }

        public void Dispose() => runspace.Dispose();
    }

    /// <summary>
    /// Each test makes its own hosts and volumes, named after $u (eight hex digits of its own),
    /// and removes them.
    /// </summary>
    public class CmdletTests : IClassFixture<ModuleFixture>
    {
        /// <summary>
        /// Creates host h$u with one WWPN, a 1 MB volume v$u in pool 0, and the map between them;
        /// each caller removes the host and the volume afterwards.
        /// </summary>
        private const string MappedPair =
            "New-VelvoZaHost $c h$u -Fcwwpn 10000000$u; New-VelvoZaVolume $c 0 v$u 1 mb; New-VelvoZaVolHostMap $c h$u v$u";
        private readonly ModuleFixture array;
        /// <summary>
        /// The "N" format has no dashes, so this is eight hex digits, e.g. 3f2a9c01, giving host
        /// h3f2a9c01 with WWPN 100000003f2a9c01.
        /// </summary>
        private readonly string u = Guid.NewGuid().ToString("N").Substring(0, 8);

        public CmdletTests(ModuleFixture array)
        {
            this.array = array;
            // xUnit builds a new instance for each test, so this overwrites $u in the shared
            // runspace before that test's scripts run.
            Run($"$u = '{u}'");
        }

        private (Collection<PSObject> Out, ErrorRecord[] Errors) Run(string script) => array.Run(script);

        private static object Prop(PSObject o, string name) => o.Properties[name].Value;

        /// <summary>
        /// Keeps the part before the first comma, e.g. "ConnectionError,Some.Command" gives
        /// "ConnectionError".
        /// </summary>
        private static string ErrorId(ErrorRecord e) => e.FullyQualifiedErrorId.Split(',')[0];

        /// <summary>
        /// Expects exactly one pool object; free_capacity comes back as a string of bytes, so it is
        /// parsed to compare arithmetically.
        /// </summary>
        private long FreeCapacity(string pool) =>
            long.Parse((string)Prop(Assert.Single(Run($"Get-VelvoZaPool $c -Name {pool}").Out), "free_capacity"));

        [Fact]
        public void NewConnection_PasswordAndCredentialSetsListPools_WrongPasswordOrHostKeyIsConnectionError()
        {
            // Both parameter sets, plain user/password and a PSCredential, must reach the array
            // and list its two pools.
            Assert.Equal(2, Run("Get-VelvoZaPool (New-VelvoZaConnection 127.0.0.1 arrayuser arraypass)").Out.Count);
            Assert.Equal(2, Run("$cred = [pscredential]::new('arrayuser', (ConvertTo-SecureString arraypass -AsPlainText -Force));" +
                                "Get-VelvoZaPool (New-VelvoZaConnection 127.0.0.1 -PsCredential $cred)").Out.Count);

            var wrong = Run("New-VelvoZaConnection 127.0.0.1 arrayuser wrong");
            Assert.Empty(wrong.Out);
            Assert.Equal("ConnectionError", ErrorId(Assert.Single(wrong.Errors)));

            // The first connection recorded the array's host key; another key of that type is refused.
            string knownHosts = Path.Combine(Environment.GetEnvironmentVariable("HOME")!, ".ssh", "known_hosts");
            // The original content is kept so that it can be restored immediately after the
            // impostor attempt.
            string recorded = File.ReadAllText(knownHosts);
            string[] entry = recorded.Split(' ');
            Assert.Equal("127.0.0.1", entry[0]);
            // Keeps the host and key type from the recorded line but swaps the key body, so the
            // key type matches but the key does not.
            File.WriteAllText(knownHosts, $"{entry[0]} {entry[1]} {Convert.ToBase64String(new byte[51])}\n");
            var impostor = Run("New-VelvoZaConnection 127.0.0.1 arrayuser arraypass");
            // Restored before the asserts, so a failing assert cannot leave later tests facing a
            // changed key.
            File.WriteAllText(knownHosts, recorded);
            Assert.Empty(impostor.Out);
            Assert.Equal("ConnectionError", ErrorId(Assert.Single(impostor.Errors)));
        }

        [Fact]
        public void GetPool_ListsEachPool_ByNameRegroupsTiers()
        {
            // Pools must come back in this order.
            Assert.Equal(new[] { "Pool0", "Pool1" }, Run("Get-VelvoZaPool $c").Out.Select(p => Prop(p, "name")));

            PSObject pool = Assert.Single(Run("Get-VelvoZaPool $c -Name Pool1").Out);
            // Per-tier rows are regrouped into nested objects, and the tier fields are removed
            // from the pool itself.
            var tiers = (PSObject[])Prop(pool, "tier");
            Assert.Equal(new[] { "ssd", "nearline" }, tiers.Select(t => Prop(t, "tier")));
            Assert.Equal(new[] { "2", "6" }, tiers.Select(t => Prop(t, "tier_mdisk_count")));
            // These are byte counts: 1099511627776 is 2^40 and 8796093022208 is 8 × 2^40.
            Assert.Equal(new[] { "1099511627776", "8796093022208" }, tiers.Select(t => Prop(t, "tier_capacity")));
            Assert.All(tiers, t => Assert.NotNull(t.Properties["tier_free_capacity"]));
            Assert.Null(pool.Properties["tier_mdisk_count"]);
            Assert.Null(pool.Properties["tier_capacity"]);
            Assert.Null(pool.Properties["tier_free_capacity"]);
        }

        [Fact]
        public void GetHost_ByIdNameAndInitiator_NoMatchIsObjectNotFound()
        {
            Run("New-VelvoZaHost $c h$u -Fcwwpn 10000000$u,20000000$u");
            var wwpns = new[] { "10000000" + u, "20000000" + u };

            PSObject byName = Assert.Single(Run("Get-VelvoZaHost $c -Name h$u").Out);
            PSObject byId = Assert.Single(Run($"Get-VelvoZaHost $c -ID {Prop(byName, "id")}").Out);
            Assert.Equal(wwpns, (string[])Prop(byName, "WWPN"));
            Assert.Equal(wwpns, (string[])Prop(byId, "WWPN"));
            // The initiators are given in the reverse order from creation and must still find the
            // host.
            Assert.Equal("h" + u, Prop(Assert.Single(Run("Get-VelvoZaHost $c -Initiator 20000000$u,10000000$u").Out), "name"));

            // The second initiator is double-quoted so that PowerShell passes the braces
            // literally; neither initiator exists.
            ErrorRecord none = Assert.Single(Run("Get-VelvoZaHost $c -Initiator a$u,\"{$u}\"").Errors);
            Assert.Equal(ErrorCategory.ObjectNotFound, none.CategoryInfo.Category);
            // The message joins the initiators with a space; with u = 3f2a9c01 it reads "a3f2a9c01
            // {3f2a9c01}".
            Assert.Equal($"No host can be found with Initiator: a{u} {{{u}}}", none.ErrorDetails.Message);
            Run("Remove-VelvoZaHost $c -Name h$u");
        }

        [Fact]
        public void GetVolume_ListsAll_ByIdNestsCopyTiers()
        {
            // 10 mb is 10 × 1024 × 1024 = 10485760 bytes, the tier capacity checked below.
            Run("New-VelvoZaVolume $c 0 v$u 10 mb");
            PSObject listed = Assert.Single(Run("Get-VelvoZaVolume $c").Out, v => (string)Prop(v, "name") == "v" + u);

            PSObject detail = Assert.Single(Run($"Get-VelvoZaVolume $c -ID {Prop(listed, "id")}").Out);
            // The detailed lookup nests one copy, and inside that copy one tier.
            PSObject copy = Assert.Single((PSObject[])Prop(detail, "VdiskCopy"));
            PSObject tier = Assert.Single((PSObject[])Prop(copy, "tier"));
            Assert.Equal("enterprise", Prop(tier, "tier"));
            Assert.Equal("10485760", Prop(tier, "tier_capacity"));
            Run("Remove-VelvoZaVolume $c -Name v$u");
        }

        [Fact]
        public void GetHostVolMap_ListsAll_ByHostNameOnlyThatHost()
        {
            // A second host with a different WWPN and its own volume, so the listing holds two of
            // this test's maps.
            Run(MappedPair + "; New-VelvoZaHost $c g$u -Fcwwpn 20000000$u; New-VelvoZaVolume $c 0 w$u 1 mb; New-VelvoZaVolHostMap $c g$u w$u");

            // Other maps may exist on the array, so only names ending in this test's suffix are
            // kept; sorting makes the comparison independent of listing order.
            var ours = Run("Get-VelvoZaHostVolMap $c").Out.Where(m => ((string)Prop(m, "name")).EndsWith(u));
            Assert.Equal(new[] { "g" + u + " w" + u, "h" + u + " v" + u },
                         ours.Select(m => Prop(m, "name") + " " + Prop(m, "vdisk_name")).OrderBy(s => s));
            Assert.Equal("v" + u, Prop(Assert.Single(Run("Get-VelvoZaHostVolMap $c -Name h$u").Out), "vdisk_name"));
            // Both hosts are still mapped at this point, so they are removed with -Force.
            Run("Remove-VelvoZaHost $c -Name h$u -Force; Remove-VelvoZaHost $c -Name g$u -Force; Remove-VelvoZaVolume $c -Name v$u; Remove-VelvoZaVolume $c -Name w$u");
        }

        [Fact]
        public void NewHost_FcIscsiAndWinHostSets_TakenNameIsCliError()
        {
            PSObject fc = Assert.Single(Run("New-VelvoZaHost $c h$u -Fcwwpn 10000000$u,20000000$u").Out);
            Assert.Equal(new[] { "10000000" + u, "20000000" + u }, (string[])Prop(fc, "WWPN"));
            PSObject iscsi = Assert.Single(Run("New-VelvoZaHost $c i$u -Iscsiname \"iqn.2026-12.test:$u\"").Out);
            Assert.Equal(new[] { "iqn.2026-12.test:" + u }, (string[])Prop(iscsi, "iscsi_name"));

            // The name h$u is already taken, so this must fail with a CLI error.
            Assert.Equal("CLIError", ErrorId(Assert.Single(Run("New-VelvoZaHost $c h$u -Fcwwpn 30000000$u").Errors)));

            // Here (no WSMan) every remote step fails; each is reported and the host is still made.
            var win = Run("New-VelvoZaHost $c w$u -Iscsiname \"iqn.2026-12.test:w$u\" -WinHostName winsrv " +
                          "-PsCredential ([pscredential]::new('u', (ConvertTo-SecureString p -AsPlainText -Force)))");
            // The remote steps failing does not stop the host from being returned.
            Assert.Equal("w" + u, Prop(Assert.Single(win.Out), "name"));
            Assert.All(win.Errors, e => Assert.Equal("RunRemotePScmdletError", ErrorId(e)));
            Run("Remove-VelvoZaHost $c -Name h$u; Remove-VelvoZaHost $c -Name i$u; Remove-VelvoZaHost $c -Name w$u");
        }

        [Fact]
        public void NewVolume_ByPoolIdAndName_TakesFreeCapacity_TooBigIsRefused()
        {
            // Free capacities are read first so that each pool's drop can be checked exactly.
            long free0 = FreeCapacity("Pool0"), free1 = FreeCapacity("Pool1");
            PSObject byId = Assert.Single(Run("New-VelvoZaVolume $c -MdiskgrpID 0 v$u 10 gb").Out);
            PSObject byName = Assert.Single(Run("New-VelvoZaVolume $c -MdiskgrpName Pool1 w$u 3 kb").Out);
            // 10 gb is 10 × 1024^3 = 10737418240 bytes and 3 kb is 3 × 1024 = 3072.
            Assert.Equal("10737418240", Prop(byId, "capacity"));
            Assert.Equal("3072", Prop(byName, "capacity"));
            Assert.Equal(free0 - 10737418240, FreeCapacity("Pool0"));
            Assert.Equal(free1 - 3072, FreeCapacity("Pool1"));

            // 100 pb exceeds the pool, and the array must leave no volume x$u behind.
            var tooBig = Run("New-VelvoZaVolume $c -MdiskgrpName Pool1 x$u 100 pb");
            Assert.Equal("CLIError", ErrorId(Assert.Single(tooBig.Errors)));
            Assert.DoesNotContain(Run("Get-VelvoZaVolume $c").Out, v => (string)Prop(v, "name") == "x" + u);
            Run("Remove-VelvoZaVolume $c -Name v$u; Remove-VelvoZaVolume $c -Name w$u");
        }

        [Fact]
        public void NewVolHostMap_WritesTheMapRow_OtherHostNeedsForce()
        {
            // MappedPair emits the host, the volume and the map; the map is the only one of these
            // with SCSI_id, and as the host's first mapping it gets "0".
            PSObject map = Assert.Single(Run(MappedPair).Out, o => o.Properties["SCSI_id"] != null);
            Assert.Equal(new object[] { "h" + u, "v" + u, "0" }, new[] { Prop(map, "name"), Prop(map, "vdisk_name"), Prop(map, "SCSI_id") });

            Run("New-VelvoZaHost $c g$u -Fcwwpn 20000000$u");
            // v$u is already mapped to h$u, so mapping it to a second host is refused without
            // -Force.
            var noForce = Run("New-VelvoZaVolHostMap $c g$u v$u");
            Assert.Empty(noForce.Out);
            Assert.Equal("CLIError", ErrorId(Assert.Single(noForce.Errors)));
            Assert.Equal("g" + u, Prop(Assert.Single(Run("New-VelvoZaVolHostMap $c g$u v$u -Force").Out), "name"));
            // The volume is still mapped to two hosts, hence -Force.
            Run("Remove-VelvoZaVolume $c -Name v$u -Force; Remove-VelvoZaHost $c -Name h$u; Remove-VelvoZaHost $c -Name g$u");
        }

        [Fact]
        public void RemoveVolHostMap_RemovesTheMap()
        {
            Run(MappedPair);
            // The success message comes back as a plain string in the output.
            Assert.Equal($"Vdisk,Host Map: v{u},h{u}, is removed successfully.",
                         Assert.Single(Run("Remove-VelvoZaVolHostMap $c h$u v$u").Out).BaseObject);
            // The null check guards against empty entries in the listing before a property is
            // read.
            Assert.DoesNotContain(Run("Get-VelvoZaHostVolMap $c").Out, m => m != null && (string)Prop(m, "name") == "h" + u);
            Run("Remove-VelvoZaVolume $c -Name v$u; Remove-VelvoZaHost $c -Name h$u");
        }

        /// <summary>
        /// A mapped object: without -Force the failure string and a CLIError, with it the success
        /// string, after which the lookup finds nothing.
        /// </summary>
        private void AssertMappedRemovalNeedsForce(string remove, string failed, string removed, string lookup)
        {
            // The pair is left mapped, so the first removal must be refused.
            Run(MappedPair);
            var refused = Run(remove);
            Assert.Equal(failed, Assert.Single(refused.Out).BaseObject);
            Assert.Equal("CLIError", ErrorId(Assert.Single(refused.Errors)));

            Assert.Equal(removed, Assert.Single(Run(remove + " -Force").Out).BaseObject);
            // After a forced removal the lookup must write errors instead of finding the object.
            Assert.NotEmpty(Run(lookup).Errors);
        }

        [Fact]
        public void RemoveVolume_MappedNeedsForce()
        {
            AssertMappedRemovalNeedsForce("Remove-VelvoZaVolume $c -Name v$u", $"Failed to remove Vdisk: v{u}",
                                          $"Vdisk: v{u}, is removed successfully.", "Get-VelvoZaVolume $c -Name v$u");
            // The volume was removed by the helper; the host is left over and is removed here.
            Run("Remove-VelvoZaHost $c -Name h$u");
        }

        [Fact]
        public void RemoveHost_MappedNeedsForce()
        {
            AssertMappedRemovalNeedsForce("Remove-VelvoZaHost $c -Name h$u", $"Failed to remove Host: h{u}",
                                          $"Host: h{u}, is removed successfully.", "Get-VelvoZaHost $c -Name h$u");
            Run("Remove-VelvoZaVolume $c -Name v$u");
        }

        [Fact]
        public void Name_WithQuoteDollarAndBacktick_ReachesTheArrayAsTyped()
        {
            // The single-quoted literal stops PowerShell from expanding $x or treating the
            // backtick as an escape, so the name holds a quote, a dollar and a backtick; > $null
            // discards the host object so that the first output is the looked-up name.
            var found = Run("$n = 'q\"d$x`b' + $u; New-VelvoZaHost $c $n -Fcwwpn 10000000$u > $null; (Get-VelvoZaHost $c -Name $n).name; Remove-VelvoZaHost $c -Name $n");
            Assert.Equal("q\"d$x`b" + u, found.Out[0].BaseObject);
        }

        [Fact]
        public void Opts_TheArrayRefuses_IsCliError()
        {
            // The extra option text is passed on to the array, which refuses it, and this is
            // reported as a CLIError.
            Assert.Equal("CLIError", ErrorId(Assert.Single(Run("Get-VelvoZaPool $c -Opts '-bogus{0}'").Errors)));
        }
    }
}
