using System;
using System.Net; 
using System.Net.Mail; 
using System.Net.Sockets; 
using System.Net.NetworkInformation; 

namespace _velriLix
{
    class localDeviceQuery
    {
        public string username;
        public string password;

        /// <summary>
        /// Reverse-resolves an address to its host name. It never throws: it returns
        /// "[OK]::::name::::" or "[ERROR]::::" followed by the exception text.
        /// </summary>
        public string getLocalDevice(string theIP)
        {
            String local = "";

            try
            {
                System.Net.IPHostEntry e = System.Net.Dns.GetHostEntry(theIP);
                local = "[OK]::::" + e.HostName + "::::";

            }
            catch (Exception x)
            {
                local = "[ERROR]::::" + x.ToString();
            }
            return local;
        }

    }

}
