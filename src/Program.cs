/*
 * Main replaces the installed MSI product with a candidate package, with a way back if that fails.
 * It checks its four arguments and snapshots the product found under the upgrade code. It removes
 * that product, then installs the candidate silently. On success it journals completion; otherwise
 * it asks the snapshot to restore the previous product.
 */
using System;
using System.IO;

namespace ObvaTro.Setup.Bootstrapper
{
    internal static class Program
    {
        internal static int Main(string[] args)
        {
            Version candidateVersion;
            if (args.Length != 4 || !Version.TryParse(args[1], out candidateVersion))
            {
                Console.Error.WriteLine("Usage: setup.exe <upgrade-code> <candidate-version> <candidate-product-code> <candidate.msi>");
                // A wrong argument count or an unparsable version ends here with 1639, before any
                // snapshot or installer run.
                return 1639;
            }

            try
            {
                using (MsiUpgradePreparation previous = MsiUpgradePreparation.Prepare(args[0], candidateVersion))
                {
                    int result = previous.Remove(MsiUpgradePreparation.RunInstaller, args[2]);
                    if (previous.Removed)
                    {
                        result = MsiUpgradePreparation.RunInstaller("/i \"" + Path.GetFullPath(args[3]) + "\" /qn /norestart");
                        // 0, 3010 (reboot required) and 1641 (reboot started) all count as a
                        // successful candidate install.
                        if (result == 0 || result == 3010 || result == 1641)
                        {
                            previous.MarkComplete();
                            // A clean 0 becomes 3010 when the earlier removal needed a reboot, so
                            // the caller still learns a restart is due.
                            return result == 0 && previous.RequiresReboot ? 3010 : result;
                        }
                    }

                    previous.Restore(MsiUpgradePreparation.RunInstaller, Console.Error.WriteLine, args[2]);
                    // Reaching this line with a success code means the upgrade as a whole did not
                    // complete, so 1603 is reported rather than a misleading success.
                    return result == 0 || result == 3010 || result == 1641 ? 1603 : result;
                }
            }
            catch (Exception exception) when (exception is InvalidDataException || exception is IOException)
            {
                // Identity or file problems from the preparation steps are printed and reported as
                // 1603 instead of escaping Main.
                Console.Error.WriteLine(exception.Message);
                return 1603;
            }
        }
    }
}
