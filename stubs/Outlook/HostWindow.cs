// Stand-in for Outlook's main window (part of the stand-in Outlook, stubs/Outlook): the add-in's
// ribbon buttons and menu, and a plain view of the mailbox's folders and items. Starts the add-in
// from inside the message loop (Shown) and shuts it down when closed.
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using NetOffice.OfficeApi;
using NetOffice.OutlookApi;

namespace OutlookStandIn
{
    public class HostWindow : Form
    {
        readonly Host m_host;
        readonly MenuStrip m_menu;
        readonly TabControl m_ribbon;
        readonly TreeView m_folders;
        readonly ListView m_items;
        readonly ToolStripStatusLabel m_status;

        public HostWindow(Host host)
        {
            m_host = host;
            Name = "outlookWindow";
            Text = "Outlook (stand-in) - " + host.Application.Session.CurrentProfileName;
            ClientSize = new Size(900, 560);
            StartPosition = FormStartPosition.CenterScreen;

            m_menu = new MenuStrip { Name = "menuBar", Dock = DockStyle.Top };
            m_ribbon = new TabControl { Name = "ribbon", Dock = DockStyle.Top, Height = 96 };
            var split = new SplitContainer { Name = "mailboxView", Dock = DockStyle.Fill };
            m_folders = new TreeView { Name = "folderTree", Dock = DockStyle.Fill, HideSelection = false };
            m_items = new ListView { Name = "itemList", Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
            split.Panel1.Controls.Add(m_folders);
            split.Panel2.Controls.Add(m_items);
            var statusBar = new StatusStrip { Name = "statusBar" };
            m_status = new ToolStripStatusLabel { Name = "statusText", Text = "Mailbox: " + host.Application.Mailbox.Path };
            statusBar.Items.Add(m_status);

            // Fill docks first, then the top bars from the bottom up.
            Controls.Add(split);
            Controls.Add(m_ribbon);
            Controls.Add(m_menu);
            Controls.Add(statusBar);
            MainMenuStrip = m_menu;

            BuildFolderTree();
            m_folders.AfterSelect += (s, e) => ShowItems();
            RebuildMenu();

            host.RibbonInvalidated += (s, e) => Queue(RibbonChanged);
            host.MenuBar.Changed += (s, e) => Queue(MenuChanged);
            host.Application.Mailbox.Saved += (s, e) => Queue(MailboxChanged);

            Load += (s, e) => split.SplitterDistance = 260;
            Shown += OnShown;
            FormClosing += OnClosing;
            FormClosed += (s, e) => System.Windows.Forms.Application.Exit();
        }

        const int RibbonChanged = 1, MenuChanged = 2, MailboxChanged = 4;
        int m_pending;

        /// <summary>
        /// Notes a change (from any thread) and has the window's thread repaint soon, once however many
        /// changes come in meanwhile.
        /// </summary>
        void Queue(int what)
        {
            int old;
            do
            {
                old = m_pending;
                if ((old & what) != 0) return;
            } while (Interlocked.CompareExchange(ref m_pending, old | what, old) != old);
            if (old != 0 || !IsHandleCreated || IsDisposed) return;   // a flush is already on its way, or Shown does it
            try { BeginInvoke(new Action(Flush)); }
            catch (InvalidOperationException) { }
        }

        void Flush()
        {
            int what = Interlocked.Exchange(ref m_pending, 0);
            if (IsDisposed) return;
            if ((what & RibbonChanged) != 0) RefreshRibbon();
            if ((what & MenuChanged) != 0) RebuildMenu();
            if ((what & MailboxChanged) != 0) ShowItems();
        }

        void OnShown(object sender, EventArgs e)
        {
            try
            {
                m_host.Connect();
                BuildRibbon();
                m_host.StartupComplete();
                Status("Add-in started.");
            }
            catch (Exception ex)
            {
                Status("The add-in failed to start: " + ex.Message);
                Console.Error.WriteLine("Outlook (stand-in): the add-in failed to start: " + ex);
            }
            Interlocked.Exchange(ref m_pending, RibbonChanged | MenuChanged);
            Flush();
        }

        void OnClosing(object sender, FormClosingEventArgs e)
        {
            try { m_host.Shutdown(); }
            catch (Exception ex) { Console.Error.WriteLine("Outlook (stand-in): the add-in failed to shut down: " + ex); }
        }

        void Status(string text)
        {
            m_status.Text = text + "   Mailbox: " + m_host.Application.Mailbox.Path;
        }

        // ---- ribbon ----------------------------------------------------------------------

        void BuildRibbon()
        {
            m_ribbon.TabPages.Clear();
            foreach (var tabGroup in m_host.RibbonButtons.GroupBy(b => b.TabLabel ?? "Add-Ins"))
            {
                var page = new TabPage(tabGroup.Key) { Name = "tab_" + tabGroup.Key };
                var groups = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
                foreach (var group in tabGroup.GroupBy(b => b.GroupId ?? ""))
                {
                    var box = new GroupBox { Name = string.IsNullOrEmpty(group.Key) ? "group" : group.Key, Text = group.First().GroupLabel ?? "" };
                    var row = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Location = new Point(6, 18) };
                    foreach (var b in group)
                    {
                        var id = b.Id;
                        var button = new Button { Name = id, Text = b.Label, AutoSize = true, Tag = b };
                        button.Click += (s, e) => ClickRibbon(id);
                        row.Controls.Add(button);
                    }
                    box.Controls.Add(row);
                    groups.Controls.Add(box);
                }
                page.Controls.Add(groups);
                m_ribbon.TabPages.Add(page);
            }
        }

