/*
 * Parses the command line of a setup helper, passes each subcommand to a preparation or installer
 * routine, and prints the result as a single status token on standard output. Subcommands are
 * matched in order by exact argument count and flag position. Anything unmatched falls through to
 * the install path, which needs at least three flag/value pairs. Exit code 0 means success, 2 a
 * usage error, and 1 a failure whose message goes to standard error.
 */
using Port.Prepare;
using System.IO.Compression;

internal class Program
{
    private static int Main(string[] args)
    {
        try
        {
            // Flags are positional: validate-xap needs exactly three arguments with --xap second,
            // so reordered or extra arguments fall through to the usage check.
            if (args.Length == 3 && args[0] == "validate-xap" && args[1] == "--xap")
            {
                PackageIdentity identity = PreparationEngine.ValidateXap(args[2]);
                // The version and SHA-256 come from the returned identity; any exception from
                // ValidateXap is diagnosed by the filtered catch below.
                Console.WriteLine($"XAP_VALID version={identity.SupportedVersion} sha256={identity.XapSha256}");
                return 0;
            }
            if (args.Length == 3 && args[0] == "verify-installed" && args[1] == "--directory")
            {
                Port.SetupHelper.InstallerEngine.Verify(args[2]);
                Console.WriteLine("INSTALL_VERIFIED");
                return 0;
            }
            if (args.Length == 3 && args[0] == "rollback" && args[1] == "--destination")
            {
                Port.SetupHelper.InstallerEngine.Rollback(args[2]);
                Console.WriteLine("INSTALL_ROLLED_BACK");
                return 0;
            }

            if (args.Length == 3 && args[0] == "finalize" && args[1] == "--destination")
            {
                Port.SetupHelper.InstallerEngine.FinalizeInstall(args[2]);
                Console.WriteLine("INSTALL_FINALIZED");
                return 0;
            }
            // The enabled value must be exactly true or false; anything else, such as True, skips
            // this branch and reaches the usage message.
            if (args.Length == 5 && args[0] == "set-initial-flashing" && args[1] == "--enabled" && args[2] is "true" or "false" && args[3] == "--save-dir")
            {
                Port.SetupHelper.InstallerEngine.SetInitialFlashing(args[2] == "true", args[4]);
                Console.WriteLine("FIRST_START_FLASHING_SET");
                return 0;
            }
            if (args.Length == 5 && args[0] == "validate-art" && args[1] == "--kind" &&
                args[3] == "--source")
            {
                Console.WriteLine("ART_VALID " + Port.SetupHelper.OptionalArt.ValidateSource(args[2], args[4]));
                return 0;
            }
            // Accepts the bare command or one --steam-root pair, passing null to Find when the
            // pair is absent; art not found still exits with 0.
            if ((args.Length == 1 || (args.Length == 3 && args[1] == "--steam-root")) && args[0] == "find-steam-art")
            {
                string? artSource = Port.SetupHelper.SteamArtLocator.Find(args.Length == 3 ? args[2] : null);
                Console.WriteLine(artSource is null ? "STEAM_ART_NOT_FOUND" : "STEAM_ART_FOUND " + artSource);
                return 0;
            }
            // Install arguments are the command plus flag/value pairs, so the count must be odd;
            // seven is the minimum, as in install plus --destination, --payload and --xap, each
            // with a value.
            if (args.Length < 7 || args[0] != "install" || args.Length % 2 != 1)
            {
                Console.Error.WriteLine("Usage: Port.SetupHelper validate-xap --xap <file.xap> | validate-art --kind i-maed-steam|i-maed-360|time-viking-360 --source <path> | find-steam-art [--steam-root <dir>] | verify-installed --directory <install> | rollback|finalize --destination <install> | set-initial-flashing --enabled true|false --save-dir <dir> | install --destination <dir> --payload <dir> --xap <file.xap> [--normal keep|none|steam|360 --normal-source <path>] [--viking keep|none|360 --viking-source <path>]");
                return 2;
            }

            var options = new Dictionary<string, string>(StringComparer.Ordinal);
            // Steps over pairs from index 1, so args[index] is a flag and args[index + 1] its
            // value; the odd-length check guarantees that second index exists.
            for (int index = 1; index < args.Length; index += 2)
            {
                if (!options.TryAdd(args[index], args[index + 1]))
                    throw new ArgumentException("Duplicate setup option.");
            }
            // Fails on a missing required flag or any flag outside the allowed set, so a mistyped
            // flag is rejected.
            if (!new[] { "--destination", "--payload", "--xap" }.All(options.ContainsKey) ||
                options.Keys.Except(new[] { "--destination", "--payload", "--xap", "--normal", "--normal-source",
                    "--viking", "--viking-source", "--cancel-file" }).Any())
            {
                throw new ArgumentException("Invalid setup options.");
            }
            options.TryGetValue("--normal-source", out string? normalSource);
            options.TryGetValue("--viking-source", out string? vikingSource);
            // An empty source value is treated the same as an absent one.
            if (normalSource == "")
                normalSource = null;
            if (vikingSource == "")
                vikingSource = null;
            // Art modes that are not given default to keep.
            var artOptions = new Port.SetupHelper.ArtOptions(
                options.GetValueOrDefault("--normal", "keep"), normalSource,
                options.GetValueOrDefault("--viking", "keep"), vikingSource);
            Port.SetupHelper.InstallerEngine.Install(options["--destination"], options["--payload"], options["--xap"], artOptions,
                options.GetValueOrDefault("--cancel-file"));
            Console.WriteLine("INSTALL_COMMITTED");
            return 0;
        }
        catch (Exception) when (args.Length == 3 && args[0] == "validate-xap" && File.Exists(args[2]))
        {
            string diagnostic = "XAP_VALIDATION_FAILED: The XAP could not be read.";
            try
            {
                using ZipArchive source = ZipFile.OpenRead(args[2]);
                int entries = source.Entries.Count;
                // Sums the uncompressed entry lengths. When both the entry count and the total
                // size equal the fixed values, the package looks like the supported one, yet its
                // bytes did not validate.
                long totalLength = source.Entries.Sum(entry => entry.Length);
                diagnostic = entries == 127 && totalLength == 76993533 ? "XAP_VALIDATION_FAILED: This package resembles the supported version but its bytes differ; it may be damaged or modified." : "XAP_VALIDATION_FAILED: This is a readable XAP, but its version is unsupported.";
            }
            catch (InvalidDataException)
            {
                diagnostic = "XAP_VALIDATION_FAILED: The XAP archive is corrupted or incomplete.";
            }
            catch (IOException)
            {
                diagnostic = "XAP_VALIDATION_FAILED: The XAP could not be read.";
            }
            Console.Error.WriteLine(diagnostic);
            return 1;
        }
        catch (Exception exception)
        {
            // Art validation failures get their own prefix; every other failure, install included,
            // reports SETUP_FAILED with the exception type name.
            string prefix = args.Length > 0 && args[0] == "validate-art" ? "ART_VALIDATION_FAILED" : "SETUP_FAILED";
            Console.Error.WriteLine($"{prefix} {exception.GetType().Name}: {exception.Message}");
            return 1;
        }
    }
}
