/*
 * Unit tests for SyncSettings check when settings are fit to sync, how the checkboxes map to a
 * SyncOption, when an automatic sync is due, how folders resolve against the MAPI namespace and
 * whether a save and load round trip keeps values. Complete builds a fully filled baseline, and
 * each test then breaks one piece at a time.
 */
using System;
using System.IO;
using Xunit;

namespace TelriNor.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Every check passes on these settings, so a new requirement added to IsOk also has to be
        /// filled in here or the tests built on this baseline fail.
        /// </summary>
        private static SyncSettings Complete()
        {
            return new SyncSettings
            {
                UserInfo = new UserInfo { UserName = "demo", Password = "secret" },
                SyncContacts = true,
                SyncCalendar = true,
                ContactFolder = new FolderInfo { EntryID = "C", StoreID = "S", Name = "Contacts" },
                CalendarFolder = new FolderInfo { EntryID = "E", StoreID = "S", Name = "Calendar" },
            };
        }

        [Fact]
        public void IsOkNeedsCredentialsAnOptionAndItsFolders()
        {
            var settings = Complete();
            Assert.True(settings.IsOk(SyncOption.Contacts | SyncOption.Events));
            // None asks for no job, so even complete settings fail.
            Assert.False(settings.IsOk(SyncOption.None));

            // Clearing the calendar folder still lets Contacts pass, but any option that includes
            // Events fails, so IsOk wants a folder for each requested flag.
            settings.CalendarFolder = new FolderInfo();
            Assert.True(settings.IsOk(SyncOption.Contacts));
            Assert.False(settings.IsOk(SyncOption.Events));
            Assert.False(settings.IsOk(SyncOption.Contacts | SyncOption.Events));

            // An empty password fails even an option whose folder is set.
            settings.UserInfo.Password = "";
            Assert.False(settings.IsOk(SyncOption.Contacts));
        }

        [Fact]
        public void AllowedOptionFollowsTheCheckBoxes()
        {
            var settings = Complete();
            // Each checkbox adds its own flag: both set gives Contacts | Events, and both cleared
            // gives None.
            Assert.Equal(SyncOption.Contacts | SyncOption.Events, settings.AllowedOption);
            settings.SyncContacts = false;
            Assert.Equal(SyncOption.Events, settings.AllowedOption);
            settings.SyncCalendar = false;
            Assert.Equal(SyncOption.None, settings.AllowedOption);
        }

        [Fact]
        public void NeedAutoSyncOnceTheIntervalHasPassed()
        {
            var settings = Complete();
            // Complete sets no AutoSyncMinutes, so 61 minutes since the last sync is not due yet;
            // with 60 it is due, at 59 minutes it is not.
            settings.LastSync = DateTime.Now.AddMinutes(-61);
            Assert.False(settings.NeedAutoSync());
            settings.AutoSyncMinutes = 60;
            Assert.True(settings.NeedAutoSync());
            settings.LastSync = DateTime.Now.AddMinutes(-59);
            Assert.False(settings.NeedAutoSync());
            settings.LastSync = DateTime.Now.AddMinutes(-61);
            // Without a user name, auto sync stays off even though the interval has passed.
            settings.UserInfo.UserName = null;
            Assert.False(settings.NeedAutoSync());
        }

        [Fact]
        public void ResolveLeavesAFolderThatIsGoneUnresolved()
        {
            Session.Run(s =>
            {
                // An EntryID that matches no folder leaves that FolderObj null instead of
                // throwing, while the contacts folder still resolves.
                s.Settings.CalendarFolder.EntryID = "GONE";
                var ns = s.Addin.OutlookApp.GetNamespace("MAPI");
                var settings = s.Settings.Resolve(ns);
                Assert.Equal("Contacts", settings.ContactFolder.FolderObj.Name);
                Assert.Null(settings.CalendarFolder.FolderObj);
                // A second Release must do no harm, and afterwards the resolved folder objects are
                // null again.
                settings.Release();
                settings.Release();
                Assert.Null(settings.ContactFolder.FolderObj);
            });
        }

        [Fact]
        public void SavedSettingsAreReadBack()
        {
            var settings = Complete();
            settings.SyncBack = 5;
            settings.AutoSyncMinutes = 15;
            settings.Save();
            var read = SyncSettings.Load();
            Assert.Equal("secret", read.UserInfo.Password);
            // The password comes back from Load, but the text of settings.xml must not contain it
            // in plain form.
            Assert.DoesNotContain("secret", File.ReadAllText(Path.Combine(SyncSettings.GetFolder(), "settings.xml")));
            Assert.Equal("E", read.CalendarFolder.EntryID);
            Assert.Equal("S", read.ContactFolder.StoreID);
            Assert.Equal(5, read.SyncBack);
            Assert.Equal(15, read.AutoSyncMinutes);
            // The settings folder is expected under XDG_CONFIG_HOME.
            Assert.StartsWith(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), SyncSettings.GetFolder());
        }
    }
}
