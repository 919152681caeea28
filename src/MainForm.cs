/*
 * Builds the helper's only window: a header, a project-folder bar, tabbed read-only help pages
 * loaded from embedded resources, and a footer with install and remove buttons beside a status
 * line. The folder text box is the shared state: browsing writes it, clearing empties it, and both
 * footer actions read it when clicked. Each action passes the text through Safety.ValidateProject
 * before calling Installer. The returned message, or any exception's message, is written to the
 * status label.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace BribeTro.FreeHelper {
    internal sealed class MainForm : Form {
        /// <summary>
        /// Read only when an action runs, so typed and browsed paths go through the same
        /// validation.
        /// </summary>
        private readonly TextBox projectPath;
        /// <summary>
        /// Shows the idle prompt, the string returned by an install or removal, or an error message
        /// in red.
        /// </summary>
        private readonly Label status;
        public MainForm() {
            Text="Free AI Coding Helper — 1.0.0";
            MinimumSize=new Size(900,650);
            Size=new Size(1040,760);
            StartPosition=FormStartPosition.CenterScreen;
            Font=new Font("Segoe UI",10f,FontStyle.Regular,GraphicsUnit.Point);
            BackColor=Color.FromArgb(247,246,242);

            var header=new Panel{Dock=DockStyle.Top,Height=142,Padding=new Padding(28,20,28,14),BackColor=Color.FromArgb(23,22,20)};
            var title=new Label{Text="Free AI Coding Helper",AutoSize=true,ForeColor=Color.White,Font=new Font("Segoe UI",22f,FontStyle.Bold),Location=new Point(28,16)};
            var subtitle=new Label{Text="Install the grunt worker in one project folder only. Codex must already be installed.",AutoSize=true,ForeColor=Color.FromArgb(225,222,216),Font=new Font("Segoe UI",10f),Location=new Point(31,65)};
            var version=new Label{Text="VERSION 1.0.0",AutoSize=true,ForeColor=Color.FromArgb(213,184,117),Font=new Font("Segoe UI",9f,FontStyle.Bold),Location=new Point(31,98)};
            header.Controls.Add(title);
            header.Controls.Add(subtitle);
            header.Controls.Add(version);

            var projectBar=new Panel{Dock=DockStyle.Top,Width=1040,Height=114,Padding=new Padding(28,14,28,10),BackColor=Color.White};
            var projectLabel=new Label{Text="Existing project folder",AutoSize=true,Font=new Font("Segoe UI",10f,FontStyle.Bold),Location=new Point(28,12),TabIndex=0};
            // Anchored left and right so it widens with the form while the browse and clear
            // buttons stay pinned to the right edge.
            projectPath=new TextBox{Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right,Location=new Point(28,40),Width=745,Height=30,Font=new Font("Segoe UI",10f),AccessibleName="Project folder",TabIndex=1};
            var browse=new Button{Text="Browse…",Location=new Point(786,39),Width=110,Height=32,Anchor=AnchorStyles.Top|AnchorStyles.Right,FlatStyle=FlatStyle.System,TabIndex=2};
            var clear=new Button{Text="Clear",Location=new Point(905,39),Width=72,Height=32,Anchor=AnchorStyles.Top|AnchorStyles.Right,FlatStyle=FlatStyle.System,TabIndex=3};
            var hint=new Label{Text="Project-scoped, offline, no administrator rights or Node.js runtime required.",AutoSize=true,ForeColor=Color.FromArgb(95,92,86),Font=new Font("Segoe UI",9f),Location=new Point(30,78)};
            browse.Click+=BrowseProject;
            // The lambda reads status, which is only assigned further down; this works because the
            // handler runs on a click, after the constructor has finished.
            clear.Click+=(sender,args)=>{
                projectPath.Clear();
                status.Text="Choose an existing project folder.";
                projectPath.Focus();
            };
            projectBar.Controls.Add(projectLabel);
            projectBar.Controls.Add(projectPath);
            projectBar.Controls.Add(browse);
            projectBar.Controls.Add(clear);
            projectBar.Controls.Add(hint);

            var tabs=new TabControl{Dock=DockStyle.Fill,Padding=new Point(14,5),Font=new Font("Segoe UI",9f),TabIndex=4};
            // Tabs appear in the order they are added. A resource name that does not match the
            // manifest yields a tab showing the notice instead of an exception.
            AddHelpTab(tabs,"Installer guide","FreeHelper.Resources.EXE-INSTALLER-HELP.md");
            AddHelpTab(tabs,"ZIP Start here","FreeHelper.Resources.START-HERE.md");
            AddHelpTab(tabs,"ZIP Install","FreeHelper.Resources.INSTALL.md");
            AddHelpTab(tabs,"ZIP Test","FreeHelper.Resources.TEST-MY-HELPER.md");
            AddHelpTab(tabs,"ZIP Remove","FreeHelper.Resources.UNINSTALL.md");

            var footer=new Panel{Dock=DockStyle.Bottom,Width=1040,Height=92,Padding=new Padding(28,12,28,12),BackColor=Color.White};
            status=new Label{Text="Choose an existing project folder.",AutoSize=false,Location=new Point(28,10),Width=670,Height=54,ForeColor=Color.FromArgb(82,79,74),Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right,AccessibleName="Installation status"};
            var install=new Button{Text="Install helper",Location=new Point(710,17),Width=132,Height=42,Anchor=AnchorStyles.Top|AnchorStyles.Right,FlatStyle=FlatStyle.System,TabIndex=0};
            var remove=new Button{Text="Remove helper",Location=new Point(851,17),Width=132,Height=42,Anchor=AnchorStyles.Top|AnchorStyles.Right,FlatStyle=FlatStyle.System,TabIndex=1};
            install.Click+=(sender,args)=>RunAction(true);
            remove.Click+=(sender,args)=>RunAction(false);
            footer.Controls.Add(status);
            footer.Controls.Add(install);
            footer.Controls.Add(remove);

            // WinForms docks the last-added control first, so the header claims the top edge, the
            // project bar sits below it, the footer takes the bottom, and the fill-docked tabs get
            // what remains. Reordering these calls changes the layout.
            Controls.Add(tabs);
            Controls.Add(footer);
            Controls.Add(projectBar);
            Controls.Add(header);
        }
        /// <summary>
        /// Reads the resource synchronously during construction and places it in a fill-docked,
        /// read-only, word-wrapped text box on a new page.
        /// </summary>
        private void AddHelpTab(TabControl tabs,string title,string resource) {
            var page=new TabPage(title);
            var text=new TextBox{
                Dock=DockStyle.Fill,ReadOnly=true,Multiline=true,BorderStyle=BorderStyle.None,
                BackColor=Color.White,ForeColor=Color.FromArgb(50,48,44),Font=new Font("Segoe UI",10f),
                WordWrap=true,ScrollBars=ScrollBars.Vertical,Text=HelpResource.Read(resource)
            };
            page.Controls.Add(text);
            tabs.TabPages.Add(page);
        }
        private void BrowseProject(object sender,EventArgs args) {
            using(var dialog=new FolderBrowserDialog()) {
                dialog.Description="Choose an existing project folder. The helper does not install to your global Codex profile.";
                dialog.ShowNewFolderButton=false;
                // Preselects the current path only when it names an existing directory; otherwise
                // the dialog opens at its default location.
                if(Directory.Exists(projectPath.Text)) dialog.SelectedPath=projectPath.Text;
                // Cancelling leaves the typed path unchanged.
                if(dialog.ShowDialog(this)==DialogResult.OK) projectPath.Text=dialog.SelectedPath;
            }
        }
        private void RunAction(bool install) {
            try {
                // Validation runs before either installer call, so a rejected path throws before
                // any installation or removal is attempted.
                string project=Safety.ValidateProject(projectPath.Text);
                status.ForeColor=Color.FromArgb(50,48,44);
                status.Text=install?Installer.Install(project):Installer.Uninstall(project);
            } catch(Exception ex) {
                status.ForeColor=Color.FromArgb(150,45,36);
                status.Text=ex.Message;
            }
        }
    }
}
