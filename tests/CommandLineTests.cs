/*
 * Drives the built program's command-line modes end to end and checks exit codes, console text and
 * the files left on disk. Each test starts the executable as a separate process through
 * Helper.Run, mostly against a fresh temporary folder from Helper.NewFolder, so tests share no
 * state. The install and uninstall tests compare written files with the role bytes from
 * EmbeddedRole and with a SHA-256 line in the owner record. Several tests run a mode twice to
 * check that the second run either confirms or refuses without changing what the first run left.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BribeTro.FreeHelper;
using Xunit;

namespace FreeHelper.Tests
{
    public class CommandLineTests
    {
        /// <summary>
        /// Name of the record file kept beside the role in .codex/agents; the window tests reuse it
        /// to check the same pair of files.
        /// </summary>
        internal const string OwnerFileName = ".free-ai-coding-helper-owner.txt";

        /// <summary>
        /// Returns the exact bytes of the role resource compiled into the program's assembly, which
        /// the installed grunt.toml must equal byte for byte.
        /// </summary>
        internal static byte[] EmbeddedRole()
        {
            using (Stream stream = typeof(MainForm).Assembly.GetManifestResourceStream("FreeHelper.Resources.grunt.toml"))
            using (MemoryStream memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        [Fact]
        public void HelpPrintsUsageAndUnknownArgumentsExitTwo()
        {
            // With --help alone the program must exit 0 and print the usage line on standard
            // output.
            Helper.Result help = Helper.Run("--help");
            Assert.Equal(0, help.Code);
            Assert.Contains("Usage: --install|--uninstall --project", help.Output);

            // A bare path without the --project flag does not match the usage, so the program must
            // exit 2 and report on standard error.
            Helper.Result unknown = Helper.Run("--install", "/tmp");
            Assert.Equal(2, unknown.Code);
            Assert.Contains("Invalid arguments.", unknown.Error);
        }

        [Fact]
        public void ValidateProjectAcceptsAnExistingFolderAndRefusesTheRest()
        {
            string root = Helper.NewFolder();
            string home = Directory.CreateDirectory(Path.Combine(root, "home")).FullName;
            // Creating codex-home/inner and taking its Parent gives a configuration home that
            // already holds a subfolder, which the refused list uses as a destination.
            string codexHome = Directory.CreateDirectory(Path.Combine(root, "codex-home", "inner")).Parent.FullName;
            string project = Directory.CreateDirectory(Path.Combine(root, "project")).FullName;
            // Names and values alternate for Helper.Run, so both home variables point into the
            // temporary root instead of the real user folders.
            string[] environment = { "HOME", home, "CODEX_HOME", codexHome };

            Helper.Result accepted = Helper.Run(environment, "--validate-project", project);
            Assert.Equal(0, accepted.Code);
            Assert.Contains("Project destination is acceptable: " + project, accepted.Output);

            string link = Path.Combine(root, "link");
            // The ln tool makes a symbolic link to the accepted project, and WaitForExit ensures
            // the link exists before it is validated.
            Process.Start("ln", "-s \"" + project + "\" \"" + link + "\"").WaitForExit();
            // Each entry must give code 3: a relative path, a missing folder, the filesystem root,
            // the home folder itself, a folder inside the configuration home, and the link even
            // though its target was accepted.
            string[] refused = { "relative/project", Path.Combine(root, "missing"), "/", home, Path.Combine(codexHome, "inner"), link };
            foreach (string path in refused)
            {
                Helper.Result result = Helper.Run(environment, "--validate-project", path);
                Assert.Equal(3, result.Code);
                Assert.StartsWith("REFUSED:", result.Error);
            }
            // Validation only checks a path, so neither the project nor the home folder may gain
            // any entry.
            Assert.Empty(Directory.GetFileSystemEntries(project));
            Assert.Empty(Directory.GetFileSystemEntries(home));
        }

        [Fact]
        public void RenderPreviewWritesANewPngAndRefusesAnExistingOne()
        {
            string root = Helper.NewFolder();
            string output = Path.Combine(root, "preview.png");
            // The file does not exist yet; a successful run must write a 900 by 760 image that
            // Bitmap can load.
            Helper.Result result = Helper.Run("--render-preview", output);
            Assert.True(result.Code == 0, result.Error);
            using (Bitmap bitmap = new Bitmap(output))
            {
                Assert.Equal(new Size(900, 760), bitmap.Size);
            }

            // The first output's bytes are kept so the refused second run can be shown to leave
            // the file unchanged.
            byte[] before = File.ReadAllBytes(output);
            Helper.Result again = Helper.Run("--render-preview", output);
            Assert.Equal(6, again.Code);
            Assert.Contains("PREVIEW ERROR", again.Error);
            Assert.Equal(before, File.ReadAllBytes(output));

            // A path whose parent folder does not exist is refused with the same code 6 as an
            // existing file.
            Helper.Result noParent = Helper.Run("--render-preview", Path.Combine(root, "missing", "preview.png"));
            Assert.Equal(6, noParent.Code);
            Assert.Contains("PREVIEW ERROR", noParent.Error);
        }

        [Fact]
        public void InstallWritesTheRoleAndItsRecordAndConfirmsASecondRun()
        {
            string project = Helper.NewFolder();
            Helper.Result result = Helper.Run("--install", "--project", project);
            Assert.True(result.Code == 0, result.Error);
            Assert.StartsWith("Installed ", result.Output);

            string agents = Path.Combine(project, ".codex", "agents");
            byte[] role = File.ReadAllBytes(Path.Combine(agents, "grunt.toml"));
            Assert.Equal(EmbeddedRole(), role);
            // The expected hash is the SHA-256 of the installed role in lower-case hex, two digits
            // per byte, so 32 bytes give 64 characters; the record must hold it as a sha256= line
            // ending in a newline.
            string hash;
            using (SHA256 sha = SHA256.Create())
            {
                hash = string.Concat(sha.ComputeHash(role).Select(b => b.ToString("x2")));
            }
            Assert.Contains("sha256=" + hash + "\n", File.ReadAllText(Path.Combine(agents, OwnerFileName)));

            // Running install again on an untouched pair must succeed and report it as already
            // installed.
            Helper.Result again = Helper.Run("--install", "--project", project);
            Assert.Equal(0, again.Code);
            Assert.Contains("Already installed and unchanged.", again.Output);
        }

        [Fact]
        public void InstallRefusesADifferentRoleFileAndAChangedRecord()
        {
            // A grunt.toml with other content and no owner record must make install exit 4 and
            // stay exactly as it was.
            string foreign = Helper.NewFolder();
            string foreignRole = Path.Combine(Directory.CreateDirectory(Path.Combine(foreign, ".codex", "agents")).FullName, "grunt.toml");
            File.WriteAllText(foreignRole, "name = \"mine\"\n");
            Helper.Result refused = Helper.Run("--install", "--project", foreign);
            Assert.Equal(4, refused.Code);
            Assert.Equal("name = \"mine\"\n", File.ReadAllText(foreignRole));

            string project = Helper.NewFolder();
            Assert.Equal(0, Helper.Run("--install", "--project", project).Code);
            string owner = Path.Combine(project, ".codex", "agents", OwnerFileName);
            // Appending a line makes the record differ from what install wrote, so a later install
            // must exit 4 and keep the edited record.
            File.AppendAllText(owner, "edited\n");
            Helper.Result changed = Helper.Run("--install", "--project", project);
            Assert.Equal(4, changed.Code);
            Assert.EndsWith("edited\n", File.ReadAllText(owner));
        }

        [Fact]
        public void UninstallRemovesOnlyAnUnchangedOwnedPair()
        {
            string project = Helper.NewFolder();
            string agents = Path.Combine(project, ".codex", "agents");
            // Uninstall on a project with no .codex folder still exits 0 and reports that nothing
            // changed.
            Helper.Result nothing = Helper.Run("--uninstall", "--project", project);
            Assert.Equal(0, nothing.Code);
            Assert.Contains("No helper files were present; nothing changed.", nothing.Output);

            Assert.Equal(0, Helper.Run("--install", "--project", project).Code);
            // An unrelated file in the same folder must survive removal; afterwards it is the only
            // entry, so the role and record are both gone while the folder stays.
            File.WriteAllText(Path.Combine(agents, "other.toml"), "name = \"other\"\n");
            Helper.Result removed = Helper.Run("--uninstall", "--project", project);
            Assert.True(removed.Code == 0, removed.Error);
            Assert.Contains("Removed the unchanged helper file", removed.Output);
            Assert.Equal(new[] { Path.Combine(agents, "other.toml") }, Directory.GetFileSystemEntries(agents));

            Assert.Equal(0, Helper.Run("--install", "--project", project).Code);
            // Editing the role after a fresh install breaks its match with the recorded hash, so
            // uninstall must exit 4 and keep both files.
            File.AppendAllText(Path.Combine(agents, "grunt.toml"), "# edited\n");
            Helper.Result edited = Helper.Run("--uninstall", "--project", project);
            Assert.Equal(4, edited.Code);
            Assert.True(File.Exists(Path.Combine(agents, "grunt.toml")) && File.Exists(Path.Combine(agents, OwnerFileName)));
        }
    }
}
