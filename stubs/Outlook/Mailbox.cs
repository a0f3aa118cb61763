// Part of the Outlook stand-in: one mailbox with a Contacts and a Calendar folder, kept in a readable XML file
// (mailbox.xml) that survives restarts, and the Outlook objects the add-in works with over it.
// Every object handed to the add-in goes out through Rcw.Wrap.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Microsoft.Office.Interop.Outlook;

namespace OutlookStandIn
{
    [XmlRoot("Mailbox")]
    public class Mailbox
    {
        [XmlAttribute] public string StoreID;
        [XmlElement("Folder")] public List<FolderData> Folders = new List<FolderData>();
        [XmlIgnore] public string Path;

        public static Mailbox Open(string path)
        {
            Mailbox mailbox;
            if (File.Exists(path))
            {
                using (var sr = new StreamReader(path))
                    mailbox = (Mailbox)new XmlSerializer(typeof(Mailbox)).Deserialize(sr);
            }
            else
            {
                mailbox = new Mailbox { StoreID = NewID() };
                mailbox.Folders.Add(new FolderData { EntryID = NewID(), Name = "Contacts" });
                mailbox.Folders.Add(new FolderData { EntryID = NewID(), Name = "Calendar" });
            }
            mailbox.Path = path;
            mailbox.Save();
            return mailbox;
        }

