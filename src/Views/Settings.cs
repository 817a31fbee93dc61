/*
 * Presents local calendars and contact folders in two checked lists and lets the user edit copies
 * of their sync settings before writing them back. The constructor copies each Calendar and
 * AddressBook model into a scratch container at the same index. The list boxes, detail checkboxes,
 * name boxes and server dropdowns read and write only those containers. Selecting a list entry
 * rebinds the detail controls to that container and rebuilds the server dropdown, which sets or
 * clears the container's server id. Only the Save click copies scratch back onto the models by
 * index, drops shared calendars left disabled, stores AutoSync and closes; closing any other way
 * drops the scratch edits.
 */
using Zalnenia.Controllers;
using Zalnenia.Models;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;

namespace Zalnenia.Views
{
    class Settings : Form
    {
        /* Data models to appropriately sync to and from
         * UI on submit. */
        protected List<Calendar> m_calendars;
        /* Deep copy of the m_calendars. we dirty this instead so that
         * any changes can be discarded if the user closes the window
         * before saving. */
        protected List<CalendarStateContainer> m_calendarsScratch;

        /// <summary>
        /// Address book models written on save; entry i must match entry i of
        /// m_addressBooksScratch, because the save loop pairs them purely by position.
        /// </summary>
        protected List<AddressBook> m_addressBooks;
        /// <summary>
        /// Editable copies shown in m_listAddressBooks, one per model in m_addressBooks and in the
        /// same order, plus any shared address books appended later.
        /// </summary>
        protected List<AddressBookStateContainer> m_addressBooksScratch;

        /// <summary>
        /// Held weakly so the dialog does not keep the controller alive; the add-shared handlers
        /// check IsAlive and do nothing if it has been collected.
        /// </summary>
        protected WeakReference m_mainController;

        /* Lists of what's on the server. Used to find valid candidates for the currently
         * selected local calendar to mirror from. */
        protected List<API.CalendarItem> m_calendarsOnServer;
        protected List<API.AddressBookItem> m_addressBooksOnServer;

        /* UI Elements - calendars and address books */
        private System.Windows.Forms.CheckedListBox m_listCalendars;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button m_btnSave;
        private System.Windows.Forms.CheckBox m_cbAutoSync;
        private System.Windows.Forms.CheckBox m_cbCalendarEnabled;
        private System.Windows.Forms.GroupBox m_calendarDetail;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox m_txtCalendarName;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.CheckedListBox m_listAddressBooks;
        private System.Windows.Forms.GroupBox m_addressBookDetail;
        private System.Windows.Forms.TextBox m_txtAddressBookName;
        private System.Windows.Forms.Label m_lblABName;
        private System.Windows.Forms.CheckBox m_cbAddressBookEnabled;
        private System.Windows.Forms.Button btnAddSharedCalendar;
        private System.Windows.Forms.ComboBox m_cbCalendarsOnServer;
        private System.Windows.Forms.Label m_lblName;
        private System.Windows.Forms.ComboBox m_cbAddressBooksOnServer;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Button btnAddSharedAddressBook;

        /* Whether or not we should have autosync enabled */
        public bool AutoSync
        {
            // Must be set by the caller before the form loads, since Settings_Load copies it into
            // the checkbox; Save writes the checkbox state back here.
            get;
            set;
        }

        /// <summary>
        /// Sentinel entry always appended last to the server dropdown; the name-box updaters detect
        /// it by comparing the selected item's ToString() against this text.
        /// </summary>
        static private string NEW_CALENDAR_STRING = "New Calendar...";
        static private string NEW_ADDRESS_BOOK_STRING = "New Address Book...";

        /* Serve as a place to persist MAPIFolderPaths, which the
         * wrapped models don't feature. Can leave out things like
         * the oddly overloaded ToString() that CalendarItems expose. */
        protected class CalendarStateContainer
        {
            /// <summary>
            /// Null means no server calendar is linked yet, so the name in ZalneniaCalendarName is
            /// used for one to be created; the dropdown logic sets or clears this.
            /// </summary>
            public int? ZalneniaCalendarId { get; set; }
            public string MAPIFolderPath { get; set; }
            public string MAPIEntryId { get; set; }
            public bool SyncEnabled { get; set; }
            public string ZalneniaCalendarName { get; set; }
        }

        protected class AddressBookStateContainer
        {
            /// <summary>
            /// Same convention as the calendar container: null means a new server address book is
            /// wanted.
            /// </summary>
            public int? ZalneniaAddressBookId { get; set; }
            public string MAPIFolderPath { get; set; }
            public bool SyncEnabled { get; set; }
            public string ZalneniaAddressBookName { get; set; } 
        }

