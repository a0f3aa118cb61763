// Stand-in for the TeldeMex web API (outlookapi.php) that apiWorker calls.
// apiWorker's URL names the real server, so this listens on 127.0.0.1 as an HTTP proxy: start Outlook with
// http_proxy=http://127.0.0.1:PORT and every request of the add-in arrives here. Like the real API it answers over
// HTTPS only: the proxy's CONNECT tunnel is served with teldemex.pfx, a certificate for www.service.example that the
// user trusts once with `cert-sync --user data/teldemex.crt`.
// Data folder: accounts.txt (one "user password" per line), legislators.xml (root Legislators), events.xml (root Events).
// Usage: mono TeldeMexApi.exe [port, default 8080] [data folder, default the data folder beside the program]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace TeldeMexApi
{
    public class ApiServer : IDisposable
    {
        private readonly TcpListener listener;
        private readonly string dataFolder;
        private readonly X509Certificate2 certificate;

        public ApiServer(int port, string dataFolder)
        {
            this.dataFolder = dataFolder;
            using (var pfx = new MemoryStream())
            {
                typeof(ApiServer).Assembly.GetManifestResourceStream("TeldeMexApi.teldemex.pfx").CopyTo(pfx);
                certificate = new X509Certificate2(pfx.ToArray(), "");
            }
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            string data = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            using (var server = new ApiServer(port, data))
            {
                Console.WriteLine("TeldeMex API stand-in: proxy on http://127.0.0.1:{0}/, data in {1}", server.Port, data);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    return;
                }
                using (client)
                try
                {
                    Stream stream = client.GetStream();
                    string[] requestLine = ReadRequest(stream);
                    bool secure = requestLine[0] == "CONNECT";
                    if (secure)
                    {
                        Write(stream, Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
                        var ssl = new SslStream(stream);
                        ssl.AuthenticateAsServer(certificate);
                        stream = ssl;
                        requestLine = ReadRequest(stream);
                    }
                    string body;
                    try
                    {
                        if (!secure)
                            throw new NotSupportedException("the API answers over HTTPS only");
                        body = Answer(new Uri(new Uri("http://localhost/"), requestLine.Length > 1 ? requestLine[1] : "/"));
                    }
                    catch (Exception ex)
                    {
                        body = "error: " + ex.Message;
                    }
                    byte[] content = Encoding.UTF8.GetBytes(body);
                    byte[] head = Encoding.ASCII.GetBytes(string.Format(
                        "HTTP/1.1 200 OK\r\nContent-Type: text/xml; charset=utf-8\r\nContent-Length: {0}\r\nConnection: close\r\n\r\n", content.Length));
                    Write(stream, head);
                    Write(stream, content);
                    stream.Close();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("{0} connection dropped: {1}", DateTime.Now, ex.Message);
                }
            }
        }

        private static string[] ReadRequest(Stream stream)
        {
            var reader = new StreamReader(stream, Encoding.ASCII);
            string[] requestLine = (reader.ReadLine() ?? "").Split(' ');
            while (!string.IsNullOrEmpty(reader.ReadLine())) { }
            return requestLine;
        }

        private static void Write(Stream stream, byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
        }

        public string Answer(Uri url)
        {
            var query = new Dictionary<string, string>();
            foreach (string pair in url.Query.TrimStart('?').Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0)
                    query[Uri.UnescapeDataString(pair.Substring(0, eq))] = Uri.UnescapeDataString(pair.Substring(eq + 1));
            }
            Console.WriteLine("{0} {1} as {2}", DateTime.Now, Get(query, "action"), Get(query, "username"));
            if (!url.AbsolutePath.EndsWith("/outlookapi.php"))
                return "";
            if (!Authenticated(Get(query, "username"), Get(query, "password")))
                return "badauth";
            switch (Get(query, "action"))
            {
                case "testauthsettings":
                    return "goodauth";
                case "legroster":
                    return File.ReadAllText(Path.Combine(dataFolder, "legislators.xml"));
                case "calevents":
                    DateTime first = DateTime.Parse(Get(query, "startDate"), CultureInfo.InvariantCulture);
                    DateTime last = DateTime.Parse(Get(query, "endDate"), CultureInfo.InvariantCulture).AddDays(1);
                    XDocument events = XDocument.Load(Path.Combine(dataFolder, "events.xml"));
                    events.Root.Elements("Event").Where(e =>
                    {
                        DateTime at = DateTime.Parse((string)e.Element("DateTime"), CultureInfo.InvariantCulture);
                        return at < first || at >= last;
                    }).Remove();
                    return events.ToString();
            }
            return "";
        }

        private static string Get(Dictionary<string, string> query, string name)
        {
            string value;
            return query.TryGetValue(name, out value) ? value : "";
        }

        private bool Authenticated(string user, string passwordMd5)
        {
            foreach (string line in File.ReadAllLines(Path.Combine(dataFolder, "accounts.txt")))
            {
                string[] account = line.Trim().Split(new[] { ' ' }, 2);
                if (account.Length == 2 && account[0] == user && Md5Hex(account[1]) == passwordMd5)
                    return true;
            }
            return false;
        }

        private static string Md5Hex(string text)
        {
            using (MD5 md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
