/*
 * Installs or removes one embedded agent definition, .codex/agents/grunt.toml, in a chosen project
 * folder, alongside an ownership record that holds the file's SHA-256. It can also only validate a
 * folder, or render a PNG snapshot of the main window. Main dispatches on exact argument patterns;
 * install, uninstall and validate first pass the folder through Safety.ValidateProject, which
 * normalizes it, refuses drive roots, the profile root, the codex home and system trees, and
 * rejects reparse points on every path component. Installer compares any existing bytes with the
 * embedded resource and the expected record before it acts, writes through a temporary file and a
 * move, and deletes only through VerifiedDeleteFile, which rereads the contents under an exclusive
 * handle. Exit codes are 0 for success, 2 for bad arguments, 3 and 4 for refusals, 5 for IO or
 * access errors and 6 for anything else.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

namespace BribeTro.FreeHelper
{
    /// <summary>
    /// Each branch matches exact argument counts and flag positions; with no arguments at all the
    /// interactive window runs instead.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Windows Forms expects a single-threaded apartment on the thread that creates its
        /// windows.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // Help is printed only when --help is the sole argument, matched ordinally and so
            // case-sensitively.
            if (args.Length == 1 && string.Equals(args[0], "--help", StringComparison.Ordinal))
            {
                Console.WriteLine("Free AI Coding Helper Installer 1.0.0");
                Console.WriteLine("Usage: --install|--uninstall --project <absolute-existing-project-folder>");
                Console.WriteLine("       --validate-project <absolute-existing-project-folder> (check only; writes nothing)");
                Console.WriteLine("The installer changes only .codex/agents/grunt.toml and its ownership manifest in that project.");
                return 0;
            }
            // The flag order is fixed: three arguments such as "--install --project C:\work\app",
            // with --project always second.
            if (args.Length == 3 && (args[0] == "--install" || args[0] == "--uninstall") && args[1] == "--project")
            {
                try
                {
                    // The normalized path returned here, not the raw argument, is the one the
                    // installer works on.
                    string project = Safety.ValidateProject(args[2]);
                    string message = args[0] == "--install" ? Installer.Install(project) : Installer.Uninstall(project);
                    Console.WriteLine(message);
                    return 0;
                }
                catch (SafetyException ex)
                {
                    // Each SafetyException supplies its own exit code: 3 for refused paths, 4 for
                    // occupied or changed files.
                    Console.Error.WriteLine("REFUSED: " + ex.Message);
                    return ex.ExitCode;
                }
                catch (IOException ex)
                {
                    Console.Error.WriteLine("IO ERROR: " + ex.Message);
                    // IO and access failures share code 5; the general catch comes last so it only
                    // sees exceptions the earlier clauses did not match.
                    return 5;
                }
                catch (UnauthorizedAccessException ex)
                {
                    Console.Error.WriteLine("ACCESS ERROR: " + ex.Message);
                    return 5;
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("ERROR: " + ex.Message);
                    return 6;
                }
            }
            // Runs the same checks as install and uninstall but never calls Installer, so nothing
            // in the project is created or changed.
            if (args.Length == 2 && args[0] == "--validate-project")
            {
                try
                {
                    string project = Safety.ValidateProject(args[1]);
                    Console.WriteLine("Project destination is acceptable: " + project);
                    return 0;
                }
                catch (SafetyException ex)
                {
                    Console.Error.WriteLine("REFUSED: " + ex.Message);
                    return ex.ExitCode;
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("ERROR: " + ex.Message);
                    return 6;
                }
            }
            // This mode is not listed in the help text. Its output path is resolved against the
            // current folder, so unlike project paths it may be relative.
            if (args.Length == 2 && args[0] == "--render-preview")
            {
                try
                {
                    string output = Path.GetFullPath(args[1]);
                    string parent = Path.GetDirectoryName(output);
                    if (string.IsNullOrEmpty(parent) || !Directory.Exists(parent))
                    {
                        throw new SafetyException("Preview parent folder must already exist.", 3);
                    }
                    Safety.EnsureNoReparsePath(parent);
                    // An existing output is refused here, and FileMode.CreateNew below also fails
                    // if a file appears between this check and the write.
                    if (File.Exists(output) || Directory.Exists(output))
                    {
                        throw new SafetyException("Preview output already exists.", 4);
                    }
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    using (MainForm form = new MainForm())
                    using (Bitmap bitmap = new Bitmap(900, 760))
                    {
                        form.Size = new Size(900, 760);
                        form.StartPosition = FormStartPosition.Manual;
                        // Placing the form far off-screen keeps the window out of sight; Show
                        // followed by DoEvents lets it lay out and paint before DrawToBitmap
                        // copies it.
                        form.Location = new Point(-3000, -3000);
                        form.Show();
                        Application.DoEvents();
                        form.DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
                        form.Close();
                        using (FileStream stream = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                            bitmap.Save(stream, ImageFormat.Png);
                            // Flush(true) pushes the PNG through to disk before the method reports
                            // success with 0.
                            stream.Flush(true);
                        }
                    }
                    return 0;
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("PREVIEW ERROR: " + ex.Message);
                    return 6;
                }
            }
            // Any argument combination not matched above, including right flags in the wrong
            // positions, ends here with exit code 2.
            if (args.Length != 0)
            {
                Console.Error.WriteLine("Invalid arguments. Use --help, --validate-project <path>, or --install/--uninstall --project <path>.");
                return 2;
            }
            // With no arguments the window runs until closed, and Main returns 0 once
            // Application.Run returns.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
            return 0;
        }
    }

    /// <summary>
    /// Carries the process exit code that Main returns when a safety check refuses an operation.
    /// </summary>
    internal sealed class SafetyException : Exception
    {
        public int ExitCode { get; private set; }
        public SafetyException(string message, int exitCode) : base(message)
        {
            ExitCode = exitCode;
        }
    }

    /// <summary>
    /// Path checks shared by Main and Installer. Every comparison goes through Normalize first, so
    /// trailing separators and relative segments do not affect the outcome.
    /// </summary>
    internal static class Safety
    {
        /// <summary>
        /// Comparisons ignore case, matching how Windows paths usually resolve; C:\Work and c:\work
        /// count as the same folder.
        /// </summary>
        private static readonly StringComparison PathComparison = StringComparison.OrdinalIgnoreCase;

        public static string ValidateProject(string input)
        {
            // Relative paths are refused rather than resolved against the current folder. Windows
            // counts "C:proj", "C:" and "\proj" as rooted though they resolve against the current
            // folder or drive, so there a path must start with a drive and a separator, or with two
            // separators.
            if (string.IsNullOrWhiteSpace(input) || !Path.IsPathRooted(input)
                || (Path.DirectorySeparatorChar == '\\' && !Regex.IsMatch(input, @"^([A-Za-z]:[\\/]|[\\/]{2})")))
            {
                throw new SafetyException("Select an absolute path to an existing project folder.", 3);
            }
            // Normalize can throw on illegal characters or malformed paths; every such failure
            // becomes exit code 3 instead of escaping.
            string full;
            try
            {
                full = Normalize(input);
            }
            catch
            {
                throw new SafetyException("The selected project path is invalid.", 3);
            }
            // Normalize keeps the root's trailing separator, so "D:\" and "D:\\" both compare
            // equal to the root "D:\" and are refused.
            string root = Normalize(Path.GetPathRoot(full));
            if (Same(full, root))
            {
                throw new SafetyException("A drive or volume root is not a project folder.", 3);
            }
            if (!Directory.Exists(full))
            {
                throw new SafetyException("The selected project folder must already exist.", 3);
            }
            // Checked after existence so that each component of the folder is really on disk when
            // its attributes are read.
            EnsureNoReparsePath(full);
            // Only the profile folder itself is refused here; its subfolders pass unless a
            // protected tree below contains them.
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrWhiteSpace(profile) && Same(full, Normalize(profile)))
            {
                throw new SafetyException("The user-profile root cannot be selected as a project.", 3);
            }
            // CODEX_HOME overrides the default profile\.codex location; when it is empty or
            // whitespace the default takes its place.
            string defaultHome = string.IsNullOrWhiteSpace(profile) ? null : Path.Combine(profile, ".codex");
            string configuredHome = Environment.GetEnvironmentVariable("CODEX_HOME");
            if (string.IsNullOrWhiteSpace(configuredHome))
            {
                configuredHome = defaultHome;
            }
            if (!string.IsNullOrWhiteSpace(configuredHome))
            {
                // A relative CODEX_HOME stops validation outright rather than being skipped or
                // resolved against the current folder.
                if (!Path.IsPathRooted(configuredHome))
                {
                    throw new SafetyException("CODEX_HOME must be an absolute path.", 3);
                }
                string codexHome = Normalize(configuredHome);
                if (SameOrBelow(full, codexHome))
                {
                    throw new SafetyException("Codex home and its contents are not project destinations.", 3);
                }
            }
            // The default .codex under the profile stays protected even when CODEX_HOME points
            // somewhere else.
            if (!string.IsNullOrWhiteSpace(profile) && SameOrBelow(full, Normalize(Path.Combine(profile, ".codex"))))
            {
                throw new SafetyException("The user's .codex configuration and its contents are not project destinations.", 3);
            }
            // Each special folder that resolves to an empty string on this system is skipped
            // inside RejectProtectedTree.
            RejectProtectedTree(full, Environment.SpecialFolder.ApplicationData, "application-data");
            RejectProtectedTree(full, Environment.SpecialFolder.LocalApplicationData, "local-application-data");
            RejectProtectedTree(full, Environment.SpecialFolder.CommonApplicationData, "shared application-data");
            RejectProtectedTree(full, Environment.SpecialFolder.Windows, "Windows system");
            RejectProtectedTree(full, Environment.SpecialFolder.ProgramFiles, "Program Files");
            RejectProtectedTree(full, Environment.SpecialFolder.ProgramFilesX86, "Program Files (x86)");
            return full;
        }

        /// <summary>
        /// Throws with exit code 3 when the project equals the special folder or lies anywhere
        /// beneath it.
        /// </summary>
        private static void RejectProtectedTree(string project, Environment.SpecialFolder folder, string label)
        {
            string protectedRoot = Environment.GetFolderPath(folder);
            if (!string.IsNullOrWhiteSpace(protectedRoot) && SameOrBelow(project, Normalize(protectedRoot)))
            {
                throw new SafetyException("The " + label + " tree is not a project destination.", 3);
            }
        }

        /// <summary>
        /// Walks from the root through each component and checks every prefix. For C:\work\app it
        /// checks C:\, then C:\work, then C:\work\app. Components that do not exist yet pass, so
        /// the method also works for files about to be created.
        /// </summary>
        public static void EnsureNoReparsePath(string path)
        {
            string target = Normalize(path);
            string root = Path.GetPathRoot(target);
            if (string.IsNullOrEmpty(root))
            {
                throw new SafetyException("Path has no filesystem root.", 3);
            }
            string cursor = root;
            string remainder = target.Substring(root.Length);
            // Both separator kinds are split on and empty entries dropped, so doubled separators
            // add no extra checks.
            string[] parts = remainder.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            CheckReparse(cursor);
            foreach (string part in parts)
            {
                cursor = Path.Combine(cursor, part);
                CheckReparse(cursor);
            }
        }

        /// <summary>
        /// Only not-found errors are ignored; an access-denied error while reading attributes still
        /// propagates to the caller.
        /// </summary>
        private static void CheckReparse(string path)
        {
            try
            {
                FileAttributes attributes = File.GetAttributes(path);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw new SafetyException("Reparse points and junctions are not allowed in the selected path: " + path, 3);
                }
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }

        /// <summary>
        /// Returns the full path with trailing separators removed, except that a root keeps its
        /// own: "C:\work\app\" becomes "C:\work\app", while "C:\" stays "C:\".
        /// </summary>
        public static string Normalize(string path)
        {
            string full = Path.GetFullPath(path);
            string root = Path.GetPathRoot(full);
            if (string.Equals(full, root, PathComparison))
            {
                return root;
            }
            return full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        public static bool Same(string first, string second)
        {
            return string.Equals(Normalize(first), Normalize(second), PathComparison);
        }

        /// <summary>
        /// True when candidate equals protectedRoot or lies below it. The prefix ends in a
        /// separator, so for C:\Program Files the folder C:\Program FilesX does not match while
        /// C:\Program Files\X does. A root such as C:\ already ends in a separator and is not given
        /// a second one.
        /// </summary>
        public static bool SameOrBelow(string candidate, string protectedRoot)
        {
            string c = Normalize(candidate);
            string p = Normalize(protectedRoot);
            if (Same(c, p)) return true;
            string prefix = p.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                ? p
                : p + Path.DirectorySeparatorChar;
            return c.StartsWith(prefix, PathComparison);
        }
    }

    /// <summary>
    /// The static fields initialize on first use. A missing resource then throws from the
    /// initializer, the runtime wraps it in a type-initialization exception, and Main's general
    /// catch reports exit code 6.
    /// </summary>
    internal static class Installer
    {
        private static readonly byte[] RoleBytes = ReadResource("FreeHelper.Resources.grunt.toml");
        /// <summary>
        /// Lowercase hex digest of the embedded role file, written into the ownership record below.
        /// </summary>
        private static readonly string RoleHash = Hash(RoleBytes);
        /// <summary>
        /// Expected ownership record, byte for byte. Any difference, including another version line
        /// or another hash, means the installed files are treated as not owned.
        /// </summary>
        private static readonly byte[] OwnerBytes = Encoding.UTF8.GetBytes(
            "BribeTro Free AI Coding Helper ownership record\n" +
            "schema=1\nproduct=free-ai-coding-helper\nversion=1.0.0\nrole=.codex/agents/grunt.toml\nsha256=" + RoleHash + "\n");
        private const string OwnerFileName = ".free-ai-coding-helper-owner.txt";

        private static byte[] ReadResource(string name)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("Required embedded resource is missing: " + name);
                }
                using (MemoryStream memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    return memory.ToArray();
                }
            }
        }

        /// <summary>
        /// Produces the digest as lowercase two-digit hex, 64 characters for SHA-256.
        /// </summary>
        private static string Hash(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] digest = sha.ComputeHash(bytes);
                StringBuilder builder = new StringBuilder(digest.Length * 2);
                foreach (byte b in digest)
                {
                    builder.Append(b.ToString("x2"));
                }
                return builder.ToString();
            }
        }

        /// <summary>
        /// Different lengths return false at once. For equal lengths every byte pair is XORed into
        /// one accumulator, so the loop never stops early and any differing byte leaves it nonzero.
        /// </summary>
        private static bool SameBytes(byte[] first, byte[] second)
        {
            if (first.Length != second.Length)
            {
                return false;
            }
            int difference = 0;
            for (int i = 0; i < first.Length; i++)
            {
                difference |= first[i] ^ second[i];
            }
            return difference == 0;
        }

        /// <summary>
        /// The order is fixed and other methods index into it: 0 is .codex, 1 is agents, 2 is
        /// grunt.toml and 3 is the ownership record.
        /// </summary>
        private static string[] Paths(string project)
        {
            string codex = Path.Combine(project, ".codex");
            string agents = Path.Combine(codex, "agents");
            return new[]
            {
                codex,
                agents,
                Path.Combine(agents, "grunt.toml"),
                Path.Combine(agents, OwnerFileName)
            };
        }

        /// <summary>
        /// Rejects reparse points on the project and on all four managed paths, then refuses
        /// layouts where a folder path holds a file or a file path holds a folder. All refusals
        /// here use exit code 4.
        /// </summary>
        private static void CheckDestinations(string project)
        {
            Safety.EnsureNoReparsePath(project);
            string[] paths = Paths(project);
            for (int i = 0; i < paths.Length; i++)
            {
                Safety.EnsureNoReparsePath(paths[i]);
            }
            if (File.Exists(paths[0]) || File.Exists(paths[1]))
            {
                throw new SafetyException("A required .codex or agents directory path is occupied by a file.", 4);
            }
            if (Directory.Exists(paths[2]) || Directory.Exists(paths[3]))
            {
                throw new SafetyException("A managed file path is occupied by a directory.", 4);
            }
        }

        /// <summary>
        /// The outcome depends on which files exist. With a record present, the record and the role
        /// file must both match exactly, and then nothing is written. With no record but a role
        /// file, an identical file is left unowned and a different one is refused. Only when
        /// neither exists are the folders created and both files written.
        /// </summary>
        public static string Install(string project)
        {
            string[] paths = Paths(project);
            CheckDestinations(project);
            bool ownerExists = File.Exists(paths[3]);
            bool roleExists = File.Exists(paths[2]);
            if (ownerExists)
            {
                // The record is capped at 1024 bytes, so an oversized file is refused before it is
                // compared.
                byte[] owner = ReadBounded(paths[3], 1024, "ownership record");
                if (!SameBytes(owner, OwnerBytes))
                {
                    throw new SafetyException("The ownership record is unknown or changed; nothing was overwritten.", 4);
                }
                if (!roleExists)
                {
                    throw new SafetyException("The owned helper file is missing; refusing to recreate it automatically.", 4);
                }
                // Allowing one byte past RoleBytes.Length lets a file exactly one byte longer be
                // read and then fail the length check in SameBytes; anything longer is refused by
                // ReadBounded itself.
                byte[] existing = ReadBounded(paths[2], RoleBytes.Length + 1, "agent file");
                if (!SameBytes(existing, RoleBytes))
                {
                    throw new SafetyException("The owned agent file was edited; nothing was overwritten.", 4);
                }
                return "Already installed and unchanged.";
            }
            if (roleExists)
            {
                byte[] existing = ReadBounded(paths[2], RoleBytes.Length + 1, "agent file");
                if (SameBytes(existing, RoleBytes))
                {
                    return "The identical agent file already exists; it was left unowned and unchanged.";
                }
                throw new SafetyException("A different grunt.toml already exists; back it up and review it before installing.", 4);
            }
            // CreateDirectory does nothing for folders that already exist, so reruns reach this
            // point without error.
            Directory.CreateDirectory(paths[0]);
            Directory.CreateDirectory(paths[1]);
            // Checked again after creation, so a reparse point or file that appeared meanwhile
            // stops the install before anything is written.
            CheckDestinations(project);
            bool roleCreated = false;
            try
            {
                // The role file is written before the record, so an ownership record is never
                // created ahead of the file it describes.
                WriteNewAtomic(paths[2], RoleBytes);
                roleCreated = true;
                WriteNewAtomic(paths[3], OwnerBytes);
                return "Installed Free AI Coding Helper 1.0.0 in the selected project.";
            }
            catch
            {
                // When the role file was written but no record exists, it is removed only if its
                // bytes still equal RoleBytes; the rethrow then keeps the original exception.
                if (roleCreated && !File.Exists(paths[3]))
                {
                    DeleteIfSame(paths[2], RoleBytes);
                }
                throw;
            }
        }

        /// <summary>
        /// Removes the two files only when both exist and both match exactly; every other
        /// combination except "neither present" refuses and preserves them.
        /// </summary>
        public static string Uninstall(string project)
        {
            string[] paths = Paths(project);
            CheckDestinations(project);
            bool ownerExists = File.Exists(paths[3]);
            bool roleExists = File.Exists(paths[2]);
            if (!ownerExists && !roleExists)
            {
                return "No helper files were present; nothing changed.";
            }
            if (!ownerExists)
            {
                throw new SafetyException("This helper file has no recognized ownership record; it was preserved.", 4);
            }
            byte[] owner = ReadBounded(paths[3], 1024, "ownership record");
            if (!SameBytes(owner, OwnerBytes))
            {
                throw new SafetyException("The ownership record is unknown or changed; nothing was removed.", 4);
            }
            if (!roleExists)
            {
                throw new SafetyException("The owned agent file is missing; the ownership record was preserved.", 4);
            }
            byte[] role = ReadBounded(paths[2], RoleBytes.Length + 1, "agent file");
            if (!SameBytes(role, RoleBytes))
            {
                throw new SafetyException("The agent file was edited; it and the ownership record were preserved.", 4);
            }
            // The layout is checked once more right before the exclusive handles are opened.
            CheckDestinations(project);
            // Both handles are opened with no sharing, so while they are held the contents cannot
            // change and are reread and compared again.
            using (VerifiedDeleteFile roleHandle = VerifiedDeleteFile.Open(paths[2], RoleBytes.Length + 1, "agent file"))
            using (VerifiedDeleteFile ownerHandle = VerifiedDeleteFile.Open(paths[3], OwnerBytes.Length + 1, "ownership record"))
            {
                byte[] lockedRole = roleHandle.ReadBytes();
                if (!SameBytes(lockedRole, RoleBytes))
                {
                    throw new SafetyException("The agent file changed during removal; it was preserved.", 4);
                }
                byte[] lockedOwner = ownerHandle.ReadBytes();
                if (!SameBytes(lockedOwner, OwnerBytes))
                {
                    throw new SafetyException("The ownership record changed during removal; it was preserved.", 4);
                }
                // Marking sets delete-on-close; the files vanish only when the using blocks
                // dispose the handles. When the record cannot be marked, the role file's mark is
                // cancelled, so either both go or neither does.
                if (!roleHandle.MarkForDeletion())
                {
                    throw new IOException("Windows could not mark the verified agent file for deletion (error " + Marshal.GetLastWin32Error() + ").");
                }
                if (!ownerHandle.MarkForDeletion())
                {
                    // The Win32 error is captured before CancelDeletion, which can overwrite the
                    // thread's last error.
                    int error = Marshal.GetLastWin32Error();
                    roleHandle.CancelDeletion();
                    throw new IOException("Windows could not mark the verified ownership record for deletion (error " + error + ").");
                }
            }
            return "Removed the unchanged helper file installed by this tool. Other project files were left alone.";
        }

        /// <summary>
        /// Checks the reported length first, then counts the bytes actually read, so a file that
        /// grows while being read is also refused. The buffer never exceeds maxBytes + 1, or 512
        /// bytes for larger limits.
        /// </summary>
        private static byte[] ReadBounded(string path, int maxBytes, string label)
        {
            Safety.EnsureNoReparsePath(path);
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Length > maxBytes)
                {
                    throw new SafetyException("The " + label + " is too large or malformed; it was preserved.", 4);
                }
                using (MemoryStream output = new MemoryStream())
                {
                    byte[] buffer = new byte[Math.Min(512, maxBytes + 1)];
                    int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        if (output.Length + read > maxBytes)
                        {
                            throw new SafetyException("The " + label + " changed or is too large; it was preserved.", 4);
                        }
                        output.Write(buffer, 0, read);
                    }
                    return output.ToArray();
                }
            }
        }

        /// <summary>
        /// Writes to a randomly named temporary file in the destination's own folder using
        /// CreateNew, then moves it into place. File.Move fails when the destination exists, so an
        /// existing file is never overwritten.
        /// </summary>
        private static void WriteNewAtomic(string destination, byte[] contents)
        {
            string parent = Path.GetDirectoryName(destination);
            Safety.EnsureNoReparsePath(parent);
            string temporary = Path.Combine(parent, ".free-ai-helper-" + Guid.NewGuid().ToString("N") + ".tmp");
            bool temporaryExists = false;
            try
            {
                // temporaryExists is true from the moment the temporary file exists until
                // File.Move succeeds. While it is true, the finally block tries to remove the
                // leftover.
                using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    temporaryExists = true;
                    stream.Write(contents, 0, contents.Length);
                    stream.Flush(true);
                }
                // Both paths are checked again between writing and moving, so a reparse point
                // inserted meanwhile stops the move.
                Safety.EnsureNoReparsePath(temporary);
                Safety.EnsureNoReparsePath(parent);
                File.Move(temporary, destination);
                temporaryExists = false;
            }
            finally
            {
                // Cleanup runs for a failed write or a failed move, but not after the move
                // succeeded.
                if (temporaryExists)
                {
                    DeleteIfPrefix(temporary, contents);
                }
            }
        }

        /// <summary>
        /// Deletes the temporary file only when its bytes form a non-empty prefix of expected,
        /// which is what a partial write leaves behind. Every failure is swallowed so that the
        /// caller's original exception is the one that propagates.
        /// </summary>
        private static void DeleteIfPrefix(string path, byte[] expected)
        {
            try
            {
                using (VerifiedDeleteFile handle = VerifiedDeleteFile.Open(path, expected.Length, "temporary file"))
                {
                    byte[] bytes = handle.ReadBytes();
                    // An empty file or one longer than expected is left in place, since it cannot
                    // be a partial copy of these contents.
                    if (bytes.Length == 0 || bytes.Length > expected.Length)
                    {
                        return;
                    }
                    for (int i = 0; i < bytes.Length; i++)
                    {
                        if (bytes[i] != expected[i])
                        {
                            return;
                        }
                    }
                    handle.MarkForDeletion();
                }
            }
            catch { }
        }

        /// <summary>
        /// Best-effort removal of the newly written role file, only when its locked contents equal
        /// expected; any failure is swallowed so Install's rethrow is not replaced.
        /// </summary>
        private static void DeleteIfSame(string path, byte[] expected)
        {
            try
            {
                using (VerifiedDeleteFile handle = VerifiedDeleteFile.Open(path, expected.Length, "newly installed agent file"))
                {
                    if (SameBytes(handle.ReadBytes(), expected))
                    {
                        handle.MarkForDeletion();
                    }
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Holds one exclusive handle with read and delete access. Callers Open it, ReadBytes to
    /// verify, then MarkForDeletion or CancelDeletion; the file is actually removed when Dispose
    /// closes the handle.
    /// </summary>
    internal sealed class VerifiedDeleteFile : IDisposable
    {
        /// <summary>
        /// Information-class values passed to the Win32 file-information calls, one for the
        /// attribute-and-tag query and one for the delete disposition.
        /// </summary>
        private const int FileAttributeTagInfoClass = 9;
        private const int FileDispositionInfoClass = 4;
        private const uint GenericRead = 0x80000000;
        private const uint DeleteAccess = 0x00010000;
        private const uint OpenExisting = 3;
        /// <summary>
        /// Opening with the reparse-point flag gives a handle to a link itself rather than its
        /// target, so the attribute check below can see and refuse it.
        /// </summary>
        private const uint FileFlagOpenReparsePoint = 0x00200000;
        private const uint FileAttributeNormal = 0x00000080;
        private const uint FileAttributeDirectory = 0x00000010;
        private const uint FileAttributeReparsePoint = 0x00000400;
        private readonly FileStream stream;

        /// <summary>
        /// Sequential layout mirrors the Win32 attribute-and-tag structure that
        /// GetFileInformationByHandleEx fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FileAttributeTagInfo
        {
            public uint FileAttributes;
            public uint ReparseTag;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct FileDispositionInfo
        {
            /// <summary>
            /// A single byte, matching the one-byte boolean in the Win32 disposition structure; 1
            /// requests deletion on close and 0 cancels it.
            /// </summary>
            public byte DeleteFile;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFile(
            string fileName,
            uint desiredAccess,
            uint shareMode,
            IntPtr securityAttributes,
            uint creationDisposition,
            uint flagsAndAttributes,
            IntPtr templateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandleEx(
            SafeFileHandle file,
            int informationClass,
            out FileAttributeTagInfo information,
            uint bufferSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetFileInformationByHandle(
            SafeFileHandle file,
            int informationClass,
            ref FileDispositionInfo information,
            uint bufferSize);

        private VerifiedDeleteFile(FileStream fileStream)
        {
            stream = fileStream;
        }

        /// <summary>
        /// After the path check, the file is opened with share mode 0, then the open handle's own
        /// attributes are inspected. This closes the gap between checking a path and opening it,
        /// because a swap made in between shows up on the handle.
        /// </summary>
        public static VerifiedDeleteFile Open(string path, int maxBytes, string label)
        {
            Safety.EnsureNoReparsePath(path);
            SafeFileHandle handle = CreateFile(
                path,
                GenericRead | DeleteAccess,
                0,
                IntPtr.Zero,
                OpenExisting,
                FileFlagOpenReparsePoint | FileAttributeNormal,
                IntPtr.Zero);
            // The error code is read before Dispose, which could otherwise replace it.
            if (handle == null || handle.IsInvalid)
            {
                int error = Marshal.GetLastWin32Error();
                if (handle != null)
                {
                    handle.Dispose();
                }
                throw new IOException("Could not open the " + label + " exclusively for verified removal (Windows error " + error + ").");
            }
            try
            {
                FileAttributeTagInfo information;
                if (!GetFileInformationByHandleEx(handle, FileAttributeTagInfoClass, out information, (uint)Marshal.SizeOf(typeof(FileAttributeTagInfo))))
                {
                    throw new IOException("Could not inspect the " + label + " handle (Windows error " + Marshal.GetLastWin32Error() + ").");
                }
                // Rejects both reparse points and folders using the attributes of the open handle.
                if ((information.FileAttributes & FileAttributeReparsePoint) != 0 || (information.FileAttributes & FileAttributeDirectory) != 0)
                {
                    throw new SafetyException("The " + label + " is a reparse point or directory and was preserved.", 4);
                }
                // The FileStream takes over the handle; disposing the stream closes it.
                FileStream fileStream = new FileStream(handle, FileAccess.Read, 4096, false);
                if (fileStream.Length > maxBytes)
                {
                    fileStream.Dispose();
                    throw new SafetyException("The " + label + " is too large or malformed; it was preserved.", 4);
                }
                return new VerifiedDeleteFile(fileStream);
            }
            catch
            {
                if (!handle.IsClosed)
                {
                    handle.Dispose();
                }
                throw;
            }
        }

        /// <summary>
        /// Rewinds and reads the whole locked file, throwing if more bytes arrive than the stream
        /// reported as its length.
        /// </summary>
        public byte[] ReadBytes()
        {
            stream.Position = 0;
            using (MemoryStream output = new MemoryStream())
            {
                byte[] buffer = new byte[512];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (output.Length + read > stream.Length)
                    {
                        throw new IOException("File changed while reading its locked handle.");
                    }
                    output.Write(buffer, 0, read);
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// Returns the Win32 success flag; on failure the caller reads Marshal.GetLastWin32Error
        /// for the cause.
        /// </summary>
        public bool MarkForDeletion()
        {
            FileDispositionInfo disposition = new FileDispositionInfo { DeleteFile = 1 };
            return SetFileInformationByHandle(stream.SafeFileHandle, FileDispositionInfoClass, ref disposition, (uint)Marshal.SizeOf(typeof(FileDispositionInfo)));
        }

        public bool CancelDeletion()
        {
            FileDispositionInfo disposition = new FileDispositionInfo { DeleteFile = 0 };
            return SetFileInformationByHandle(stream.SafeFileHandle, FileDispositionInfoClass, ref disposition, (uint)Marshal.SizeOf(typeof(FileDispositionInfo)));
        }

        /// <summary>
        /// Closing the stream closes the handle, and a file marked for deletion is removed at this
        /// point.
        /// </summary>
        public void Dispose()
        {
            stream.Dispose();
        }
    }
}
