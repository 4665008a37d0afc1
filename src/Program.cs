/*
 * Hosts CTSImportImpl as a WCF service, prints each configured endpoint address, and keeps it open
 * until Enter is pressed on the console.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace MinoTia.EVS.CTSService
{
    public static class Program
    {
        public static void Main()
        {
            using (ServiceHost host = new ServiceHost(typeof(CTSImportImpl)))
            {
                host.Open();
                foreach (ServiceEndpoint endpoint in host.Description.Endpoints)
                    Console.WriteLine("CTS import service listening on " + endpoint.Address);
                Console.WriteLine("Press Enter to stop.");
                // Blocks here; the host serves calls until a line is read.
                Console.ReadLine();
                host.Close();
            }
        }
    }
}
