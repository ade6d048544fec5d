/*
 * Hosts the service in-process through OWIN and catches its outgoing mail with a minimal SMTP
 * listener. It gives the tests an HttpClient, direct MySQL reads and a way to wait for a mail. The
 * constructor points each mail list in Settings.Instance at its own @localhost address, so
 * WaitForMail can tell which list a mail went to. ServiceCollection has xUnit build one instance
 * for every class in the "Service" collection and dispose it after them. Mails is filled by the
 * background accept loop and read by WaitForMail, both under a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Owin.Hosting;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JalneNia.DataInterfaceServer.Tests
{
    // Starts the service as Program does (Startup on 8080 and 8443) and a small SMTP sink on 127.0.0.1:2525.
    public class ServiceFixture : IDisposable
    {
        private readonly IDisposable m_Host;
        private readonly TcpListener m_Smtp = new TcpListener(IPAddress.Loopback, 2525);

        public ServiceFixture()
        {
            var settings = Settings.Instance;
            settings.UserEmailList = "user@localhost";
            settings.ErrorEmailList = "error@localhost";
            settings.SuccessBookingEmailList = "booking@localhost";
            settings.SuccessCancelEmailList = "cancel@localhost";
            // The listener is started before the accept loop runs, so AcceptTcpClientAsync has a
            // bound socket. The loop's task is not awaited.
            m_Smtp.Start();
            Task.Run(ReceiveMails);
            m_Host = WebApp.Start<Startup>(new StartOptions { Urls = { "http://localhost:8080/", "https://localhost:8443/" } });
        }

        /// <summary>
        /// Relative URLs go to plain http on 8080, and tests reach https by passing absolute URLs.
        /// </summary>
        public HttpClient Client { get; } = new HttpClient { BaseAddress = new Uri("http://localhost:8080/") };
        public List<string> Mails { get; } = new List<string>();

        public string NewReservation(Action<JObject> change = null)
        {
            var json = JObject.Parse(File.ReadAllText("reservation.json"));
            // "T" plus the first 12 hex digits of a new GUID gives a 13-character number that
            // differs on every call and every run.
            json["trip"]["reservationNumber"] = "T" + Guid.NewGuid().ToString("N").Substring(0, 12);
            // The change runs after the number is set, so it can also remove or alter the number.
            change?.Invoke(json);
            return json.ToString();
        }

        public HttpResponseMessage Post(string url, string json, bool gzip = false)
        {
            // A null body becomes an empty string, so Post(url, null) sends an empty request.
            HttpContent content = new StringContent(json ?? string.Empty, Encoding.UTF8, "application/json");
            if (gzip)
            {
                var data = new MemoryStream();
                var bytes = Encoding.UTF8.GetBytes(json);
                // The GZipStream is disposed before ToArray, so the gzip footer is already written
                // into the buffer.
                using (var zip = new GZipStream(data, CompressionMode.Compress))
                    zip.Write(bytes, 0, bytes.Length);
                content = new ByteArrayContent(data.ToArray());
                // ByteArrayContent carries no content type, so JSON is declared here along with
                // the gzip encoding.
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                content.Headers.ContentEncoding.Add("gzip");
            }
            return Client.PostAsync(url, content).Result;
        }

        public static JObject Json(HttpResponseMessage response) => JObject.Parse(response.Content.ReadAsStringAsync().Result);

        public static List<Dictionary<string, object>> Query(string sql, string reservationNumber)
        {
            var rows = new List<Dictionary<string, object>>();
            using (var connection = new MySqlConnection("Server=127.0.0.1;Database=jalnenia;User ID=jalnenia;Password=jalnenia"))
            using (var command = new MySqlCommand(sql, connection))
            {
                connection.Open();
                command.Parameters.AddWithValue("@ref", reservationNumber);
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        var row = new Dictionary<string, object>();
                        for (var i = 0; i < reader.FieldCount; i++)
                            row[reader.GetName(i)] = reader.GetValue(i);
                        rows.Add(row);
                    }
            }
            return rows;
        }

        public string WaitForMail(string text)
        {
            // 100 tries with a 50 ms sleep wait about five seconds. It returns null when no mail
            // matches, so the caller's assert then fails.
            for (var i = 0; i < 100; i++)
            {
                lock (Mails)
                    foreach (var mail in Mails)
                        if (mail.Contains(text))
                            return mail;
                Thread.Sleep(50);
            }
            return null;
        }

        /// <summary>
        /// Serves one connection at a time. It greets with 220, records every line it reads and
        /// answers 250 to each command. After DATA it answers 354 and copies lines until a lone "."
        /// or the end of the stream, and on QUIT it answers 221 and closes. The whole transcript,
        /// commands, headers and body, is stored as one mail, even when the client disconnects
        /// without QUIT.
        /// </summary>
        private async Task ReceiveMails()
        {
            while (true)
            {
                using (var client = await m_Smtp.AcceptTcpClientAsync())
                using (var stream = client.GetStream())
                using (var reader = new StreamReader(stream))
                using (var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" })
                {
                    var mail = new StringBuilder();
                    writer.WriteLine("220 localhost");
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        mail.AppendLine(line);
                        if (line.StartsWith("DATA"))
                        {
                            writer.WriteLine("354 go on");
                            // The closing "." is not recorded, and a null read, meaning the
                            // connection closed, also ends the message.
                            while ((line = reader.ReadLine()) != "." && line != null)
                                mail.AppendLine(line);
                        }
                        // line can be null after the DATA loop, so it is checked before
                        // StartsWith.
                        if (line != null && line.StartsWith("QUIT"))
                        {
                            writer.WriteLine("221 bye");
                            break;
                        }
                        // This also answers the end of DATA, acknowledging the message.
                        writer.WriteLine("250 OK");
                    }
                    lock (Mails)
                        Mails.Add(mail.ToString());
                }
            }
        }

        /// <summary>
        /// The host is stopped before the listener that stands in for its mail server.
        /// </summary>
        public void Dispose()
        {
            m_Host.Dispose();
            m_Smtp.Stop();
        }
    }

    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }
}
