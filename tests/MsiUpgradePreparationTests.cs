/*
 * These tests drive MsiUpgradePreparation without touching real products. Snapshot builds an
 * instance whose lookups read the shared states dictionary, and sets its nonpublic properties by
 * reflection. Execute is passed where RunInstaller would be: it records every command line in
 * commands and updates states as msiexec would. Journal disposes the snapshot and returns
 * recovery.txt, so tests can check the stage written first. Each test instance gets its own temp
 * directory, created in the constructor and deleted in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace ObvaTro.Setup.Bootstrapper
{
    public sealed class MsiUpgradePreparationTests : IDisposable
    {
        private const string Previous = "{11111111-1111-1111-1111-111111111111}";
        private const string Candidate = "{22222222-2222-2222-2222-222222222222}";
        private const string Upgrade = "{33333333-3333-3333-3333-333333333333}";
        /// <summary>
        /// The GUID in "N" format gives a fresh folder name per test instance, so parallel tests
        /// never share a journal or package path.
        /// </summary>
        private readonly string directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Maps product code to install state: 5 means installed, and a missing key is reported as
        /// -1.
        /// </summary>
        private readonly Dictionary<string, int> states = new Dictionary<string, int>();
        private readonly List<string> commands = new List<string>();

        public MsiUpgradePreparationTests()
        {
            Directory.CreateDirectory(directory);
        }

        public void Dispose()
        {
            Directory.Delete(directory, true);
        }

        // The snapshot as Prepare leaves it, over the product states in this.states.
        private MsiUpgradePreparation Snapshot(bool payloadReady = true)
        {
            // The product lookup yields -1 for unknown codes, the related-product lookup returns
            // every key whatever upgrade code is asked, and the payload check always answers
            // payloadReady.
            MsiUpgradePreparation snapshot = new MsiUpgradePreparation(
                product => states.ContainsKey(product) ? states[product] : -1,
                upgrade => states.Keys.ToArray(),
                version => payloadReady);
            Dictionary<string, object> values = new Dictionary<string, object>
            {
                { "ProductCode", Previous },
                { "UpgradeCode", Upgrade },
                { "DirectoryPath", directory },
                { "Version", new Version(0, 2, 519) }
            };
            foreach (KeyValuePair<string, object> value in values)
            {
                // GetProperty must find each name as a nonpublic instance property; a renamed
                // property would make it return null and the SetValue call fail.
                typeof(MsiUpgradePreparation).GetProperty(value.Key, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(snapshot, value.Value);
            }
            return snapshot;
        }

        // Records each command line and, when it takes effect, changes the states as msiexec would.
        private Func<string, int> Execute(int result, bool takesEffect = true)
        {
            return arguments =>
            {
                commands.Add(arguments);
                if (takesEffect)
                {
                    // For "/x {code} ..." the named product becomes -1 (gone). Any other command,
                    // such as an /i of previous.msi, marks Previous as 5. For example, "/x " +
                    // Previous + " ..." sets states[Previous] to -1.
                    string[] parts = arguments.Split(' ');
                    states[parts[0] == "/x" ? parts[1] : Previous] = parts[0] == "/x" ? -1 : 5;
                }
                return result;
            };
        }

        private string Journal(MsiUpgradePreparation snapshot)
        {
            // The journal is read only after disposal, and callers use this as their final step.
            snapshot.Dispose();
            return File.ReadAllText(Path.Combine(directory, "recovery.txt"));
        }

        [Fact]
        public void PrepareRefusesAnEmptyUpgradeCode()
        {
            InvalidDataException error = Assert.Throws<InvalidDataException>(() => MsiUpgradePreparation.Prepare(Guid.Empty.ToString("B"), new Version(1, 0)));
            Assert.Equal("Invalid MSI upgrade identity.", error.Message);
        }

        [Fact]
        public void RemoveUninstallsThePreviousProductForTheCandidate()
        {
            states[Previous] = 5;
            MsiUpgradePreparation snapshot = Snapshot();
            // The candidate is passed without braces, yet the expected command shows the braced
            // form, so Remove normalises the GUID. The 3010 from the uninstall is passed back and
            // also sets RequiresReboot.
            int result = snapshot.Remove(Execute(3010), Candidate.Trim('{', '}'));
            Assert.Equal(new[] { "/x " + Previous + " UPGRADINGPRODUCTCODE=" + Candidate + " /qn /norestart" }, commands);
            Assert.Equal(3010, result);
            Assert.True(snapshot.Removed);
            Assert.True(snapshot.RequiresReboot);
            Assert.StartsWith("stage=previous_removed\r\n", Journal(snapshot));
        }

        [Fact]
        public void RemoveFailsWhenThePreviousProductStaysInstalled()
        {
            states[Previous] = 5;
            MsiUpgradePreparation snapshot = Snapshot();
            // Execute(0, false) reports success but leaves Previous at 5. Remove checks the real
            // state, returns 1603 and keeps Removed false.
            Assert.Equal(1603, snapshot.Remove(Execute(0, false), Candidate));
            Assert.False(snapshot.Removed);
            // A second Remove on the same snapshot throws before running anything, which
            // Assert.Single on commands confirms.
            Assert.Throws<InvalidOperationException>(() => snapshot.Remove(Execute(0), Candidate));
            Assert.Single(commands);
            Assert.StartsWith("stage=previous_retained\r\n", Journal(snapshot));
        }

        [Fact]
        public void RemoveRefusesACandidateThatIsNoGuid()
        {
            states[Previous] = 5;
            MsiUpgradePreparation snapshot = Snapshot();
            // A candidate that does not parse as a GUID is rejected before any command is issued.
            Assert.Throws<InvalidDataException>(() => snapshot.Remove(Execute(0), "candidate"));
            Assert.Empty(commands);
            snapshot.Dispose();
        }

        [Theory]
        [InlineData(0)]
        [InlineData(3010)]
        public void RestoreRemovesTheFailedCandidateThenReinstallsThePrevious(int result)
        {
            // With the previous product absent and the candidate installed, Restore first
            // uninstalls the candidate, naming Previous as the upgrading product. It then installs
            // previous.msi from the snapshot directory; both 0 and 3010 count as success.
            states[Previous] = -1;
            states[Candidate] = 5;
            MsiUpgradePreparation snapshot = Snapshot();
            Assert.True(snapshot.Restore(Execute(result), message => { }, Candidate));
            Assert.Equal(new[]
            {
                "/x " + Candidate + " UPGRADINGPRODUCTCODE=" + Previous + " /qn /norestart",
                "/i \"" + Path.Combine(directory, "previous.msi") + "\" /qn /norestart"
            }, commands);
            Assert.StartsWith("stage=previous_restored\r\n", Journal(snapshot));
        }

        [Fact]
        public void RestoreRepairsAPreviousProductThatIsStillInstalled()
        {
            // When the previous product is still present, Restore runs a single repair install
            // (REINSTALL=ALL, REINSTALLMODE=omus) and issues no uninstall.
            states[Previous] = 5;
            MsiUpgradePreparation snapshot = Snapshot();
            Assert.True(snapshot.Restore(Execute(0), message => { }, Candidate));
            Assert.Equal(new[] { "/i \"" + Path.Combine(directory, "previous.msi") + "\" REINSTALL=ALL REINSTALLMODE=omus /qn /norestart" }, commands);
            snapshot.Dispose();
        }

        [Fact]
        public void RestoreDefersWhileAnotherRelatedProductIsInstalled()
        {
            states[Previous] = -1;
            // This product is installed and appears in the related-product lookup, so Restore
            // declines to act. It logs one message, runs nothing and journals
            // manual_recovery_required.
            states["{44444444-4444-4444-4444-444444444444}"] = 5;
            List<string> log = new List<string>();
            MsiUpgradePreparation snapshot = Snapshot();
            Assert.False(snapshot.Restore(Execute(0), log.Add, Candidate));
            Assert.Empty(commands);
            Assert.Equal(new[] { "Recovery deferred: a different related MSI remains installed; recovery media retained." }, log);
            Assert.StartsWith("stage=manual_recovery_required\r\n", Journal(snapshot));
        }

        [Fact]
        public void RestoreFailsWhenTheInstalledPayloadIsNotReady()
        {
            states[Previous] = -1;
            // If the payload check fails, Restore returns false and leaves the journal at
            // manual_recovery_required.
            MsiUpgradePreparation snapshot = Snapshot(false);
            Assert.False(snapshot.Restore(Execute(0), message => { }, Candidate));
            Assert.StartsWith("stage=manual_recovery_required\r\n", Journal(snapshot));
        }

        [Fact]
        public void MarkCompleteJournalsTheCompletedCandidate()
        {
            MsiUpgradePreparation snapshot = Snapshot();
            snapshot.MarkComplete();
            // The journal lists stage, product, upgrade and package in that order, each ending
            // with CRLF; the package is named relative to the snapshot directory.
            Assert.StartsWith(
                "stage=candidate_complete\r\nproduct=" + Previous + "\r\nupgrade=" + Upgrade + "\r\npackage=previous.msi\r\n",
                Journal(snapshot));
        }

        [Fact]
        public void InstalledPayloadIsReadyChecksTheFilesAndTheirVersion()
        {
            // The payload layout is built under ProgramW6432\MultiroSpan\App. The executable is a
            // copy of the tested assembly, so its file version is known.
            string app = Path.Combine(directory, "MultiroSpan", "App");
            Directory.CreateDirectory(app);
            string setup = typeof(MsiUpgradePreparation).Assembly.Location;
            File.Copy(setup, Path.Combine(app, "MultiroSpan.exe"));
            foreach (string name in new[] { "MultiroSpan.pri", "Microsoft.ui.xaml.dll", "Microsoft.UI.Xaml.Phone.dll" })
            {
                File.WriteAllText(Path.Combine(app, name), "payload");
            }
            Environment.SetEnvironmentVariable("ProgramW6432", directory);
            FileVersionInfo built = FileVersionInfo.GetVersionInfo(setup);
            // Only major, minor and build are compared: the built version passes, and build + 1
            // fails.
            Assert.True(MsiUpgradePreparation.InstalledPayloadIsReady(new Version(built.FileMajorPart, built.FileMinorPart, built.FileBuildPart)));
            Assert.False(MsiUpgradePreparation.InstalledPayloadIsReady(new Version(built.FileMajorPart, built.FileMinorPart, built.FileBuildPart + 1)));
            // Emptying one required file makes the check fail even though the version matches.
            File.WriteAllText(Path.Combine(app, "MultiroSpan.pri"), string.Empty);
            Assert.False(MsiUpgradePreparation.InstalledPayloadIsReady(new Version(built.FileMajorPart, built.FileMinorPart, built.FileBuildPart)));
        }

        [Fact]
        public void RunInstallerStartsMsiexecWithTheArguments()
        {
            string log = Path.Combine(directory, "msiexec.log");
            // RunInstaller is expected to return 0 and leave the exact argument string, followed
            // by "\n", in the file named by MSIEXEC_LOG.
            Environment.SetEnvironmentVariable("MSIEXEC_LOG", log);
            string arguments = "/x " + Previous + " UPGRADINGPRODUCTCODE=" + Candidate + " /qn /norestart";
            Assert.Equal(0, MsiUpgradePreparation.RunInstaller(arguments));
            Assert.Equal(arguments + "\n", File.ReadAllText(log));
        }

        [Fact]
        public void MainChecksItsArgumentsBeforeTheUpgrade()
        {
            StringWriter error = new StringWriter();
            Console.SetError(error);
            Assert.Equal(1639, Program.Main(new string[0]));
            Assert.StartsWith("Usage: setup.exe <upgrade-code> <candidate-version> <candidate-product-code> <candidate.msi>", error.ToString());
            // "upgrade" is four valid arguments but no GUID, so Prepare throws
            // InvalidDataException and Main prints the message and returns 1603.
            Assert.Equal(1603, Program.Main(new[] { "upgrade", "1.0", Candidate, "candidate.msi" }));
            Assert.EndsWith("Invalid MSI upgrade identity." + Environment.NewLine, error.ToString());
        }
    }
}