        /* Simple modal text input prompt. */
        public static class Prompt
        {
            /// <summary>
            /// Blocks until the window closes and then returns whatever is in the text box, whether
            /// the user pressed Ok or closed the window. An untouched box yields an empty string,
            /// which both callers treat as a cancel.
            /// </summary>
            public static string ShowDialog(string text, string caption)
            {
                Form prompt = new Form();
                prompt.Width = 500;
                prompt.Height = 150;
                prompt.Text = caption;
                prompt.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
                prompt.MinimizeBox = false;
                prompt.MaximizeBox = false;

                Label textLabel = new Label() { Left = 30, Top = 20, Width = 420, Text = text };
                TextBox textBox = new TextBox() { Left = 30, Top = 50, Width = 420 };
                Button confirmation = new Button() { Text = "Ok", Left = 350, Width = 100, Top = 80 };
                confirmation.Click += (sender, e) => { prompt.Close(); };
                prompt.Controls.Add(confirmation);
                prompt.Controls.Add(textLabel);
                prompt.Controls.Add(textBox);
                prompt.ShowDialog();
                string input = textBox.Text;
                prompt.Dispose();
                return input;
            }
        }

        /* Copies the address book to scratch, returns newly created AddressBookStateContainer */
        private AddressBookStateContainer addAddressBookToScratch(AddressBook ab)
        {
            // New container is appended to m_addressBooksScratch, so its index matches the model
            // only if models are added in the same order.
            var scratch = new AddressBookStateContainer();

            scratch.ZalneniaAddressBookId = ab.Storage.ZalneniaAddressBookId;
            scratch.MAPIFolderPath = ab.Storage.MAPIFolderPath;
            scratch.SyncEnabled = ab.Storage.SyncEnabled;
            scratch.ZalneniaAddressBookName = ab.Storage.ZalneniaAddressBookName;

            // A folder with no server-side name yet gets its local folder path as the proposed
            // name, so the name box is never blank for it.
            if (string.IsNullOrEmpty(scratch.ZalneniaAddressBookName))
            {
                scratch.ZalneniaAddressBookName = ab.Storage.MAPIFolderPath;
            }

            m_addressBooksScratch.Add(scratch);
            return scratch;
        }

        /* Copies the calendar to scratch, returns newly created CalendarStateContainer */
        private CalendarStateContainer addCalendarToScratch(Calendar calendar)
        {
            // Copies the stored fields into a detached container; edits to it do not reach
            // calendar.Storage until Save.
            var scratch = new CalendarStateContainer();

            scratch.ZalneniaCalendarId = calendar.Storage.ZalneniaCalendarId;
            scratch.MAPIFolderPath = calendar.Storage.MAPIFolderPath;
            scratch.MAPIEntryId = calendar.Storage.MAPIEntryId;
            scratch.SyncEnabled = calendar.Storage.SyncEnabled;
            scratch.ZalneniaCalendarName = calendar.Storage.ZalneniaCalendarName;

            // Falls back to the folder path, e.g. a calendar never linked shows its MAPI path as
            // the name to create.
            if (string.IsNullOrEmpty(scratch.ZalneniaCalendarName))
            {
                scratch.ZalneniaCalendarName = calendar.Storage.MAPIFolderPath;
            }

            m_calendarsScratch.Add(scratch);
            return scratch;
        }

        /// <summary>
        /// Shows or hides the name box depending on the dropdown choice and updates the selected
        /// container's id to match. SelectedItem must be non-null here, which holds because
        /// updateCalendarsDropDown always selects an entry first.
        /// </summary>
        private void updateCalendarNameBox()
        {
            CalendarStateContainer local_calendar = m_listCalendars.SelectedItem as CalendarStateContainer;
            // The "New Calendar..." choice makes the name editable and clears the id, so Save will
            // pass a null id with the typed name.
            if (m_cbCalendarsOnServer.SelectedItem.ToString() == NEW_CALENDAR_STRING)
            {
                m_txtCalendarName.Visible = true;

                if (local_calendar != null)
                {
                    m_txtCalendarName.Text = local_calendar.ZalneniaCalendarName;
                    m_txtCalendarName.Visible = true;
                    m_lblName.Visible = true;

                    // No id exists now, because it needs to be created.
                    local_calendar.ZalneniaCalendarId = null;
                }
            }
            else
            {
                // Any other entry is a server calendar. Because the name box is bound with
                // OnPropertyChanged, setting its Text here also writes cal.Name into the
                // container's ZalneniaCalendarName.
                var cal = (API.CalendarItem)m_cbCalendarsOnServer.SelectedItem;
                m_txtCalendarName.Text = cal.Name;

                m_lblName.Visible = false;
                m_txtCalendarName.Visible = false;

                if (local_calendar != null)
                {
                    local_calendar.ZalneniaCalendarId = cal.id;
                }
            }
        }

