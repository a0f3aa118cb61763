// Stand-in for Microsoft.Office.Interop.Outlook, Outlook's primary interop assembly, which NuGet does not serve.
// It holds only the interfaces, members and enums that TeldeMex Sync uses; stubs/Outlook implements them.
// Dates are declared as object: Mono's COM marshaler carries a DateTime only inside a VARIANT.
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlItemType { olAppointmentItem = 1, olContactItem = 2 }
    public enum OlUserPropertyType { olText = 1 }
    public enum OlGender { olUnspecified = 0, olFemale = 1, olMale = 2 }
    public enum OlSensitivity { olNormal = 0, olPersonal = 1, olPrivate = 2, olConfidential = 3 }

    [ComImport, Guid("5A6C1E20-7B41-4D8E-9C01-3F0D2B6E1A01"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface _Application
    {
        NameSpace GetNamespace(string Type);
    }

    [ComImport, Guid("5A6C1E20-7B41-4D8E-9C01-3F0D2B6E1A02"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface NameSpace
    {
        MAPIFolder GetFolderFromID(string EntryIDFolder, object EntryIDStore);
        MAPIFolder PickFolder();
    }

    [ComImport, Guid("5A6C1E20-7B41-4D8E-9C01-3F0D2B6E1A03"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface MAPIFolder
    {
        Items Items { get; }
        string EntryID { get; }
        string StoreID { get; }
        string Name { get; }
    }

    [ComImport, Guid("5A6C1E20-7B41-4D8E-9C01-3F0D2B6E1A04"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface Items
    {
        object GetFirst();
        object GetNext();
        /// <summary>
        /// Add takes an OlItemType in this stub, while the interop's Items.Add takes an optional
        /// object, so every call here must pass the type.
        /// </summary>
        object Add(OlItemType Type);
        Items Restrict(string Filter);
    }

    [ComImport, Guid("5A6C1E20-7B41-4D8E-9C01-3F0D2B6E1A05"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface UserProperties
    {
        int Count { get; }
        UserProperty this[object Index] { get; }
        UserProperty Add(string Name, OlUserPropertyType Type, object AddToFolderFields, object DisplayFormat);
    }

    [ComImport, Guid("5A6C1E20-7B41-4D8E-9C01-3F0D2B6E1A06"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface UserProperty
    {
        string Name { get; }
        object Value { get; set; }
    }

    [ComImport, Guid("5A6C1E20-7B41-4D8E-9C01-3F0D2B6E1A07"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface _ContactItem
    {
        UserProperties UserProperties { get; }
        string EntryID { get; }
        void Save();
        void Delete();
        string Title { get; set; }
        string FirstName { get; set; }
        string LastName { get; set; }
        string Suffix { get; set; }
        string CompanyName { get; set; }
        string Department { get; set; }
        string JobTitle { get; set; }
        string BusinessAddressStreet { get; set; }
        string BusinessAddressCity { get; set; }
        string BusinessAddressState { get; set; }
        string BusinessAddressPostalCode { get; set; }
        string BusinessAddressCountry { get; set; }
        string HomeAddressStreet { get; set; }
        string HomeAddressCity { get; set; }
        string HomeAddressState { get; set; }
        string HomeAddressPostalCode { get; set; }
        string HomeAddressCountry { get; set; }
        string OtherAddressStreet { get; set; }
        string OtherAddressCity { get; set; }
        string OtherAddressState { get; set; }
        string OtherAddressPostalCode { get; set; }
        string OtherAddressCountry { get; set; }
        string AssistantTelephoneNumber { get; set; }
        string BusinessFaxNumber { get; set; }
        string BusinessTelephoneNumber { get; set; }
        string Business2TelephoneNumber { get; set; }
        string CallbackTelephoneNumber { get; set; }
        string CarTelephoneNumber { get; set; }
        string CompanyMainTelephoneNumber { get; set; }
        string HomeFaxNumber { get; set; }
        string HomeTelephoneNumber { get; set; }
        string Home2TelephoneNumber { get; set; }
        string ISDNNumber { get; set; }
        string MobileTelephoneNumber { get; set; }
        string OtherFaxNumber { get; set; }
        string OtherTelephoneNumber { get; set; }
        string PagerNumber { get; set; }
        string PrimaryTelephoneNumber { get; set; }
        string RadioTelephoneNumber { get; set; }
        string TTYTDDTelephoneNumber { get; set; }
        string TelexNumber { get; set; }
        string Account { get; set; }
        string AssistantName { get; set; }
        string BillingInformation { get; set; }
        string Categories { get; set; }
        string Children { get; set; }
        string Email1Address { get; set; }
        string Email2Address { get; set; }
        string Email2DisplayName { get; set; }
        string Email3Address { get; set; }
        string Email3DisplayName { get; set; }
        string GovernmentIDNumber { get; set; }
        string Hobby { get; set; }
        string InternetFreeBusyAddress { get; set; }
        string Language { get; set; }
        string ManagerName { get; set; }
        string Mileage { get; set; }
        string OfficeLocation { get; set; }
        string OrganizationalIDNumber { get; set; }
        string Profession { get; set; }
        string ReferredBy { get; set; }
        string Spouse { get; set; }
        string User1 { get; set; }
        string User2 { get; set; }
        string User3 { get; set; }
        string User4 { get; set; }
        string WebPage { get; set; }
        object Anniversary { get; set; }
        object Birthday { get; set; }
        OlGender Gender { get; set; }
        OlSensitivity Sensitivity { get; set; }
    }

    /// <summary>
    /// In the interop, ContactItem also inherits the item events interface; here it adds nothing to
    /// _ContactItem, so no item events can be hooked.
    /// </summary>
    [ComImport, Guid("5A6C1E20-7B41-4D8E-9C01-3F0D2B6E1A08"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ContactItem : _ContactItem
    {
    }

    [ComImport, Guid("5A6C1E20-7B41-4D8E-9C01-3F0D2B6E1A09"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface _AppointmentItem
    {
        UserProperties UserProperties { get; }
        string EntryID { get; }
        void Save();
        void Delete();
        bool ReminderSet { get; set; }
        string Subject { get; set; }
        string Location { get; set; }
        object Start { get; set; }
        int Duration { get; set; }
        string Body { get; set; }
    }
}
