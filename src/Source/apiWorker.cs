/*
 * Fetches a legislator contact list and calendar events from a remote web API as XML and
 * deserializes them into XmlContacts and XmlEvents. Each request URL is built by GetUrl from the
 * user's name, an MD5 hex digest of the password and an action name. Before going to the network,
 * GetContacts and GetEvents ask getCachedResult, which can return XML from files in a folder named
 * by a per-user registry value. A "badauth" reply sets the flag behind BadAuthentication and
 * yields null. TestLogin checks the credentials without parsing any XML.
 */
using System;
using System.Collections.Generic;
using AddinExpress;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace TelriNor
{
    class apiWorker
    {
        /// <summary>
        /// Read from SyncSettings.Current when the instance is created; GetUrl reads UserName and
        /// Password from it on every request.
        /// </summary>
        public UserInfo UserInfo = SyncSettings.Current.UserInfo;

        private string GetUrl(string action)
        {
            string password;
            // The password is hashed over its UTF-8 bytes, and each byte becomes two lowercase hex
            // digits (byte 10 gives "0a"), so the digest is always 32 characters.
            using (MD5 md5 = MD5.Create())
            {
                byte[] hashBytes = md5.ComputeHash(Encoding.UTF8.GetBytes(this.UserInfo.Password));
                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    builder.Append(hashBytes[i].ToString("x2"));
                }
                password = builder.ToString();
            }

            return string.Format("https://www.service.example/outlookinteg/outlookapi.php?username={0}&password={1}&action={2}", UserInfo.UserName, password, action);
        }

        private static WebClient GetClient()
        {
            WebClient cl = new WebClient();
            // If the default proxy cannot be read, the exception is swallowed and the client keeps
            // its own proxy setting.
            try
            {
                WebProxy proxy = WebProxy.GetDefaultProxy();
                proxy.UseDefaultCredentials = true;
                cl.Proxy = proxy;
            }
            catch { }
            return cl;
        }

        /// <summary>
        /// Shared by all instances; each instance takes the next value the first time it finds the
        /// debug folder, so instances get the numbers 1, 2, 3 in that order.
        /// </summary>
        private static int sessionCounter;
        private int thisCounter = 0;

        /// <summary>
        /// Set only by GetContacts and GetEvents, and never cleared within an instance.
        /// </summary>
        private bool badAuth;
        public bool BadAuthentication
        {
            get
            {
                return badAuth;
            }
        }

        public XmlContacts GetContacts()
        {
            string result = getCachedResult("contacts");

            // The "badauth" check below runs only for a network reply, not for text read from a
            // file.
            if (result == null)
            {
                using (WebClient cl = GetClient())
                {
                    result = cl.DownloadString(GetUrl("legroster"));
                }
                if(result == "badauth")
                {
                    this.badAuth = true;
                    return null;
                }
            }

            if (string.IsNullOrEmpty(result))
                return null;

            using (StringReader sr = new StringReader(result))
            {
                XmlSerializer serializer = new XmlSerializer(
                    typeof(XmlContacts)
                    );
                XmlContacts c = (XmlContacts)serializer.Deserialize(sr);
                // A document with no legislators, or an empty list of them, is reported as null,
                // the same as an empty reply.
                if (c != null)
                {
                    if (c.Legislators == null)
                        return null;
                    if (c.Legislators.Length == 0)
                        return null;
                }
                return c;
            }
        }

        
        /// <summary>
        /// Zero-padded year-month-day for the query string; the time of day is dropped.
        /// </summary>
        static string ToUrlQuery(DateTime dt)
        {
            return string.Format("{0:0000}-{1:00}-{2:00}", dt.Year, dt.Month, dt.Day);
        }

        /// <summary>
        /// Returns null unless the registry value names an existing folder holding a matching file;
        /// otherwise the file's text replaces the API reply.
        /// </summary>
        private string getCachedResult(string fn)
        {
            using(RegistryKey reg = Registry.CurrentUser.OpenSubKey(@"Software\teldemex.com"))
            {
                if(reg != null)
                {
                    string dir = reg.GetValue("debugXmlFolder", null) as string;
                    if (!string.IsNullOrEmpty(dir))
                    {
                        if(System.IO.Directory.Exists(dir))
                        {
                            if(thisCounter == 0)
                            {
                                sessionCounter++;
                                thisCounter = sessionCounter;
                            }

                            // The hint path comes from the plain name, so it is always fn plus
                            // ".txt", even when the numbered file is used.
                            string fpath = Path.Combine(dir, fn + ".xml");
                            string fpath_hint = Path.ChangeExtension(fpath, ".txt");
                    

                            if(!File.Exists(fpath))
                            {
                                // Falls back to a per-instance file: the "events" lookup from
                                // instance 2 reads "events2.xml".
                                fpath = Path.Combine(dir, fn + thisCounter.ToString() + ".xml" );
                            }

                            if(File.Exists(fpath))
                            {
                                try
                                {
                                    // Records which file was used; a failed write is ignored and
                                    // the content is still returned.
                                    File.WriteAllText(fpath_hint, Path.GetFileName(fpath));
                                } catch { /* oh well */ }
                                return File.ReadAllText(fpath);
                            }
                            else
                            {
                                try
                                {
                                    File.WriteAllText(fpath_hint, string.Format("files {0}, {1} are not found, using API",Path.GetFileName(fpath), fn + ".xml"));
                                }
                                catch { /* oh well */ }
                            }
                            

                        }
                    }
                }
            }

            return null;
        }

        public XmlEvents GetEvents(DateTime from, DateTime to)
        {
            string result = getCachedResult("events");

            if (result == null)
            {
                using (WebClient cl = GetClient())
                {
                    // The start date is moved back one day, so the range sent begins the day
                    // before from.
                    result = cl.DownloadString(GetUrl("calevents") +
                        string.Format("&startDate={0}&endDate={1}&synctype=1", ToUrlQuery(from.AddDays(-1)), ToUrlQuery(to))
                        );
                }
                if(result == "badauth")
                {
                    this.badAuth = true;
                    return null;
                }
            }

            if (string.IsNullOrEmpty(result))
                return null;

            using (StringReader sr = new StringReader(result))
            {
                XmlSerializer serializer = new XmlSerializer(
                    typeof(XmlEvents)
                    );
                XmlEvents evts = (XmlEvents)serializer.Deserialize(sr);
                if (evts.Events != null)
                {
                    List<XmlEvent> list = new List<XmlEvent>(evts.Events);
                    // Events without an ID are dropped, and the array is replaced only when at
                    // least one was removed.
                    if (list.RemoveAll(e => string.IsNullOrEmpty(e.ID)) > 0)
                    {
                        evts.Events = list.ToArray();
                    }
                }
                // An empty result, including one emptied by the filter above, is returned as null.
                return evts.Events == null || evts.Events.Length == 0 ? null : evts;
            }
        }

        public bool TestLogin()
        {
            string text;
            using (WebClient cl = GetClient())
            {
                text = cl.DownloadString(GetUrl("testauthsettings"));
            }

            // Only the exact replies "goodauth" and "badauth" give a result; any other reply
            // throws, with an empty reply given its own message.
            switch (text)
            {
                case "goodauth":
                    return true;
                case "badauth":
                    return false;    
            }
            if (string.IsNullOrEmpty(text))
                throw new ApplicationException(
                    "Cannot authenticate: Empty response to login sequence"
                    );
            throw new ApplicationException(
                string.Format(
                    "Cannot authenticate: Unknown response to login sequence: {0}",
                    text
                )
                );
        }
    }
}
