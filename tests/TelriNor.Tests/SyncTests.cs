/*
 * End-to-end tests drive the add-in through its tray menu inside a Session, checking each synced
 * item in the session's contacts and calendar folders. A test first serves XML for legislators.xml
 * or events.xml, then clicks a menu item by its text. Click returns the message the add-in
 * reports, which is empty on success. The tests cover creating, updating and deleting synced items
 * and keeping items the user edited. They also cover leaving items outside the date window alone,
 * error reporting, the auto-sync timer and a registry switch that reads XML from a local folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using OutlookStandIn;
using Xunit;
using static TelriNor.Tests.Session;

namespace TelriNor.Tests
{
    public class SyncTests
    {
        [Fact]
        public void StartShowsTheTrayIconAndItsMenu()
        {
            Session.Run(s =>
            {
                // Starting the add-in registers this instance as CurrentInstance and shows the
                // tray icon with a menu.
                Assert.Same(s.Addin, AddinModule.CurrentInstance);
                Assert.True(s.Tray.Visible);
                Assert.NotNull(s.Tray.Icon);
                // In menu text, "&&" shows a single ampersand because WinForms reads one ampersand
                // as a mnemonic marker, and the empty text is the separator; Click finds items by
                // these exact strings.
                Assert.Equal(new[] { "Sync All Contacts && Events", "Sync All Contacts", "Sync Calendar Events", "", "TeldeMex Options" },
                    s.Tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text));
            });
        }

        [Fact]
        public void SyncAllContactsWritesEachLegislator()
        {
            Session.Run(s =>
            {
                s.Serve("legislators.xml", Roster(Legislator(1, "Reyes", "555-0101"), Legislator(2, "Ortega", "555-0102")));
                Assert.Equal("", s.Click("Sync All Contacts"));
                // Find looks items up by their source id, "1" here, and the source field holds the
                // record as XML including its LegID.
                var contact = s.Find(s.Contacts, "1");
                Assert.Equal("Reyes", Field(contact, "LastName"));
                Assert.Equal("555-0101", Field(contact, "BusinessTelephoneNumber"));
                Assert.Contains("<LegID>1</LegID>", Field(contact, "teldemex.com-p-source"));
                Assert.Equal(2, s.Contacts.Items.Count);
                Assert.Empty(s.Calendar.Items);
            });
        }

        [Fact]
        public void SyncCalendarEventsWritesTheEventsInTheWindow()
        {
            Session.Run(s =>
            {
                // E2 lies 400 days ahead, outside the sync window, so only E1 is written; Start is
                // compared in the sortable "s" format.
                s.Serve("events.xml", Events(Event("E1", "Hearing", DateTime.Today.AddDays(2).AddHours(9)), Event("E2", "Far", DateTime.Today.AddDays(400))));
                Assert.Equal("", s.Click("Sync Calendar Events"));
                var appointment = s.Calendar.Items.Single();
                Assert.Equal("Hearing", Field(appointment, "Subject"));
                Assert.Equal(DateTime.Today.AddDays(2).AddHours(9).ToString("s"), Field(appointment, "Start"));
                Assert.Equal("60", Field(appointment, "Duration"));
                Assert.Empty(s.Contacts.Items);
            });
        }

        [Fact]
        public void SyncAllContactsAndEventsRunsTheJobsTheOptionsEnable()
        {
            Session.Run(s =>
            {
                s.Serve("legislators.xml", Roster(Legislator(1, "Reyes", "555-0101")));
                s.Serve("events.xml", Events(Event("E1", "Hearing", DateTime.Today.AddDays(1))));
                // The combined item runs only the jobs the settings enable; on the second run the
                // event is added while the one contact is updated rather than duplicated.
                s.Settings.SyncCalendar = false;
                s.Click("Sync All Contacts && Events");
                Assert.Single(s.Contacts.Items);
                Assert.Empty(s.Calendar.Items);

                s.Settings.SyncCalendar = true;
                s.Click("Sync All Contacts && Events");
                Assert.Single(s.Contacts.Items);
                Assert.Single(s.Calendar.Items);
            });
        }

        [Fact]
        public void TimerSyncsWhenDueAndMarksTheSync()
        {
            Session.Run(s =>
            {
                s.Serve("legislators.xml", Roster(Legislator(1, "Reyes", "555-0101")));
                s.Serve("events.xml", Events());
                s.Settings.AutoSyncMinutes = 60;
                // The timer handler is private, so the test calls it through reflection inside
                // s.Run.
                var tick = typeof(AddinModule).GetMethod("tmrAutoSync_Tick", BindingFlags.Instance | BindingFlags.NonPublic);
                s.Run(() => tick.Invoke(s.Addin, new object[] { null, EventArgs.Empty }));
                Assert.Single(s.Contacts.Items);
                // A due tick saves LastSync to disk, so freshly loaded settings show a sync within
                // the last minute.
                Assert.True(DateTime.Now - SyncSettings.Load().LastSync < TimeSpan.FromMinutes(1));

                // The phone number changes, but a tick straight after the marked sync is not due
                // under the 60-minute interval, so 555-0101 stays.
                s.Serve("legislators.xml", Roster(Legislator(1, "Reyes", "555-0199")));
                s.Run(() => tick.Invoke(s.Addin, new object[] { null, EventArgs.Empty }));
                Assert.Equal("555-0101", Field(s.Find(s.Contacts, "1"), "BusinessTelephoneNumber"));
            });
        }

        [Fact]
        public void UpdatesAndDeletesButKeepsWhatTheUserEdited()
        {
            Session.Run(s =>
            {
                s.Serve("legislators.xml", Roster(Legislator(1, "Reyes", "555-0101"), Legislator(2, "Ortega", "555-0102"), Legislator(3, "Chavez", "555-0103")));
                s.Click("Sync All Contacts");
                // The user edits contact 2. The next roster keeps only 1, so 1 is updated, 2
                // survives with the edit and 3 is deleted.
                s.Find(s.Contacts, "2").Fields.Single(f => f.Name == "LastName").Value = "Ortega-Diaz";

                s.Serve("legislators.xml", Roster(Legislator(1, "Reyes", "555-0111")));
                s.Click("Sync All Contacts");
                Assert.Equal("555-0111", Field(s.Find(s.Contacts, "1"), "BusinessTelephoneNumber"));
                Assert.Equal("Ortega-Diaz", Field(s.Find(s.Contacts, "2"), "LastName"));
                Assert.Null(s.Find(s.Contacts, "3"));
            });
        }

        [Fact]
        public void ALegislatorChangedTwiceEndsWithTheSecondValuesAndIsDeletedWhenDropped()
        {
            Session.Run(s =>
            {
                s.Serve("legislators.xml", Roster(Legislator(1, "Reyes", "555-0101"), Legislator(2, "Ortega", "555-0102")));
                s.Click("Sync All Contacts");
                // Contact 2 changes only through syncs, never through the user, so the update is
                // not taken for a user edit and the contact is deleted once dropped.
                s.Serve("legislators.xml", Roster(Legislator(1, "Reyes", "555-0111"), Legislator(2, "Ortega", "555-0112")));
                s.Click("Sync All Contacts");
                s.Serve("legislators.xml", Roster(Legislator(1, "Reyes", "555-0121")));
                s.Click("Sync All Contacts");
                Assert.Equal("555-0121", Field(s.Find(s.Contacts, "1"), "BusinessTelephoneNumber"));
                Assert.Null(s.Find(s.Contacts, "2"));
            });
        }

        [Fact]
        public void TwoContactsWithOneLegIDKeepOnlyTheUsersEdit()
        {
            Session.Run(s =>
            {
                s.Serve("legislators.xml", Roster(Legislator(1, "Reyes", "555-0101")));
                s.Click("Sync All Contacts");
                // This copy gets a new EntryID but keeps the same LegID, and the user edits it.
                // After the next sync only one contact is left, and it is the edited copy.
                var copy = s.Contacts.Items[0].Copy();
                copy.EntryID = Mailbox.NewID();
                copy.Fields.Single(f => f.Name == "LastName").Value = "Reyes-Lopez";
                s.Contacts.Items.Insert(0, copy);

                s.Click("Sync All Contacts");
                Assert.Equal("Reyes-Lopez", Field(s.Contacts.Items.Single(), "LastName"));
            });
        }

        [Fact]
        public void AppointmentsOutsideTheWindowAreLeftAlone()
        {
            Session.Run(s =>
            {
                s.Serve("events.xml", Events(Event("E1", "Hearing", DateTime.Today.AddDays(1)), Event("E2", "Session", DateTime.Today.AddDays(3))));
                s.Click("Sync Calendar Events");
                // Moving E2 200 days back puts it outside the window. E1 is inside the window and
                // no longer served, so it is deleted, while E2 is left untouched.
                s.Find(s.Calendar, "E2").Fields.Single(f => f.Name == "Start").Value = DateTime.Today.AddDays(-200).ToString("s");

                s.Serve("events.xml", Events(Event("E3", "Vote", DateTime.Today.AddDays(5))));
                s.Click("Sync Calendar Events");
                Assert.Null(s.Find(s.Calendar, "E1"));
                Assert.NotNull(s.Find(s.Calendar, "E2"));
                Assert.NotNull(s.Find(s.Calendar, "E3"));
            });
        }

        [Fact]
        public void RefusedCredentialsAreReportedAndTheNextSyncOpensTheOptions()
        {
            Session.Run(s =>
            {
                s.Serve("legislators.xml", Roster(Legislator(1, "Reyes", "555-0101")));
                // A wrong password is reported with nothing written, and the following click opens
                // the options instead of syncing.
                s.Settings.UserInfo = new UserInfo { UserName = "demo", Password = "wrong" };
                Assert.Equal("Invalid credentials", s.Click("Sync All Contacts"));
                Assert.Empty(s.Contacts.Items);

                s.Click("Sync All Contacts");
                Assert.True(s.OptionsShown);
            });
        }

        [Fact]
        public void AFolderThatIsGoneIsReported()
        {
            Session.Run(s =>
            {
                // Removing the folder at index 1 makes the calendar sync report an invalid folder
                // configuration.
                s.Mailbox.Folders.RemoveAt(1);
                Assert.Equal("Invalid folder configuration", s.Click("Sync Calendar Events"));
            });
        }

        [Fact]
        public void AnUnreachableServerIsReportedAndTheMenuWorksAgain()
        {
            Session.Run(s =>
            {
                // Disposing the served API makes the server unreachable. The click must report an
                // error, and the contacts menu item must be enabled again afterwards.
                s.Api.Dispose();
                Assert.NotEqual("", s.Click("Sync All Contacts"));
                Assert.True(s.Private<ToolStripMenuItem>("tsRunContactsOnly").Enabled);
            });
        }

        [Fact]
        public void ADebugXmlFolderIsReadInsteadOfTheApi()
        {
            Session.Run(s =>
            {
                // With debugXmlFolder set, contacts come from contacts.xml in that folder and the
                // job records the file name in contacts.txt; the folder has no events.xml, so
                // events still come from the API and events.txt says so.
                string debug = Path.Combine(s.Dir, "debug");
                Directory.CreateDirectory(debug);
                File.WriteAllText(Path.Combine(debug, "contacts.xml"), Roster(Legislator(7, "FromFile", "555-0707")));
                s.Serve("events.xml", Events(Event("E1", "FromApi", DateTime.Today.AddDays(1))));
                using (var key = Registry.CurrentUser.CreateSubKey(@"Software\teldemex.com"))
                {
                    key.SetValue("debugXmlFolder", debug);
                    try
                    {
                        s.Click("Sync All Contacts && Events");
                    }
                    finally
                    {
                        // Deleting the value in finally keeps the switch from leaking into other
                        // tests even if the click throws.
                        key.DeleteValue("debugXmlFolder");
                    }
                }
                Assert.Equal("FromFile", Field(s.Find(s.Contacts, "7"), "LastName"));
                Assert.Equal("contacts.xml", File.ReadAllText(Path.Combine(debug, "contacts.txt")));
                Assert.Equal("FromApi", Field(s.Calendar.Items.Single(), "Subject"));
                Assert.Contains("using API", File.ReadAllText(Path.Combine(debug, "events.txt")));
            });
        }
    }
}