        public void Save()
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path)));
            using (var sw = new StreamWriter(Path))
                new XmlSerializer(typeof(Mailbox)).Serialize(sw, this);
        }

        public static string NewID()
        {
            return Guid.NewGuid().ToString("N").ToUpperInvariant();
        }
    }

    public class FolderData
    {
        [XmlAttribute] public string EntryID;
        [XmlAttribute] public string Name;
        [XmlElement("Item")] public List<ItemData> Items = new List<ItemData>();
    }

    public class ItemData
    {
        [XmlAttribute] public string EntryID = "";
        [XmlAttribute] public OlItemType Type;
        [XmlElement("Field")] public List<Field> Fields = new List<Field>();
        [XmlElement("UserProperty")] public List<Field> UserProperties = new List<Field>();

        public ItemData Copy()
        {
            return new ItemData
            {
                EntryID = EntryID,
                Type = Type,
                Fields = Fields.Select(f => f.Copy()).ToList(),
                UserProperties = UserProperties.Select(f => f.Copy()).ToList(),
            };
        }
    }

    public class Field
    {
        [XmlAttribute] public string Name;
        [XmlText] public string Value;

        public Field Copy()
        {
            return new Field { Name = Name, Value = Value };
        }
    }

    public class OutlookApplication : _Application
    {
        private readonly Mailbox mailbox;

        public OutlookApplication(Mailbox mailbox)
        {
            this.mailbox = mailbox;
        }

        public NameSpace GetNamespace(string Type)
        {
            // Type is ignored here, so any string gives the mailbox's namespace, while Outlook
            // supports only "MAPI".
            return Rcw.Wrap<NameSpace>(new MapiNameSpace(mailbox));
        }
    }

    public class MapiNameSpace : NameSpace
    {
        private readonly Mailbox mailbox;

        public MapiNameSpace(Mailbox mailbox)
        {
            this.mailbox = mailbox;
        }

        public MAPIFolder GetFolderFromID(string EntryIDFolder, object EntryIDStore)
        {
            var data = mailbox.Folders.FirstOrDefault(f => f.EntryID == EntryIDFolder);
            // An unknown folder or a store ID other than this mailbox's throws ArgumentException
            // here, where Outlook raises a COMException; the store ID cannot be left out as it can
            // in Outlook, since null fails the comparison and a missing-value marker fails the
            // string cast.
            if (data == null || (string)EntryIDStore != mailbox.StoreID)
                throw new ArgumentException("The folder " + EntryIDFolder + " is not in this mailbox");
            return Rcw.Wrap<MAPIFolder>(new Folder(mailbox, data));
        }

        public MAPIFolder PickFolder()
        {
            var data = FolderPicker.Pick(mailbox.Folders);
            return data == null ? null : Rcw.Wrap<MAPIFolder>(new Folder(mailbox, data));
        }
    }

    public class Folder : MAPIFolder
    {
        private readonly Mailbox mailbox;
        private readonly FolderData data;

        public Folder(Mailbox mailbox, FolderData data)
        {
            this.mailbox = mailbox;
            this.data = data;
        }

        public Items Items { get { return Rcw.Wrap<Items>(new FolderItems(this, item => true)); } }
        public string EntryID { get { return data.EntryID; } }
        public string StoreID { get { return mailbox.StoreID; } }
        public string Name { get { return data.Name; } }

        internal IEnumerable<ItemData> Stored { get { return data.Items; } }

        internal void Save(ItemData item)
        {
            if (item.EntryID == "")
                item.EntryID = Mailbox.NewID();
            data.Items.RemoveAll(i => i.EntryID == item.EntryID);
            data.Items.Add(item.Copy());
            mailbox.Save();
        }

        internal void Delete(ItemData item)
        {
            data.Items.RemoveAll(i => i.EntryID == item.EntryID);
            mailbox.Save();
        }
    }

    public class FolderItems : Items
    {
        private readonly Folder folder;
        private readonly Func<ItemData, bool> filter;
        private List<ItemData> walk = new List<ItemData>();
        private int next;

        public FolderItems(Folder folder, Func<ItemData, bool> filter)
        {
            this.folder = folder;
            this.filter = filter;
        }

        public object GetFirst()
        {
            walk = folder.Stored.Where(filter).ToList();
            next = 0;
            return GetNext();
        }

        public object GetNext()
        {
            return next < walk.Count ? Open(folder, walk[next++].Copy()) : null;
        }

        public object Add(OlItemType Type)
        {
            return Open(folder, new ItemData { Type = Type });
        }

        // Restrict takes comparisons of one field with a date in the current culture's short form, joined by And,
        // such as ([Start]>='1/2/2027' And [Start]<'2/1/2027').
        public Items Restrict(string Filter)
        {
            Func<ItemData, bool> restricted = filter;
            // Only date comparisons with quoted values are read: text outside the matches is
            // skipped, so Or is treated as And and Not is dropped, and a quoted value that is not
            // a date throws FormatException, whereas Outlook's Restrict also handles Or, Not,
            // strings and numbers. Each match wraps the filter built so far in before, so an item
            // passes only when every condition and the folder's own filter hold.
            foreach (Match m in Regex.Matches(Filter, @"\[(\w+)\]\s*(>=|<=|<>|=|<|>)\s*'([^']*)'"))
            {
                string name = m.Groups[1].Value, op = m.Groups[2].Value;
                DateTime bound = DateTime.Parse(m.Groups[3].Value, CultureInfo.CurrentCulture);
                Func<ItemData, bool> before = restricted;
                restricted = item =>
                {
                    int c = Item.ToValue<DateTime>(item.Fields.FirstOrDefault(f => f.Name == name)).CompareTo(bound);
                    return before(item) && (op == ">=" ? c >= 0 : op == "<=" ? c <= 0 : op == "<>" ? c != 0 : op == "=" ? c == 0 : op == "<" ? c < 0 : c > 0);
                };
            }
            return Rcw.Wrap<Items>(new FolderItems(folder, restricted));
        }

        private static object Open(Folder folder, ItemData data)
        {
            if (data.Type == OlItemType.olContactItem)
                return Rcw.Wrap<object>(new Contact(folder, data));
            return Rcw.Wrap<object>(new Appointment(folder, data));
        }
    }

    // An item opened from a folder: a copy of what is stored, written back by Save.
    public abstract class Item
    {
        private readonly Folder folder;
        private readonly ItemData data;

        protected Item(Folder folder, ItemData data)
        {
            this.folder = folder;
            this.data = data;
        }

        public UserProperties UserProperties { get { return Rcw.Wrap<UserProperties>(new ItemUserProperties(data.UserProperties)); } }
        public string EntryID { get { return data.EntryID; } }

        public void Save()
        {
            folder.Save(data);
        }

        public void Delete()
        {
            // The item is removed from the mailbox outright, whereas Outlook moves a deleted item
            // to Deleted Items; this object still holds its data, and a later Save stores it again
            // under the same EntryID.
            folder.Delete(data);
        }

        internal static T ToValue<T>(Field field)
        {
            if (field == null || string.IsNullOrEmpty(field.Value))
                return typeof(T) == typeof(DateTime) ? (T)(object)new DateTime(4501, 1, 1) : typeof(T) == typeof(string) ? (T)(object)"" : default(T);
            if (typeof(T).IsEnum)
                return (T)Enum.Parse(typeof(T), field.Value);
            return (T)Convert.ChangeType(field.Value, typeof(T), CultureInfo.InvariantCulture);
        }

        protected T Get<T>([CallerMemberName] string name = null)
        {
            return ToValue<T>(data.Fields.FirstOrDefault(f => f.Name == name));
        }

        protected void Set(object value, [CallerMemberName] string name = null)
        {
            data.Fields.RemoveAll(f => f.Name == name);
            string text = value is DateTime ? ((DateTime)value).ToString("s") : Convert.ToString(value, CultureInfo.InvariantCulture);
            data.Fields.Add(new Field { Name = name, Value = text });
        }
    }

    public class ItemUserProperties : UserProperties
    {
        private readonly List<Field> properties;

        public ItemUserProperties(List<Field> properties)
        {
            this.properties = properties;
        }

        public int Count { get { return properties.Count; } }

        public UserProperty this[object Index]
        {
            get
            {
                var field = Index is string ? properties.FirstOrDefault(p => p.Name == (string)Index) : properties[Convert.ToInt32(Index) - 1];
                return field == null ? null : Rcw.Wrap<UserProperty>(new ItemUserProperty(field));
            }
        }

        public UserProperty Add(string Name, OlUserPropertyType Type, object AddToFolderFields, object DisplayFormat)
        {
            var field = properties.FirstOrDefault(p => p.Name == Name);
            if (field == null)
            {
                field = new Field { Name = Name };
                properties.Add(field);
            }
            return Rcw.Wrap<UserProperty>(new ItemUserProperty(field));
        }
    }

    public class ItemUserProperty : UserProperty
    {
        private readonly Field field;

        public ItemUserProperty(Field field)
        {
            this.field = field;
        }

        public string Name { get { return field.Name; } }
        public object Value { get { return field.Value; } set { field.Value = Convert.ToString(value, CultureInfo.InvariantCulture); } }
    }

    public class Contact : Item, ContactItem
    {
        public Contact(Folder folder, ItemData data) : base(folder, data) { }

        public string Title { get { return Get<string>(); } set { Set(value); } }
        public string FirstName { get { return Get<string>(); } set { Set(value); } }
        public string LastName { get { return Get<string>(); } set { Set(value); } }
        public string Suffix { get { return Get<string>(); } set { Set(value); } }
        public string CompanyName { get { return Get<string>(); } set { Set(value); } }
        public string Department { get { return Get<string>(); } set { Set(value); } }
        public string JobTitle { get { return Get<string>(); } set { Set(value); } }
        public string BusinessAddressStreet { get { return Get<string>(); } set { Set(value); } }
        public string BusinessAddressCity { get { return Get<string>(); } set { Set(value); } }
        public string BusinessAddressState { get { return Get<string>(); } set { Set(value); } }
        public string BusinessAddressPostalCode { get { return Get<string>(); } set { Set(value); } }
        public string BusinessAddressCountry { get { return Get<string>(); } set { Set(value); } }
        public string HomeAddressStreet { get { return Get<string>(); } set { Set(value); } }
        public string HomeAddressCity { get { return Get<string>(); } set { Set(value); } }
        public string HomeAddressState { get { return Get<string>(); } set { Set(value); } }
        public string HomeAddressPostalCode { get { return Get<string>(); } set { Set(value); } }
        public string HomeAddressCountry { get { return Get<string>(); } set { Set(value); } }
        public string OtherAddressStreet { get { return Get<string>(); } set { Set(value); } }
        public string OtherAddressCity { get { return Get<string>(); } set { Set(value); } }
        public string OtherAddressState { get { return Get<string>(); } set { Set(value); } }
        public string OtherAddressPostalCode { get { return Get<string>(); } set { Set(value); } }
        public string OtherAddressCountry { get { return Get<string>(); } set { Set(value); } }
        public string AssistantTelephoneNumber { get { return Get<string>(); } set { Set(value); } }
        public string BusinessFaxNumber { get { return Get<string>(); } set { Set(value); } }
        public string BusinessTelephoneNumber { get { return Get<string>(); } set { Set(value); } }
        public string Business2TelephoneNumber { get { return Get<string>(); } set { Set(value); } }
        public string CallbackTelephoneNumber { get { return Get<string>(); } set { Set(value); } }
        public string CarTelephoneNumber { get { return Get<string>(); } set { Set(value); } }
        public string CompanyMainTelephoneNumber { get { return Get<string>(); } set { Set(value); } }
        public string HomeFaxNumber { get { return Get<string>(); } set { Set(value); } }
        public string HomeTelephoneNumber { get { return Get<string>(); } set { Set(value); } }
        public string Home2TelephoneNumber { get { return Get<string>(); } set { Set(value); } }
        public string ISDNNumber { get { return Get<string>(); } set { Set(value); } }
        public string MobileTelephoneNumber { get { return Get<string>(); } set { Set(value); } }
        public string OtherFaxNumber { get { return Get<string>(); } set { Set(value); } }
        public string OtherTelephoneNumber { get { return Get<string>(); } set { Set(value); } }
        public string PagerNumber { get { return Get<string>(); } set { Set(value); } }
        public string PrimaryTelephoneNumber { get { return Get<string>(); } set { Set(value); } }
        public string RadioTelephoneNumber { get { return Get<string>(); } set { Set(value); } }
        public string TTYTDDTelephoneNumber { get { return Get<string>(); } set { Set(value); } }
        public string TelexNumber { get { return Get<string>(); } set { Set(value); } }
        public string Account { get { return Get<string>(); } set { Set(value); } }
        public string AssistantName { get { return Get<string>(); } set { Set(value); } }
        public string BillingInformation { get { return Get<string>(); } set { Set(value); } }
        public string Categories { get { return Get<string>(); } set { Set(value); } }
        public string Children { get { return Get<string>(); } set { Set(value); } }
        public string Email1Address { get { return Get<string>(); } set { Set(value); } }
        public string Email2Address { get { return Get<string>(); } set { Set(value); } }
        public string Email2DisplayName { get { return Get<string>(); } set { Set(value); } }
        public string Email3Address { get { return Get<string>(); } set { Set(value); } }
        public string Email3DisplayName { get { return Get<string>(); } set { Set(value); } }
        public string GovernmentIDNumber { get { return Get<string>(); } set { Set(value); } }
        public string Hobby { get { return Get<string>(); } set { Set(value); } }
        public string InternetFreeBusyAddress { get { return Get<string>(); } set { Set(value); } }
        public string Language { get { return Get<string>(); } set { Set(value); } }
        public string ManagerName { get { return Get<string>(); } set { Set(value); } }
        public string Mileage { get { return Get<string>(); } set { Set(value); } }
        public string OfficeLocation { get { return Get<string>(); } set { Set(value); } }
        public string OrganizationalIDNumber { get { return Get<string>(); } set { Set(value); } }
        public string Profession { get { return Get<string>(); } set { Set(value); } }
        public string ReferredBy { get { return Get<string>(); } set { Set(value); } }
        public string Spouse { get { return Get<string>(); } set { Set(value); } }
        public string User1 { get { return Get<string>(); } set { Set(value); } }
        public string User2 { get { return Get<string>(); } set { Set(value); } }
        public string User3 { get { return Get<string>(); } set { Set(value); } }
        public string User4 { get { return Get<string>(); } set { Set(value); } }
        public string WebPage { get { return Get<string>(); } set { Set(value); } }
        public object Anniversary { get { return Get<DateTime>(); } set { Set(value); } }
        public object Birthday { get { return Get<DateTime>(); } set { Set(value); } }
        public OlGender Gender { get { return Get<OlGender>(); } set { Set(value); } }
        public OlSensitivity Sensitivity { get { return Get<OlSensitivity>(); } set { Set(value); } }
    }

    public class Appointment : Item, _AppointmentItem
    {
        public Appointment(Folder folder, ItemData data) : base(folder, data) { }

        public bool ReminderSet { get { return Get<bool>(); } set { Set(value); } }
        public string Subject { get { return Get<string>(); } set { Set(value); } }
        public string Location { get { return Get<string>(); } set { Set(value); } }
        public object Start { get { return Get<DateTime>(); } set { Set(value); } }
        public int Duration { get { return Get<int>(); } set { Set(value); } }
        public string Body { get { return Get<string>(); } set { Set(value); } }
    }
}
