/*
 * Writes git hooks for a local checkout. It walks up from the site's base directory to find a .git
 * folder and makes sure its hooks folder exists. It then writes a post-merge and a post-checkout
 * shell script, each only when that file is missing, so existing hooks are left alone. Paths
 * inside the scripts are relative to the folder holding .git and are single-quoted for the shell.
 * Where the directory separator is '/', each new script is marked runnable with chmod.
 */
namespace Umbraco.Deploy.Cloud
{
    using System;
    using System.Diagnostics;
    using System.IO;

    internal class GitHelper
    {
        public static void CreateLocalGitHooks(string baseDirectory)
        {
            var gitDirectory = LocateGitDirectory(baseDirectory);
            // No repository was found up the tree, so no hooks or folders are created.
            if (string.IsNullOrEmpty(gitDirectory))
            {
                return;
            }

            var hooksDirectory = Path.Combine(gitDirectory, "hooks");
            if (!Directory.Exists(hooksDirectory))
            {
                Directory.CreateDirectory(hooksDirectory);
            }

            var postMergeFile = Path.Combine(gitDirectory, "hooks", "post-merge");
            var postCheckoutFile = Path.Combine(gitDirectory, "hooks", "post-checkout");

            // Where /.git is might not be in the websote folder eg: <root>/wwwroot/web.config VS <root>/.git
            var gitDirectoryParent = gitDirectory.Replace(".git", string.Empty);
            // Example: gitDirectory C:\repo\.git gives parent C:\repo\, and base directory
            // C:\repo\wwwroot\ becomes wwwroot\; when .git sits in the base folder itself, the
            // relative path is empty.
            var siteRelativePath = baseDirectory.Replace(gitDirectoryParent, string.Empty);

            if (!File.Exists(postMergeFile))
            {
                // With the example above, this gives wwwroot/data/deploy, lower-cased; the hook
                // writes an empty line to that file after every merge.
                var deployFile = siteRelativePath.Replace("\\", "/").ToLowerInvariant() + "data/deploy";

                File.WriteAllLines(postMergeFile, new[]
                {
                    "#!/bin/sh",
                    "echo > " + ShellQuote(deployFile)
                });
                SetRunBit(postMergeFile);
            }

            if (!File.Exists(postCheckoutFile))
            {
                // These remove umbraco.config and reset the branch marker folder
                var branchMarkerFolder = siteRelativePath.Replace("\\", "/") + "App_Data/courier/branch";
                var umbracoConfigFile = siteRelativePath.Replace("\\", "/") + "App_Data/umbraco.config";

                // The script acts only when git passes 1 as the third argument, meaning a branch
                // checkout. It deletes umbraco.config, empties the branch marker folder and writes
                // a file named after the branch; sed swaps the first slash for a dash, so
                // feature/x becomes feature-x.
                File.WriteAllLines(postCheckoutFile, new[]
                {
                    "#!/bin/sh",
                    "prevHEAD=$1",
                    "newHEAD=$2",
                    "checkoutType=$3",
                    string.Empty,
                    "if [ $checkoutType -eq 1 ]",
                    "then",
                    "\tBRANCH=$(git rev-parse --abbrev-ref HEAD)",
                    "\tBRANCH=$(echo \"$BRANCH\" | sed 's#/#-#')",
                    "\tmkdir -p " + ShellQuote(branchMarkerFolder),
                    "\trm -f " + ShellQuote(umbracoConfigFile),
                    "\trm -rf " + ShellQuote(branchMarkerFolder) + "/*",
                    "\techo '' > " + ShellQuote(branchMarkerFolder) + "/\"$BRANCH\"",
                    "fi",
                    string.Empty,
                });
                SetRunBit(postCheckoutFile);
            }
        }

        /// <summary>
        /// Recurses upward one directory at a time. It gives up with an empty string when the
        /// current directory has no parent or its parent is the drive root, so .git folders
        /// directly under the root are not checked. Example: C:\repo\site\bin checks bin, then
        /// site, then stops.
        /// </summary>
        public static string LocateGitDirectory(string currentDirectory)
        {
            var gitDirectory = Path.Combine(currentDirectory, ".git");
            if (Directory.Exists(gitDirectory))
            {
                return gitDirectory;
            }

            var parent = new DirectoryInfo(currentDirectory);
            if (parent.Parent == null || parent.Parent == parent.Root)
            {
                return string.Empty;
            }

            return LocateGitDirectory(parent.Parent.FullName);
        }

        /// <summary>
        /// Git runs a hook only when it has the run bit, where files have one (not on Windows).
        /// </summary>
        private static void SetRunBit(string file)
        {
            if (Path.DirectorySeparatorChar == '/')
                Process.Start(new ProcessStartInfo("chmod", "+x " + ShellQuote(file)) { UseShellExecute = false }).WaitForExit();
        }

        /// <summary>
        /// Wraps the value in single quotes and turns each embedded quote into close-quote, escaped
        /// quote, reopen; for example, it's becomes 'it'\''s'.
        /// </summary>
        private static string ShellQuote(string value)
        {
            return "'" + value.Replace("'", "'\\''") + "'";
        }
    }
}
