/*
 * Main builds an ASP.NET application domain over the folder above the executable, with a Program
 * proxy inside it. Open runs in that domain and starts the ServiceHost, and Main prints the first
 * endpoint's address before blocking forever.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.Threading;
using System.Web.Hosting;

namespace GTNExpertSyncService
{
    /// <summary>
    /// Запуск службы вне IIS: среда ASP.NET для папки службы и ServiceHost по её Web.config
    /// </summary>
    public class Program : MarshalByRefObject
    {
        private static ServiceHost host;

        public static void Main()
        {
            // For a BaseDirectory of C:\svc\bin\ this gives C:\svc.
            string serviceFolder = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\'));
            var program = (Program)ApplicationHost.CreateApplicationHost(typeof(Program), "/", serviceFolder);
            Console.WriteLine("GTNExpertSyncService listens on " + program.Open());
            Thread.Sleep(Timeout.Infinite);
        }

        public string Open()
        {
            host = new ServiceHost(typeof(GTNExpertSyncService));
            host.Open();
            return host.Description.Endpoints[0].Address.ToString();
        }
    }
}