        void ClickRibbon(string id)
        {
            try { m_host.ClickRibbonButton(id); }
            catch (Exception ex) { Status("Ribbon " + id + ": " + ex.Message); Console.Error.WriteLine(ex); }
        }

        /// <summary>Re-reads visible and enabled of every ribbon button from the add-in.</summary>
        void RefreshRibbon()
        {
            foreach (var b in m_host.RibbonButtons)
            {
                var button = m_ribbon.Controls.Find(b.Id, true).OfType<Button>().FirstOrDefault();
                if (button == null) continue;
                try
                {
                    button.Visible = m_host.IsRibbonButtonVisible(b.Id);
                    button.Enabled = m_host.IsRibbonButtonEnabled(b.Id);
                }
                catch (Exception ex) { Status("Ribbon callback for " + b.Id + ": " + ex.Message); }
            }
            // Fit each group box around its visible buttons.
            foreach (var box in AllControls(m_ribbon).OfType<GroupBox>().ToList())
            {
                var row = box.Controls.OfType<FlowLayoutPanel>().FirstOrDefault();
                if (row == null) continue;
                var size = row.GetPreferredSize(Size.Empty);
                box.Size = new Size(Math.Max(size.Width + 12, 80), size.Height + 26);
            }
        }

        static System.Collections.Generic.IEnumerable<Control> AllControls(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (var d in AllControls(c)) yield return d;
            }
        }

        // ---- menu ------------------------------------------------------------------------

        /// <summary>The host's own File menu, then every control of the menu bar (the add-in's menu among them).</summary>
        void RebuildMenu()
        {
            m_menu.SuspendLayout();
            m_menu.Items.Clear();
            // The host's File menu holds only Exit, much less than Outlook's own File menu. Every
            // other top-level menu here comes from the command bar controls the add-in adds.
            var file = new ToolStripMenuItem("&File") { Name = "fileMenu" };
            var exit = new ToolStripMenuItem("E&xit") { Name = "exitMenuItem" };
            exit.Click += (s, e) => Close();
            file.DropDownItems.Add(exit);
            m_menu.Items.Add(file);
            foreach (var control in m_host.MenuBar.Controls)
            {
                var item = MenuItemFor(control);
                var popup = control as CommandBarPopup;
                if (popup != null)
                    foreach (var inner in popup.Controls) item.DropDownItems.Add(MenuItemFor(inner));
                m_menu.Items.Add(item);
            }
            m_menu.ResumeLayout();
        }