        /// <summary>
        /// Rebuilds the dropdown from m_calendarsOnServer, preselects the server calendar whose id
        /// equals the container's id, and otherwise preselects the sentinel. Example: container id
        /// 7 with server ids 3 and 7 selects the item with id 7; id 9, not on the server, selects
        /// "New Calendar..." and the following update clears the id to null.
        /// </summary>
        private void updateCalendarsDropDown(CalendarStateContainer localCalendarSelected)
        {
            m_cbCalendarsOnServer.Items.Clear();

            API.CalendarItem current = null;
            foreach (API.CalendarItem calItem in m_calendarsOnServer)
            {
                m_cbCalendarsOnServer.Items.Add(calItem);
                if (localCalendarSelected.ZalneniaCalendarId.HasValue &&
                    calItem.id == localCalendarSelected.ZalneniaCalendarId.Value)
                {
                    current = calItem;
                }
            }
            // Appended after the server items so the sentinel is always the last choice.
            m_cbCalendarsOnServer.Items.Add(NEW_CALENDAR_STRING);

            if (current != null)
            {
                m_cbCalendarsOnServer.SelectedItem = current;
            }
            else
            {
                m_cbCalendarsOnServer.SelectedItem = NEW_CALENDAR_STRING;
            }

            // Setting SelectedItem already raises SelectedIndexChanged, which calls this method;
            // the explicit call also covers the case where the selection index did not change.
            updateCalendarNameBox();
        }

        /// <summary>
        /// Address book counterpart of updateCalendarNameBox; also requires a non-null dropdown
        /// selection.
        /// </summary>
        private void updateAddressBookNameBox()
        {
            AddressBookStateContainer local_address_book = m_listAddressBooks.SelectedItem as AddressBookStateContainer;
            // Unlike the calendar version, this branch shows the label unconditionally, before
            // checking for a selected container.
            if (m_cbAddressBooksOnServer.SelectedItem.ToString() == NEW_ADDRESS_BOOK_STRING)
            {
                m_txtAddressBookName.Visible = true;
                m_lblABName.Visible = true;

                if (local_address_book != null)
                {
                    m_txtAddressBookName.Text = local_address_book.ZalneniaAddressBookName;
                    // Clearing the id marks this folder as needing a new server address book.
                    local_address_book.ZalneniaAddressBookId = null;
                }
            }
            else
            {
                // Choosing an existing server address book copies its name into the bound text
                // box, and so into the container.
                var addressBook = (API.AddressBookItem)m_cbAddressBooksOnServer.SelectedItem;
                m_txtAddressBookName.Text = addressBook.Name;

                m_lblABName.Visible = false;
                m_txtAddressBookName.Visible = false;

                if (local_address_book != null)
                {
                    local_address_book.ZalneniaAddressBookId = addressBook.id;
                }
            }
        }

        /// <summary>
        /// Same matching as updateCalendarsDropDown, using m_addressBooksOnServer and the address
        /// book id.
        /// </summary>
        private void updateAddressBookDropDown(AddressBookStateContainer localAddressBookSelected)
        {
            m_cbAddressBooksOnServer.Items.Clear();

            API.AddressBookItem current = null;
            foreach (API.AddressBookItem abItem in m_addressBooksOnServer)
            {
                m_cbAddressBooksOnServer.Items.Add(abItem);
                if (localAddressBookSelected.ZalneniaAddressBookId.HasValue &&
                    abItem.id == localAddressBookSelected.ZalneniaAddressBookId.Value)
                {
                    current = abItem;
                }
            }
            m_cbAddressBooksOnServer.Items.Add(NEW_ADDRESS_BOOK_STRING);

            if (current != null)
            {
                m_cbAddressBooksOnServer.SelectedItem = current;
            }
            else
            {
                m_cbAddressBooksOnServer.SelectedItem  = NEW_ADDRESS_BOOK_STRING;
            }

            // Re-runs the name-box logic so visibility and the container's id reflect the
            // preselected entry.
            updateAddressBookNameBox();
        }

        // Use scratch to fill UI elements
        private void Settings_Load(object sender, EventArgs e)
        {
            // Each scratch container is the list item itself, so the selection handlers can cast
            // SelectedItem straight back to the container.
            foreach (var calScratch in m_calendarsScratch)
            {
                m_listCalendars.Items.Add(calScratch, calScratch.SyncEnabled);
            }

            foreach (var abScratch in m_addressBooksScratch)
            {
                m_listAddressBooks.Items.Add(abScratch, abScratch.SyncEnabled);
            } 

            // Initialises the checkbox from the property the caller set before showing the form.
            m_cbAutoSync.Checked = this.AutoSync;
        }

        public Settings(MainController mainController,
                        List<Calendar> calendars,
                        List<AddressBook> addressBooks,
                        List<API.CalendarItem> calendarsOnServer,
                        List<API.AddressBookItem> addressBooksOnServer)
        {
            // Controls must exist before anything else; the scratch lists are filled here but only
            // shown in Settings_Load.
            InitializeComponent();
            m_mainController = new WeakReference(mainController);

            // The scratch list must be created before addCalendarToScratch, which appends to it.
            m_calendarsScratch = new List<CalendarStateContainer>();
            foreach(Calendar c in calendars)
            {
                addCalendarToScratch(c);
            }
            // Keeps references to the caller's lists, not copies, so Save mutates and removes from
            // the caller's own models.
            m_calendars = calendars;
            m_calendarsOnServer = calendarsOnServer;
            m_addressBooksOnServer = addressBooksOnServer;

            m_addressBooksScratch = new List<AddressBookStateContainer>();
            foreach (AddressBook ab in addressBooks)
            {
                addAddressBookToScratch(ab);
            }
            m_addressBooks = addressBooks;
        }

