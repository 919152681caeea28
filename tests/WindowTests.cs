/*
 * Exercises the main window in the test process: controls are found by visible text or accessible
 * name, buttons are clicked, and the status label and the files in a temporary project are
 * checked. A second test checks that each help tab's text box shows its matching embedded
 * document.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BribeTro.FreeHelper;
using Xunit;

namespace FreeHelper.Tests
{
    public class WindowTests
    {
        /// <summary>
        /// Depth-first search through nested controls that returns the first control of type T
        /// whose Text or AccessibleName equals text, or null when none does.
        /// </summary>
        private static T Find<T>(Control parent, string text) where T : Control
        {
            foreach (Control child in parent.Controls)
            {
                if (child is T match && (child.Text == text || child.AccessibleName == text)) return match;
                T found = Find<T>(child, text);
                if (found != null) return found;
            }
            return null;
        }

        [Fact]
        public void ButtonsRunTheInstallerOnTheTypedFolderAndShowEveryOutcome()
        {
            string project = Helper.NewFolder();
            string agents = Path.Combine(project, ".codex", "agents");
            using (MainForm form = new MainForm())
            {
                // Showing the form makes the buttons visible; PerformClick raises Click only on a
                // button that can be selected.
                form.Show();
                TextBox field = Find<TextBox>(form, "Project folder");
                Label status = Find<Label>(form, "Installation status");
                Button install = Find<Button>(form, "Install helper");

                // With the field still empty, install must only report the missing path, in colour
                // 150, 45, 36, and write nothing.
                install.PerformClick();
                Assert.Equal("Select an absolute path to an existing project folder.", status.Text);
                Assert.Equal(Color.FromArgb(150, 45, 36), status.ForeColor);
                Assert.Empty(Directory.GetFileSystemEntries(project));

                field.Text = project;
                install.PerformClick();
                Assert.StartsWith("Installed ", status.Text);
                Assert.Equal(CommandLineTests.EmbeddedRole(), File.ReadAllBytes(Path.Combine(agents, "grunt.toml")));
                Assert.True(File.Exists(Path.Combine(agents, CommandLineTests.OwnerFileName)));

                Find<Button>(form, "Remove helper").PerformClick();
                Assert.StartsWith("Removed the unchanged helper file", status.Text);
                // The agents folder itself remains, since GetFileSystemEntries on it succeeds and
                // finds it empty.
                Assert.Empty(Directory.GetFileSystemEntries(agents));

                Find<Button>(form, "Clear").PerformClick();
                Assert.Equal("", field.Text);
                Assert.Equal("Choose an existing project folder.", status.Text);
            }
        }

        [Fact]
        public void EachHelpTabShowsItsOwnDocument()
        {
            // tabs and documents pair up by index, and each tab page must hold exactly one TextBox
            // because Single throws otherwise.
            string[] tabs = { "Installer guide", "ZIP Start here", "ZIP Install", "ZIP Test", "ZIP Remove" };
            string[] documents = { "EXE-INSTALLER-HELP.md", "START-HERE.md", "INSTALL.md", "TEST-MY-HELPER.md", "UNINSTALL.md" };
            using (MainForm form = new MainForm())
            {
                for (int i = 0; i < tabs.Length; i++)
                {
                    TextBox text = Find<TabPage>(form, tabs[i]).Controls.OfType<TextBox>().Single();
                    using (Stream stream = typeof(MainForm).Assembly.GetManifestResourceStream("FreeHelper.Resources." + documents[i]))
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        // CR LF in the box becomes LF before comparing, so the text must match the
                        // resource apart from line endings.
                        Assert.Equal(reader.ReadToEnd(), text.Text.Replace("\r\n", "\n"));
                    }
                }
            }
        }
    }
}