        ToolStripMenuItem MenuItemFor(CommandBarControl control)
        {
            var item = new ToolStripMenuItem(control.Caption)
            {
                Name = !string.IsNullOrEmpty(control.Tag) ? control.Tag : "menu_" + control.Id,
                Visible = control.Visible,
                Enabled = control.Enabled,
                Tag = control,
            };
            var button = control as CommandBarButton;
            if (button != null)
            {
                item.Click += (s, e) =>
                {
                    try { button.Execute(); }
                    catch (Exception ex) { Status("Menu " + button.Caption + ": " + ex.Message); Console.Error.WriteLine(ex); }
                };
            }
            return item;
        }

        // ---- mailbox view ----------------------------------------------------------------

        void BuildFolderTree()
        {
            m_folders.Nodes.Clear();
            foreach (MAPIFolder root in m_host.Application.Session.Folders)
                m_folders.Nodes.Add(NodeFor(root));
            var shared = m_host.Application.Mailbox.Data.Shared;
            if (shared != null && shared.Count > 0)
            {
                var sharedNode = new TreeNode("Shared with me") { Name = "shared" };
                foreach (var s in shared)
                {
                    var person = new TreeNode(s.Name) { Name = "shared_" + s.Name };
                    foreach (var f in new[] { s.Calendar, s.Contacts }.Where(f => f != null))
                        person.Nodes.Add(NodeFor(m_host.Application.Session.GetFolderFromID(f.EntryId)));
                    sharedNode.Nodes.Add(person);
                }
                m_folders.Nodes.Add(sharedNode);
            }
            m_folders.ExpandAll();
        }

        static TreeNode NodeFor(MAPIFolder folder)
        {
            var node = new TreeNode(folder.Name) { Name = folder.EntryID, Tag = folder.EntryID, ToolTipText = folder.FolderPath };
            foreach (MAPIFolder child in folder.Folders) node.Nodes.Add(NodeFor(child));
            return node;
        }

        /// <summary>The selected folder's items (appointments as stored, not expanded).</summary>
        void ShowItems()
        {
            m_items.BeginUpdate();
            m_items.Items.Clear();
            m_items.Columns.Clear();
            var id = m_folders.SelectedNode == null ? null : m_folders.SelectedNode.Tag as string;
            if (id != null)
            {
                var folder = m_host.Application.Session.GetFolderFromID(id);
                if (folder.DefaultItemType == NetOffice.OutlookApi.Enums.OlItemType.olAppointmentItem)
                {
                    foreach (var c in new[] { "Subject", "Start", "End", "Location", "Recurring", "Modified" }) m_items.Columns.Add(c, 140);
                    var items = folder.Items;
                    items.Sort("[Start]", false);
                    foreach (var o in items)
                    {
                        var a = (AppointmentItem)o;
                        m_items.Items.Add(new ListViewItem(new[] { a.Subject, a.Start.ToString("g"), a.End.ToString("g"), a.Location, a.IsRecurring ? "yes" : "", a.LastModificationTime.ToString("g") }) { Name = a.EntryID });
                    }
                }
                else if (folder.DefaultItemType == NetOffice.OutlookApi.Enums.OlItemType.olContactItem)
                {
                    foreach (var c in new[] { "Full Name", "E-mail", "Mobile", "Business", "Zip" }) m_items.Columns.Add(c, 150);
                    var items = folder.Items;
                    items.Sort("[FullName]", false);
                    foreach (var o in items)
                    {
                        var c = (ContactItem)o;
                        var mail = new[] { c.Email1Address, c.Email2Address, c.Email3Address }.FirstOrDefault(x => x.Length > 0 && x.IndexOf('/') < 0) ?? c.Email1Address;
                        var zip = new[] { c.HomeAddressPostalCode, c.BusinessAddressPostalCode, c.OtherAddressPostalCode }.FirstOrDefault(x => x.Length > 0) ?? "";
                        m_items.Items.Add(new ListViewItem(new[] { c.FullName, mail, c.MobileTelephoneNumber, c.BusinessTelephoneNumber, zip }) { Name = c.EntryID });
                    }
                }
            }
            m_items.EndUpdate();
        }
    }
}