        // Save-Logic
        private void m_btnSave_Click(object sender, EventArgs e)
        {
            // Reset the state for each calendar as disabled, then update from our scratch
            foreach (var cal in m_calendars)
            {
                // Every model starts disabled, so any model without a scratch counterpart ends up
                // not syncing.
                cal.Storage.SyncEnabled = false;
            }

            // Pairs scratch and model by index and writes back the enabled flag, the server id
            // (null requests a new calendar) and the name.
            for (int i  = 0; i < m_calendarsScratch.Count; i++)
            {
                var scratch = m_calendarsScratch[i];
                var calendar = m_calendars[i];
                

                calendar.Storage.SyncEnabled = scratch.SyncEnabled;
                calendar.SetZalneniaCalendarIdAndName(scratch.ZalneniaCalendarId,
                                                     scratch.ZalneniaCalendarName);
            }

            // Address Books
            foreach (var ab in m_addressBooks)
            {
                // Address books are reset here, before the shared calendar cleanup; their scratch
                // values are copied back after it.
                ab.Storage.SyncEnabled = false;
            }

            // Delete unused shared folders
            for (int i = m_calendars.Count - 1; i >= 0; i--)
            {
                // Walks from the end so RemoveAt does not shift entries that have not been visited
                // yet. It runs after the copy loop, so SyncEnabled already reflects the user's
                // choice.
                var calendar = m_calendars[i];
                if (calendar.Storage.IsSharedCalendar() &&
                    !calendar.Storage.SyncEnabled)
                {
                    m_calendars.RemoveAt(i);
                }
            }

            for (int i = 0; i < m_addressBooksScratch.Count; i++)
            {
                var scratch = m_addressBooksScratch[i];
                var addressbook = m_addressBooks[i];

                // The id chosen in the dropdown (null for a new address book) is written after the
                // name, whose change clears the id.
                addressbook.Storage.SyncEnabled = scratch.SyncEnabled;
                addressbook.SetZalneniaAddressBookName(scratch.ZalneniaAddressBookName);
                addressbook.Storage.ZalneniaAddressBookId = scratch.ZalneniaAddressBookId;
            }

            this.AutoSync = m_cbAutoSync.Checked;

            // Closing after writing back means the models and AutoSync are already final by the
            // time the form is gone.
            this.Close();
        }

        private void m_listCalendars_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Old bindings must be removed first, or the controls would keep writing into the
            // previously selected container.
            clearBindings(m_cbCalendarEnabled);
            clearBindings(m_txtCalendarName);

            object item = m_listCalendars.SelectedItem;

            // No selection, for example after the list is emptied, disables the detail panel and
            // resets its caption.
            if (item == null)
            {
                m_calendarDetail.Text = "Calendar:";
                m_txtCalendarName.Text = "";
                m_calendarDetail.Enabled = false;
                return;
            }

            var calendar = (CalendarStateContainer)item;

            // Enabled check box
            m_cbCalendarEnabled.DataBindings.Add("Checked", calendar, "SyncEnabled");
            // OnPropertyChanged pushes every keystroke into the container, so the name is current
            // even if focus never leaves the box.
            m_txtCalendarName.DataBindings.Add("Text", calendar, "ZalneniaCalendarName", false, DataSourceUpdateMode.OnPropertyChanged);
            // Shows only the tail of the path, e.g. "Calendar: ..." plus its last 20 characters.
            m_calendarDetail.Text = "Calendar: ..." + lastNChars(calendar.MAPIFolderPath, 20);
            m_calendarDetail.Enabled = true;

            // Runs after binding, so name changes made by the dropdown logic land in this
            // container.
            updateCalendarsDropDown(calendar);

            // Can't change this after a calendar has already been created.
            m_cbCalendarsOnServer.Enabled = !calendar.ZalneniaCalendarId.HasValue;
        }

        private void m_cbCalendarEnabled_CheckedChanged(object sender, EventArgs e)
        {
            object item = m_listCalendars.SelectedItem;

            if (item != null)
            {
                // Mirrors the detail checkbox into the list's check mark so both views agree on
                // the selected entry.
                m_listCalendars.SetItemChecked(m_listCalendars.SelectedIndex, m_cbCalendarEnabled.Checked);
            }
        }

        private void m_txtCalendarName_TextChanged(object sender, EventArgs e)
        {
            // handled by binding, here to trigger control update
        }

