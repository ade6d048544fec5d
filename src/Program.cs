/*
 * Starts an OWIN host for Startup on localhost, http on port 8080 and https on port 8443, then
 * sleeps forever so the using block never disposes the host.
 */
using System.Threading;
using Microsoft.Owin.Hosting;

namespace JalneNia.DataInterfaceServer
{
    public static class Program
    {
        public static void Main()
        {
            using (WebApp.Start<Startup>(new StartOptions { Urls = { "http://localhost:8080/", "https://localhost:8443/" } }))
                Thread.Sleep(Timeout.Infinite);
        }
    }
}
