/*
 * Snapshots the one Windows Installer product registered under an upgrade code into a private
 * recovery folder, so that a failed upgrade can remove the newer candidate and reinstall the
 * previous package. Prepare checks the installed product and copies its cached MSI. It then locks
 * the folder chain and the copy, checks the copy's signature and embedded media again, and returns
 * the instance. Remove uninstalls the previous product once, and Restore reinstalls it from the
 * copy when needed. Each step rewrites a small stage journal in the folder, and Dispose releases
 * the journal, the package handle and the directory handles. The constructor's delegates default
 * to the real Windows Installer queries and the file check, so Remove and Restore can run against
 * substitutes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace ObvaTro.Setup.Bootstrapper
{
    /// <summary>
    /// Instances from Prepare own open handles, so callers are expected to dispose them. The
    /// constructor alone leaves DirectoryPath unset, and WriteStage then fails inside Path.Combine.
    /// </summary>
    internal sealed class MsiUpgradePreparation : IDisposable
    {
        /// <summary>
        /// Read handle on the copied package, opened with FileShare.Read so that other writers are
        /// refused while it is held. Remove and Restore check the package again only when this
        /// handle is set.
        /// </summary>
        private FileStream recoveryLock;
        /// <summary>
        /// Holds one handle per folder, from the drive root down to the recovery folder. Each is
        /// opened without delete sharing, so those folders cannot be renamed or removed while the
        /// handles are held.
        /// </summary>
        private readonly List<SafeFileHandle> directoryLocks = new List<SafeFileHandle>();
        /// <summary>
        /// Stage journal, opened once by WriteStage and kept open until Dispose.
        /// </summary>
        private FileStream journal;
        /// <summary>
        /// Returns an installer state for a product code. Throughout the code, 5 is treated as
        /// installed and -1 as no longer known to Windows Installer.
        /// </summary>
        private readonly Func<string, int> queryState;
        /// <summary>
        /// Lists every product code registered under an upgrade code.
        /// </summary>
        private readonly Func<string, string[]> relatedProducts;
        /// <summary>
        /// Checks the installed files against a version after a restore.
        /// </summary>
        private readonly Func<Version, bool> payloadReady;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CreateFile")]
        private static extern SafeFileHandle CreateFile(
            string path,
            FileSystemRights access,
            FileShare share,
            IntPtr security,
            FileMode creation,
            uint flags,
            IntPtr template);

        [DllImport("msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiEnumRelatedProducts")]
        private static extern uint MsiEnumRelatedProducts(
            string upgradeCode,
            uint reserved,
            uint index,
            StringBuilder productCode);

        [DllImport("msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiQueryProductState")]
        private static extern int MsiQueryProductState(string productCode);

        [DllImport("msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiGetProductInfo")]
        private static extern uint MsiGetProductInfo(
            string productCode,
            string property,
            StringBuilder value,
            ref uint length);

        /// <summary>
        /// Null arguments fall back to the live Windows Installer calls and to
        /// InstalledPayloadIsReady. Prepare gets exactly these defaults through its object
        /// initializer.
        /// </summary>
        internal MsiUpgradePreparation(
            Func<string, int> queryState = null,
            Func<string, string[]> relatedProducts = null,
            Func<Version, bool> payloadReady = null)
        {
            this.queryState = queryState ?? MsiQueryProductState;
            this.relatedProducts = relatedProducts ?? EnumerateRelatedProducts;
            this.payloadReady = payloadReady ?? InstalledPayloadIsReady;
        }

        internal string ProductCode { get; private set; }
        internal string UpgradeCode { get; private set; }
        internal Version Version { get; private set; }
        internal string DirectoryPath { get; private set; }
        /// <summary>
        /// Fixed file name inside the per-run recovery folder, so it depends on DirectoryPath being
        /// set.
        /// </summary>
        internal string PackagePath
        {
            get { return Path.Combine(DirectoryPath, "previous.msi"); }
        }

        /// <summary>
        /// Set before the uninstall runs and never cleared, so a second Remove call throws even if
        /// the first one failed.
        /// </summary>
        internal bool RemovalStarted { get; private set; }
        internal bool Removed { get; private set; }
        internal bool RequiresReboot { get; private set; }

        /// <summary>
        /// Returns a prepared snapshot or throws. If a failure happens after the copy, the partial
        /// instance is disposed, but its folder and the copy stay on disk.
        /// </summary>
        internal static MsiUpgradePreparation Prepare(string upgradeCode, Version candidateVersion)
        {
            Guid upgrade;
            if (!Guid.TryParse(upgradeCode, out upgrade) || upgrade == Guid.Empty)
            {
                throw new InvalidDataException("Invalid MSI upgrade identity.");
            }

            // 39 characters hold a braced GUID (38 characters) plus the terminating null.
            StringBuilder related = new StringBuilder(39);
            // Index 0 must exist and must report state 5; every other state is rejected.
            if (MsiEnumRelatedProducts(upgrade.ToString("B"), 0, 0, related) != 0 ||
                MsiQueryProductState(related.ToString()) != 5)
            {
                throw new InvalidDataException("No exact installed related MSI.");
            }

            StringBuilder second = new StringBuilder(39);
            // Index 1 must report the end-of-list code 259, so exactly one product is registered
            // under the upgrade code. Any other result, including an error, is rejected.
            if (MsiEnumRelatedProducts(upgrade.ToString("B"), 0, 1, second) != 259)
            {
                throw new InvalidDataException("Multiple related products require manual recovery.");
            }

            string product = related.ToString();
            // VersionString from the installer registration is parsed as it stands, so a malformed
            // value throws from the Version constructor.
            Version installedVersion = new Version(ProductInfo(product, "VersionString"));
            // .519+ establishes the exact WinUI dependency-manager/bundle boundary preserved by this
            // same-family recovery. The snapshot still requires a signed source from that same family.
            if (installedVersion < new Version(0, 2, 519))
            {
                throw new InvalidDataException("Previous version is outside the verified WinUI recovery family.");
            }

            // InstallSource plus PackageName gives the cached copy that Windows Installer kept.
            // GetFullPath resolves any relative segments before the prefix check.
            string sourcePath = Path.GetFullPath(Path.Combine(ProductInfo(product, "InstallSource"), ProductInfo(product, "PackageName")));
            string cacheRoot = Path.GetFullPath(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Package Cache"));
            // Appending the separator stops a sibling such as "...\Package Cache2\x.msi" from
            // matching the prefix "...\Package Cache".
            if (!sourcePath.StartsWith(cacheRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Previous MSI is not in the protected Burn package cache.");
            }

            // The package is checked first in place, before anything is copied, and then again on
            // the copy below.
            VerifySignedPackage(sourcePath, product, upgrade.ToString("B"), candidateVersion);
            // A fresh GUID folder per run keeps snapshots from separate runs apart, and CreateNew
            // below fails if the file name already exists.
            string directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MultiroSpan",
                "SetupRecovery",
                Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            MsiUpgradePreparation snapshot = new MsiUpgradePreparation
            {
                ProductCode = product,
                UpgradeCode = upgrade.ToString("B"),
                DirectoryPath = directory
            };
            // Flush(true) forces the copy to disk before it is locked and checked.
            using (FileStream source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (FileStream destination = new FileStream(snapshot.PackagePath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                source.CopyTo(destination);
                destination.Flush(true);
            }

            try
            {
                // Order matters here. The folders are locked first, then the copy is opened
                // read-shared so it cannot be rewritten, and only then is it checked. This way the
                // file that passed the checks is the one kept for Restore.
                snapshot.LockRecoveryDirectories();
                snapshot.recoveryLock = new FileStream(snapshot.PackagePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                snapshot.Version = VerifySignedPackage(snapshot.PackagePath, product, snapshot.UpgradeCode, candidateVersion);
                snapshot.WriteStage("prepared");
            }
            catch
            {
                // Dispose only releases handles, and rethrowing keeps the original error for the
                // caller.
                snapshot.Dispose();
                throw;
            }

            return snapshot;
        }

        /// <summary>
        /// Uninstalls the previous product silently, naming the candidate as the upgrading product,
        /// and returns the installer exit code. For example, exit 0 while the product still reports
        /// state 5 returns 1603, whereas exit 3010 is passed through unchanged whatever the state.
        /// </summary>
        internal int Remove(Func<string, int> execute, string candidateProductCode)
        {
            Guid candidate;
            if (!Guid.TryParse(candidateProductCode, out candidate) || candidate == Guid.Empty)
            {
                throw new InvalidDataException("Invalid replacement MSI identity.");
            }

            if (RemovalStarted)
            {
                throw new InvalidOperationException("Previous MSI removal already requested.");
            }

            // Marked before the check below, so a failed check still counts as the single allowed
            // attempt.
            RemovalStarted = true;
            if (recoveryLock != null)
            {
                // Checks signature, identity and embedded media again. Passing Version as the
                // ceiling only requires the copy to be no newer than itself.
                VerifySignedPackage(PackagePath, ProductCode, UpgradeCode, Version);
            }
            WriteStage("removal_started");
            int result = execute("/x " + ProductCode + " UPGRADINGPRODUCTCODE=" + candidate.ToString("B") + " /qn /norestart");
            // Removal is judged by the product state, not by the exit code.
            Removed = queryState(ProductCode) == -1;
            // 3010 and 1641 are the installer's success codes that need a restart.
            RequiresReboot = result == 3010 || result == 1641;
            WriteStage(Removed ? "previous_removed" : "previous_retained");
            return result == 0 && !Removed ? 1603 : result;
        }

        /// <summary>
        /// Returns true only when the previous product is installed again and its files match the
        /// snapshot version. When it returns false, the journal says manual recovery is required
        /// and the copy stays in place.
        /// </summary>
        internal bool Restore(Func<string, int> execute, Action<string> log, string candidateProductCode)
        {
            if (recoveryLock != null)
            {
                VerifySignedPackage(PackagePath, ProductCode, UpgradeCode, Version);
            }

            WriteStage("recovery_started");
            // Any other related product that is still present blocks recovery, unless it is the
            // candidate itself, which is uninstalled first.
            foreach (string product in relatedProducts(UpgradeCode))
            {
                if (!string.Equals(product, ProductCode, StringComparison.OrdinalIgnoreCase) && queryState(product) != -1)
                {
                    Guid candidate;
                    // An unparsable candidate code also falls into this branch, so no unknown
                    // product is ever removed.
                    if (!Guid.TryParse(candidateProductCode, out candidate) || !string.Equals(product, candidate.ToString("B"), StringComparison.OrdinalIgnoreCase))
                    {
                        log("Recovery deferred: a different related MSI remains installed; recovery media retained.");
                        WriteStage("manual_recovery_required");
                        return false;
                    }

                    int removeResult = execute("/x " + candidate.ToString("B") + " UPGRADINGPRODUCTCODE=" + ProductCode + " /qn /norestart");
                    RequiresReboot = removeResult == 3010 || removeResult == 1641;
                    // Success needs an accepted exit code, where a restart code counts as
                    // accepted, and the candidate actually gone.
                    if ((removeResult != 0 && !RequiresReboot) || queryState(product) != -1)
                    {
                        WriteStage("manual_recovery_required");
                        return false;
                    }
                }
            }

            // If the previous product still reports installed, the same package runs as a full
            // reinstall of all features; otherwise it runs as a plain install.
            string repair = queryState(ProductCode) == 5 ? " REINSTALL=ALL REINSTALLMODE=omus" : string.Empty;
            int result = execute("/i \"" + PackagePath + "\"" + repair + " /qn /norestart");
            RequiresReboot = result == 3010 || result == 1641;
            // All three conditions must hold. A restart code counts as restored when the product
            // is installed and its files are ready.
            bool restored = (result == 0 || RequiresReboot) && queryState(ProductCode) == 5 && payloadReady(Version);
            WriteStage(restored ? "previous_restored" : "manual_recovery_required");
            return restored;
        }

        /// <summary>
        /// Final stage, written once the candidate has succeeded. The copy and the folder are left
        /// as they are.
        /// </summary>
        internal void MarkComplete() { WriteStage("candidate_complete"); }

        /// <summary>
        /// Rewrites the whole journal each time. The first call creates recovery.txt with
        /// CreateNew, and later calls overwrite from offset 0 while SetLength trims leftovers, so
        /// moving from removal_started to the shorter previous_removed leaves no trailing
        /// characters. Flush(true) pushes each stage to disk before the next installer step.
        /// </summary>
        private void WriteStage(string stage)
        {
            string text = "stage=" + stage +
                "\r\nproduct=" + ProductCode +
                "\r\nupgrade=" + UpgradeCode +
                "\r\npackage=previous.msi" +
                "\r\nrecovery=Run Windows Installer on previous.msi only after the failed candidate is removed.\r\n";
            if (journal == null)
            {
                // The owning process retains this handle until its final state transition.
                journal = new FileStream(Path.Combine(DirectoryPath, "recovery.txt"), FileMode.CreateNew, FileAccess.Write, FileShare.Read);
            }
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            journal.Position = 0;
            journal.Write(bytes, 0, bytes.Length);
            journal.SetLength(bytes.Length);
            journal.Flush(true);
        }

        internal static bool InstalledPayloadIsReady(Version expected)
        {
            // ProgramW6432 points at the 64-bit Program Files even from a 32-bit process, and the
            // special folder is the fallback when it is unset.
            string root = Path.Combine(Environment.GetEnvironmentVariable("ProgramW6432") ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "MultiroSpan", "App");
            foreach (string required in new[] { "MultiroSpan.exe", "MultiroSpan.pri", "Microsoft.ui.xaml.dll", "Microsoft.UI.Xaml.Phone.dll" })
            {
                if (!File.Exists(Path.Combine(root, required)) || new FileInfo(Path.Combine(root, required)).Length == 0)
                {
                    return false;
                }
            }
            FileVersionInfo version = FileVersionInfo.GetVersionInfo(Path.Combine(root, "MultiroSpan.exe"));
            return version.FileMajorPart == expected.Major &&
                version.FileMinorPart == expected.Minor &&
                version.FileBuildPart == expected.Build;
        }

        /// <summary>
        /// Runs the system msiexec with the given arguments and returns its exit code, or 1603 when
        /// no process was started.
        /// </summary>
        internal static int RunInstaller(string arguments)
        {
            // Callers that are already elevated start msiexec directly. Others go through the
            // shell with the runas verb, which needs UseShellExecute and raises an elevation
            // prompt.
            bool administrator = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            ProcessStartInfo info = new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe"),
                Arguments = arguments,
                UseShellExecute = !administrator,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            // Elevation is proven before invocation; never relaunch setup.exe with remaining MSI arguments.
            if (!administrator)
            {
                info.Verb = "runas";
            }

            using (Process process = Process.Start(info))
            {
                if (process == null) { return 1603; }
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Throws unless the MSI has a valid Authenticode signature from the same public key as
        /// this assembly, matches the given product and upgrade codes, has a version no higher than
        /// candidate and keeps every cabinet embedded. It returns the package's ProductVersion.
        /// </summary>
        private static Version VerifySignedPackage(string path, string product, string upgrade, Version candidate)
        {
            if (!File.Exists(path)) { throw new FileNotFoundException("Complete previous MSI recovery media is missing.", path); }
            string signedPath = typeof(MsiUpgradePreparation).Assembly.Location;
            // Single quotes are doubled, which is the PowerShell escape inside a literal string.
            // -EncodedCommand takes Base64 of UTF-16LE text, hence Encoding.Unicode.
            string script =
                "$ErrorActionPreference='Stop'; Import-Module Microsoft.PowerShell.Security; " +
                "$s=Get-AuthenticodeSignature -LiteralPath '" + path.Replace("'", "''") + "'; " +
                "$b=Get-AuthenticodeSignature -LiteralPath '" + signedPath.Replace("'", "''") + "'; " +
                "if($s.Status -ne 'Valid' -or $b.Status -ne 'Valid' -or $s.SignerCertificate.GetPublicKeyString() -ne $b.SignerCertificate.GetPublicKeyString()){exit 1}";
            // PSModulePath is pinned to the system modules folder, so Import-Module resolves the
            // in-box security module.
            using (Process signature = Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe"),
                Arguments = "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)),
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                EnvironmentVariables =
                {
                    ["PSModulePath"] = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\Modules")
                }
            }))
            {
                if (signature == null) { throw new InvalidDataException("Signature verification unavailable."); }
                signature.WaitForExit();
                if (signature.ExitCode != 0)
                {
                    throw new InvalidDataException("Previous MSI signature/publisher is not valid.");
                }
            }

            object installer = null, database = null;
            try
            {
                // Uses late-bound COM automation; OpenDatabase mode 0 opens the package read-only.
                installer = Activator.CreateInstance(Type.GetTypeFromProgID("WindowsInstaller.Installer", true));
                database = Call(installer, "OpenDatabase", path, 0);
                string packageProduct = Scalar(database, "SELECT `Value` FROM `Property` WHERE `Property`='ProductCode'");
                string packageUpgrade = Scalar(database, "SELECT `Value` FROM `Property` WHERE `Property`='UpgradeCode'");
                Version version;
                // Codes are compared case-insensitively, and a package newer than candidate is
                // refused.
                if (!string.Equals(packageProduct, product, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(packageUpgrade, upgrade, StringComparison.OrdinalIgnoreCase) ||
                    !Version.TryParse(Scalar(database, "SELECT `Value` FROM `Property` WHERE `Property`='ProductVersion'"), out version) ||
                    version.CompareTo(candidate) > 0)
                {
                    throw new InvalidDataException("Previous recovery MSI identity/version mismatch.");
                }

                // Every Media row must name a cabinet that starts with '#', meaning a stream
                // inside the package, and that stream must exist in _Streams. For "#data1.cab",
                // the lookup asks _Streams for "data1.cab". A row with no cabinet or with an
                // external one fails.
                object view = Call(database, "OpenView", "SELECT `Cabinet` FROM `Media`");
                try
                {
                    Call(view, "Execute");
                    int count = 0;
                    for (object record = Call(view, "Fetch"); record != null; record = Call(view, "Fetch"))
                    {
                        string cabinet;
                        // Each record is released as soon as its string has been read.
                        try { cabinet = (string)record.GetType().InvokeMember("StringData", System.Reflection.BindingFlags.GetProperty, null, record, new object[] { 1 }); }
                        finally { Marshal.FinalReleaseComObject(record); }
                        if (string.IsNullOrEmpty(cabinet) || cabinet[0] != '#' || Scalar(database, "SELECT `Name` FROM `_Streams` WHERE `Name`='" + cabinet.Substring(1).Replace("'", "''") + "'") != cabinet.Substring(1))
                        {
                            throw new InvalidDataException("Recovery MSI is missing an embedded cabinet or needs external media.");
                        }
                        count++;
                    }
                    // A package with no Media rows has no files to restore, so it is refused.
                    if (count == 0) { throw new InvalidDataException("Recovery MSI has no complete embedded media."); }
                }
                finally { Call(view, "Close"); Marshal.FinalReleaseComObject(view); }
                return version;
            }
            finally
            {
                if (database != null) { Marshal.FinalReleaseComObject(database); }
                if (installer != null) { Marshal.FinalReleaseComObject(installer); }
            }
        }

        /// <summary>
        /// Makes a late-bound member call on a COM automation object through reflection.
        /// </summary>
        private static object Call(object instance, string name, params object[] arguments)
        {
            return instance.GetType().InvokeMember(name, System.Reflection.BindingFlags.InvokeMethod, null, instance, arguments);
        }

        /// <summary>
        /// Returns the first column of the first row, or null when the query yields no row. The
        /// record and view are released even when a call throws.
        /// </summary>
        private static string Scalar(object database, string query)
        {
            object view = null, record = null;
            try
            {
                view = Call(database, "OpenView", query);
                Call(view, "Execute");
                record = Call(view, "Fetch");
                return record == null ? null : (string)record.GetType().InvokeMember("StringData", System.Reflection.BindingFlags.GetProperty, null, record, new object[] { 1 });
            }
            finally
            {
                if (record != null) { Marshal.FinalReleaseComObject(record); }
                if (view != null) { Call(view, "Close"); Marshal.FinalReleaseComObject(view); }
            }
        }

        private static string ProductInfo(string product, string property)
        {
            // 32767 characters is the buffer offered, and a zero return with an empty value is
            // still treated as missing.
            uint length = 32767;
            StringBuilder value = new StringBuilder((int)length);
            if (MsiGetProductInfo(product, property, value, ref length) != 0 || value.Length == 0)
            {
                throw new InvalidDataException("Previous MSI source metadata unavailable.");
            }

            return value.ToString();
        }

        /// <summary>
        /// Walks indexes from 0 until the end-of-list code 259. Any other nonzero result throws
        /// instead of returning a partial list.
        /// </summary>
        private static string[] EnumerateRelatedProducts(string upgrade)
        {
            List<string> products = new List<string>();
            for (uint index = 0; ; index++)
            {
                StringBuilder product = new StringBuilder(39);
                uint result = MsiEnumRelatedProducts(upgrade, 0, index, product);
                if (result == 259) { return products.ToArray(); }
                if (result != 0) { throw new InvalidDataException("Cannot enumerate installed related products."); }
                products.Add(product.ToString());
            }
        }

        // Handles are held on every recovery ancestor. Reparse points are also rejected.
        private void LockRecoveryDirectories()
        {
            // Walking Parent from the recovery folder pushes the leaf first, so popping visits the
            // drive root first and each folder is locked before its child.
            Stack<string> paths = new Stack<string>();
            for (DirectoryInfo current = new DirectoryInfo(DirectoryPath); current != null; current = current.Parent)
            {
                paths.Push(current.FullName);
            }

            while (paths.Count > 0)
            {
                string path = paths.Pop();
                // The reparse check runs before and after the handle opens. 0x02200000 combines
                // FILE_FLAG_BACKUP_SEMANTICS, which is needed to open a directory, with
                // FILE_FLAG_OPEN_REPARSE_POINT, so the handle lands on a link itself if one
                // appears. The second check catches a folder swapped for a link in between.
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidDataException("Recovery path contains a reparse point.");
                }
                SafeFileHandle handle = CreateFile(path, FileSystemRights.ReadAttributes, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, 0x02200000, IntPtr.Zero);
                if (handle.IsInvalid) { handle.Dispose(); throw new IOException("Cannot protect recovery directory identity."); }
                // Added before the second check, so Dispose still closes the handle if that check
                // throws.
                directoryLocks.Add(handle);
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidDataException("Recovery directory identity changed.");
                }
            }
        }

        /// <summary>
        /// Closes the journal, the package handle and every directory handle. The fields are
        /// cleared, so a second call does nothing more, and the recovery folder and its files are
        /// not deleted.
        /// </summary>
        public void Dispose()
        {
            if (journal != null) { journal.Dispose(); journal = null; }
            if (recoveryLock != null) { recoveryLock.Dispose(); recoveryLock = null; }
            foreach (SafeFileHandle handle in directoryLocks) { handle.Dispose(); }
            directoryLocks.Clear();
        }
    }
}