        private void m_listCalendars_SelectedValueChanged(object sender, EventArgs e)
        {
            object item = m_listCalendars.SelectedItem;

            if (item != null)
            {
                var calendar = (CalendarStateContainer)item;
                // Copies the list's check mark for the selected entry into its container. Entries
                // that are not selected keep their Load-time value until they are selected.
                calendar.SyncEnabled = m_listCalendars.GetItemChecked(m_listCalendars.SelectedIndex);
            }
        }

        /// <summary>
        /// Removes the control's bindings. Under Mono a removed binding goes on writing into its
        /// old container, so each one is first set to write nothing.
        /// </summary>
        private static void clearBindings(Control control)
        {
            foreach (Binding binding in control.DataBindings)
            {
                binding.DataSourceUpdateMode = DataSourceUpdateMode.Never;
            }
            control.DataBindings.Clear();
        }

        /// <summary>
        /// Returns at most the last num characters; s must not be null. Example: a 25-character
        /// path with num 20 gives index 5 and the last 20 characters; an 8-character path gives
        /// index -12, clamped to 0, so the whole string is returned.
        /// </summary>
        private string lastNChars(string s, int num)
        {
            int indx = s.Length - num;
            if (indx < 0)
            {
                indx = 0;
            }

            return s.Substring(indx);
        }


        private void m_listAddressBooks_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Same rebinding sequence as the calendar list, applied to the address book detail
            // controls.
            clearBindings(m_cbAddressBookEnabled);
            clearBindings(m_txtAddressBookName);

            object item = m_listAddressBooks.SelectedItem;

            if (item == null)
            {
                m_addressBookDetail.Text = "Folder:";
                m_txtAddressBookName.Text = "";
                m_addressBookDetail.Enabled = false;
                return;
            }

            var address_book = (AddressBookStateContainer)item;

            // Enabled check box
            m_cbAddressBookEnabled.DataBindings.Add("Checked", address_book, "SyncEnabled");
            m_txtAddressBookName.DataBindings.Add("Text", address_book, "ZalneniaAddressBookName", false, DataSourceUpdateMode.OnPropertyChanged);
            m_addressBookDetail.Text = "Folder Detail: ..." + lastNChars(address_book.MAPIFolderPath, 20);
            m_addressBookDetail.Enabled = true;

            // Must follow the bindings so the dropdown's name update writes into this container.
            updateAddressBookDropDown(address_book);

            // Locks the dropdown once a server address book is linked; it stays open after "New
            // Address Book..." cleared the id.
            m_cbAddressBooksOnServer.Enabled = !address_book.ZalneniaAddressBookId.HasValue;
        }

        private void m_listAddressBooks_SelectedValueChanged(object sender, EventArgs e)
        {
            object item = m_listAddressBooks.SelectedItem;

            if (item != null)
            {
                var address_book = (AddressBookStateContainer)item;
                // Keeps the container's flag in step with the list check mark for the selected
                // entry.
                address_book.SyncEnabled = m_listAddressBooks.GetItemChecked(m_listAddressBooks.SelectedIndex);
            }
        }

        private void m_cbAddressBookEnabled_CheckedChanged(object sender, EventArgs e)
        {
            object item = m_listAddressBooks.SelectedItem;

            if (item != null)
            {
                // Reflects the detail checkbox into the address book list, matching the calendar
                // behaviour.
                m_listAddressBooks.SetItemChecked(m_listAddressBooks.SelectedIndex, m_cbAddressBookEnabled.Checked);
            }
        }

        private void btnAddSharedCalendar_Click(object sender, EventArgs ev)
        {
            // An empty answer or a collected controller skips the lookup entirely.
            string input = Prompt.ShowDialog("Please enter the full name or email address of the shared calendar:", "Zalnenia: Add Shared Calendar");

            if (!string.IsNullOrEmpty(input) && m_mainController.IsAlive)
            {
                try
                {
                    var controller = (MainController)m_mainController.Target;
                    // If this lookup throws, the catch below runs and nothing is added to either
                    // the scratch list or the list box.
                    var calendar = controller.addSharedFolder(input);
                    // Appends to m_calendarsScratch, so Save will look for a model at the same
                    // index in m_calendars.
                    var scratch = addCalendarToScratch(calendar);
                    // EventArgs triggers a new update, and any changes I make to scracth list in that
                    // loop are lost. So adding it to the ListBox's UI manually.
                    scratch.SyncEnabled = true;
                    // New shared calendars start checked and enabled; if the user unchecks them,
                    // Save removes them again as unused shared folders.
                    m_listCalendars.Items.Add(scratch, true);
                }
                catch (Exception e)
                {
                    // Any exception from the lookup is logged with its full text and reported to
                    // the user with a generic message.
                    Log.debug("Settings: Unable to find shared calendar for " + input, false);
                    Log.debug("     " + e.ToString(), false);
                    MessageBox.Show("Sorry, we were unable to find that shared calendar.",
                                    "Zalnenia: Shared Calendar Error");
                }
            }
        }

        private void cbCalendarsOnServer_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Re-runs the name and id update whenever the server choice changes, including the
            // programmatic selection made while rebuilding the list.
            updateCalendarNameBox();
        }

        private void m_cbAddressBooksOnServer_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Keeps the address book name box and id in step with the dropdown.
            updateAddressBookNameBox();
        }

        private void btnAddSharedAddressBook_Click(object sender, EventArgs ev)
        {
            // Flow mirrors btnAddSharedCalendar_Click, using the controller's address book lookup.
            string input = Prompt.ShowDialog("Please enter the full name or email address of the shared address book:", "Zalnenia: Add Shared Calendar");

            if (!string.IsNullOrEmpty(input) && m_mainController.IsAlive)
            {
                try
                {
                    var controller = (MainController)m_mainController.Target;
                    var ab = controller.addSharedAddressBookFolder(input);
                    // Appends to m_addressBooksScratch; Save pairs it with m_addressBooks at the
                    // same index.
                    var scratch = addAddressBookToScratch(ab);
                    // EventArgs triggers a new update, and any changes I make to scracth list in that
                    // loop are lost. So adding it to the ListBox's UI manually.
                    scratch.SyncEnabled = true;
                    // Shows the new entry already checked so it matches its container's enabled
                    // flag.
                    m_listAddressBooks.Items.Add(scratch, true);
                }
                catch (Exception e)
                {
                    // A failed lookup is logged and reported, and the lists are left unchanged.
                    Log.debug("Settings: Unable to find shared address book for " + input, false);
                    Log.debug("     " + e.ToString(), false);
                    MessageBox.Show("Sorry, we were unable to find that shared address book.",
                                    "Zalnenia: Shared Calendar Error");
                }
            }
        }

        #region Generated code

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Components in the container are released only on explicit disposal; the base call
            // always runs so the form's own resources are freed.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support.
        /// </summary>
        private void InitializeComponent()
        {
            this.m_listCalendars = new System.Windows.Forms.CheckedListBox();
            this.label1 = new System.Windows.Forms.Label();
            this.m_btnSave = new System.Windows.Forms.Button();
            this.m_cbAutoSync = new System.Windows.Forms.CheckBox();
            this.m_cbCalendarEnabled = new System.Windows.Forms.CheckBox();
            this.m_calendarDetail = new System.Windows.Forms.GroupBox();
            this.m_lblName = new System.Windows.Forms.Label();
            this.m_cbCalendarsOnServer = new System.Windows.Forms.ComboBox();
            this.m_txtCalendarName = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.btnAddSharedCalendar = new System.Windows.Forms.Button();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.btnAddSharedAddressBook = new System.Windows.Forms.Button();
            this.m_addressBookDetail = new System.Windows.Forms.GroupBox();
            this.m_cbAddressBooksOnServer = new System.Windows.Forms.ComboBox();
            this.label4 = new System.Windows.Forms.Label();
            this.m_txtAddressBookName = new System.Windows.Forms.TextBox();
            this.m_lblABName = new System.Windows.Forms.Label();
            this.m_cbAddressBookEnabled = new System.Windows.Forms.CheckBox();
            this.m_listAddressBooks = new System.Windows.Forms.CheckedListBox();
            this.m_calendarDetail.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.m_addressBookDetail.SuspendLayout();
            this.SuspendLayout();
            // 
            // m_listCalendars
            // 
            this.m_listCalendars.FormattingEnabled = true;
            this.m_listCalendars.DisplayMember = "MAPIFolderPath";
            this.m_listCalendars.Location = new System.Drawing.Point(6, 20);
            this.m_listCalendars.Name = "m_listCalendars";
            this.m_listCalendars.Size = new System.Drawing.Size(590, 139);
            this.m_listCalendars.TabIndex = 2;
            this.m_listCalendars.SelectedIndexChanged += new System.EventHandler(this.m_listCalendars_SelectedIndexChanged);
            this.m_listCalendars.SelectedValueChanged += new System.EventHandler(this.m_listCalendars_SelectedValueChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(12, 24);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(456, 16);
            this.label1.TabIndex = 3;
            this.label1.Text = "Select the calendars and contact folders you would like to sync with Zalnenia:";
            // 
            // m_btnSave
            // 
            this.m_btnSave.Location = new System.Drawing.Point(762, 479);
            this.m_btnSave.Name = "m_btnSave";
            this.m_btnSave.Size = new System.Drawing.Size(75, 23);
            this.m_btnSave.TabIndex = 4;
            this.m_btnSave.Text = "Save";
            this.m_btnSave.UseVisualStyleBackColor = true;
            this.m_btnSave.Click += new System.EventHandler(this.m_btnSave_Click);
            // 
            // m_cbAutoSync
            // 
            this.m_cbAutoSync.AutoSize = true;
            this.m_cbAutoSync.Location = new System.Drawing.Point(15, 479);
            this.m_cbAutoSync.Name = "m_cbAutoSync";
            this.m_cbAutoSync.Size = new System.Drawing.Size(365, 17);
            this.m_cbAutoSync.TabIndex = 6;
            this.m_cbAutoSync.Text = "Automatically sync with Zalnenia once an hour (Outlook must be running)";
            this.m_cbAutoSync.UseVisualStyleBackColor = true;
            // 
            //  m_cbCalendarEnabled
            //
            this.m_cbCalendarEnabled.AutoSize = true;
            this.m_cbCalendarEnabled.Location = new System.Drawing.Point(23, 19);
            this.m_cbCalendarEnabled.Name = "m_cbCalendarEnabled";
            this.m_cbCalendarEnabled.Size = new System.Drawing.Size(112, 17);
            this.m_cbCalendarEnabled.TabIndex = 8;
            this.m_cbCalendarEnabled.Text = "Sync with Zalnenia";
            this.m_cbCalendarEnabled.UseVisualStyleBackColor = true;
            this.m_cbCalendarEnabled.CheckedChanged += new System.EventHandler(this.m_cbCalendarEnabled_CheckedChanged);
            // 
            //  m_calendarDetail
            //
            this.m_calendarDetail.Controls.Add(this.m_lblName);
            this.m_calendarDetail.Controls.Add(this.m_cbCalendarsOnServer);
            this.m_calendarDetail.Controls.Add(this.m_txtCalendarName);
            this.m_calendarDetail.Controls.Add(this.label2);
            this.m_calendarDetail.Controls.Add(this.m_cbCalendarEnabled);
            this.m_calendarDetail.Enabled = false;
            this.m_calendarDetail.Location = new System.Drawing.Point(602, 19);
            this.m_calendarDetail.Name = "m_calendarDetail";
            this.m_calendarDetail.Size = new System.Drawing.Size(220, 139);
            this.m_calendarDetail.TabIndex = 9;
            this.m_calendarDetail.TabStop = false;
            this.m_calendarDetail.Text = "Calendar:";
            // 
            // lblName
            // 
            this.m_lblName.AutoSize = true;
            this.m_lblName.Location = new System.Drawing.Point(20, 94);
            this.m_lblName.Name = "m_lblName";
            this.m_lblName.Size = new System.Drawing.Size(38, 13);
            this.m_lblName.TabIndex = 12;
            this.m_lblName.Text = "Name:";
            this.m_lblName.Visible = false;
            // 
            // m_cbCalendarsOnServer
            // 
            this.m_cbCalendarsOnServer.FormattingEnabled = true;
            this.m_cbCalendarsOnServer.Location = new System.Drawing.Point(23, 65);
            this.m_cbCalendarsOnServer.Name = "m_cbCalendarsOnServer";
            this.m_cbCalendarsOnServer.Size = new System.Drawing.Size(177, 21);
            this.m_cbCalendarsOnServer.TabIndex = 11;
            this.m_cbCalendarsOnServer.SelectedIndexChanged += new System.EventHandler(this.cbCalendarsOnServer_SelectedIndexChanged);
            // 
            // m_txtCalendarName
            // 
            this.m_txtCalendarName.Location = new System.Drawing.Point(23, 113);
            this.m_txtCalendarName.Name = "m_txtCalendarName";
            this.m_txtCalendarName.Size = new System.Drawing.Size(177, 20);
            this.m_txtCalendarName.TabIndex = 10;
            this.m_txtCalendarName.Visible = false;
            this.m_txtCalendarName.TextChanged += new System.EventHandler(this.m_txtCalendarName_TextChanged);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(20, 49);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(107, 13);
            this.label2.TabIndex = 9;
            this.label2.Text = "Calendar on Zalnenia:";
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.btnAddSharedCalendar);
            this.groupBox1.Controls.Add(this.m_listCalendars);
            this.groupBox1.Controls.Add(this.m_calendarDetail);
            this.groupBox1.Location = new System.Drawing.Point(15, 52);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(828, 198);
            this.groupBox1.TabIndex = 10;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Calendars";
            // 
            // btnAddSharedCalendar
            // 
            this.btnAddSharedCalendar.Location = new System.Drawing.Point(6, 165);
            this.btnAddSharedCalendar.Name = "btnAddSharedCalendar";
            this.btnAddSharedCalendar.Size = new System.Drawing.Size(136, 24);
            this.btnAddSharedCalendar.TabIndex = 11;
            this.btnAddSharedCalendar.Text = "Add Shared Calendar";
            this.btnAddSharedCalendar.UseVisualStyleBackColor = true;
            this.btnAddSharedCalendar.Click += new System.EventHandler(this.btnAddSharedCalendar_Click);
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.btnAddSharedAddressBook);
            this.groupBox2.Controls.Add(this.m_addressBookDetail);
            this.groupBox2.Controls.Add(this.m_listAddressBooks);
            this.groupBox2.Location = new System.Drawing.Point(15, 265);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(828, 208);
            this.groupBox2.TabIndex = 11;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Address Books";
            // 
            // btnAddSharedAddressBook
            // 
            this.btnAddSharedAddressBook.Location = new System.Drawing.Point(6, 178);
            this.btnAddSharedAddressBook.Name = "btnAddSharedAddressBook";
            this.btnAddSharedAddressBook.Size = new System.Drawing.Size(173, 24);
            this.btnAddSharedAddressBook.TabIndex = 13;
            this.btnAddSharedAddressBook.Text = "Add Shared Address Book";
            this.btnAddSharedAddressBook.UseVisualStyleBackColor = true;
            this.btnAddSharedAddressBook.Click += new System.EventHandler(this.btnAddSharedAddressBook_Click);
            // 
            // m_addressBookDetail
            // 
            this.m_addressBookDetail.Controls.Add(this.m_cbAddressBooksOnServer);
            this.m_addressBookDetail.Controls.Add(this.label4);
            this.m_addressBookDetail.Controls.Add(this.m_txtAddressBookName);
            this.m_addressBookDetail.Controls.Add(this.m_lblABName);
            this.m_addressBookDetail.Controls.Add(this.m_cbAddressBookEnabled);
            this.m_addressBookDetail.Enabled = false;
            this.m_addressBookDetail.Location = new System.Drawing.Point(602, 20);
            this.m_addressBookDetail.Name = "m_addressBookDetail";
            this.m_addressBookDetail.Size = new System.Drawing.Size(220, 154);
            this.m_addressBookDetail.TabIndex = 12;
            this.m_addressBookDetail.TabStop = false;
            this.m_addressBookDetail.Text = "Folder";
            // 
            // m_cbAddressBooksOnServer
            // 
            this.m_cbAddressBooksOnServer.FormattingEnabled = true;
            this.m_cbAddressBooksOnServer.Location = new System.Drawing.Point(23, 76);
            this.m_cbAddressBooksOnServer.Name = "m_cbAddressBooksOnServer";
            this.m_cbAddressBooksOnServer.Size = new System.Drawing.Size(177, 21);
            this.m_cbAddressBooksOnServer.TabIndex = 13;
            this.m_cbAddressBooksOnServer.SelectedIndexChanged += new System.EventHandler(this.m_cbAddressBooksOnServer_SelectedIndexChanged);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(20, 60);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(131, 13);
            this.label4.TabIndex = 12;
            this.label4.Text = "Address Book on Zalnenia:";
            // 
            // m_txtAddressBookName
            // 
            this.m_txtAddressBookName.Location = new System.Drawing.Point(23, 116);
            this.m_txtAddressBookName.Name = "m_txtAddressBookName";
            this.m_txtAddressBookName.Size = new System.Drawing.Size(177, 20);
            this.m_txtAddressBookName.TabIndex = 10;
            //
            // lblABName
            //
            this.m_lblABName.AutoSize = true;
            this.m_lblABName.Location = new System.Drawing.Point(20, 100);
            this.m_lblABName.Name = "m_lblABName";
            this.m_lblABName.Size = new System.Drawing.Size(38, 13);
            this.m_lblABName.TabIndex = 9;
            this.m_lblABName.Text = "Name:";
            // 
            // cbAddressBookEnabled
            // 
            this.m_cbAddressBookEnabled.AutoSize = true;
            this.m_cbAddressBookEnabled.Location = new System.Drawing.Point(23, 19);
            this.m_cbAddressBookEnabled.Name = "m_cbAddressBookEnabled";
            this.m_cbAddressBookEnabled.Size = new System.Drawing.Size(112, 17);
            this.m_cbAddressBookEnabled.TabIndex = 8;
            this.m_cbAddressBookEnabled.Text = "Sync with Zalnenia";
            this.m_cbAddressBookEnabled.UseVisualStyleBackColor = true;
            this.m_cbAddressBookEnabled.CheckedChanged += new System.EventHandler(this.m_cbAddressBookEnabled_CheckedChanged);
            // 
            // m_listAddressBooks
            // 
            this.m_listAddressBooks.FormattingEnabled = true;
            this.m_listAddressBooks.DisplayMember = "MAPIFolderPath";
            this.m_listAddressBooks.Location = new System.Drawing.Point(6, 20);
            this.m_listAddressBooks.Name = "m_listAddressBooks";
            this.m_listAddressBooks.Size = new System.Drawing.Size(590, 154);
            this.m_listAddressBooks.TabIndex = 2;
            this.m_listAddressBooks.SelectedIndexChanged += new System.EventHandler(this.m_listAddressBooks_SelectedIndexChanged);
            this.m_listAddressBooks.SelectedValueChanged += new System.EventHandler(this.m_listAddressBooks_SelectedValueChanged);
            // 
            // Settings
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(855, 519);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.m_cbAutoSync);
            this.Controls.Add(this.m_btnSave);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Settings";
            this.Text = "Zalnenia Settings";
            this.Load += new System.EventHandler(this.Settings_Load);
            this.m_calendarDetail.ResumeLayout(false);
            this.m_calendarDetail.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.m_addressBookDetail.ResumeLayout(false);
            this.m_addressBookDetail.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
