/*
 * Finds the machine's IPv4 networks, pings every host of one /24 subnet in parallel, then probes
 * each host that answered with an HTTP request for /AOB and lists those that replied. GetAllIP
 * fills the parallel per-network lists, indexed by network number, and picks one network.
 * pingAllIPsInSubnet and FindAllAOB each start one thread per address and poll until all threads
 * end. Pinging writes to `results` and probing writes to `AOBFound`, so the ping step must finish
 * before the probe step starts.
 */
using System;
using System.Collections;
using System.Threading;
using Microsoft.VisualBasic.CompilerServices;

namespace ConsoleApplication1
{
    static class Module1
    {
        /// <summary>
        /// Parallel lists that hold one entry per IPv4 address found, so the same index refers to
        /// the same network in each list; the subnet mask and gateway lists are padded with "N/A"
        /// to keep that alignment.
        /// </summary>
        static ArrayList HostName = new ArrayList();
        static ArrayList IPv4 = new ArrayList();
        static ArrayList SubnetMask = new ArrayList();
        static ArrayList SystemGateWay = new ArrayList();
        static ArrayList DNS1 = new ArrayList();
        static ArrayList DNS2 = new ArrayList();

        /// <summary>
        /// Number of IPv4 networks recorded so far; during GetAllIP it is also the index of the
        /// network being filled.
        /// </summary>
        static int NetworkCount = 0;
        /// <summary>
        /// Index of the network chosen for scanning: the last network found that has an IPv4
        /// gateway, or 0 if none has one.
        /// </summary>
        static int highPossibility = 0;
        /// <summary>
        /// Addresses that answered a ping, added from many threads, so writes lock on the list
        /// itself.
        /// </summary>
        static ArrayList results = new ArrayList();
        /// <summary>
        /// Hosts that answered the /AOB request, filled under a lock by the probe threads.
        /// </summary>
        static ArrayList AOBFound = new ArrayList();

        /// <summary>
        /// Ping threads and probe threads share this list; FindAllAOB clears it before adding its
        /// own threads.
        /// </summary>
        static ArrayList threads = new ArrayList();

        [STAThread]
        public static void Main()
        {
            Console.WriteLine("Home Dynamic Local Area Network Scanning Utlities");
            // Must run first, because every later step reads the lists and the index filled here.
            GetAllIP();
            if (NetworkCount > 1)
                Console.WriteLine("Multiple Network Found. Auto-selecting network " + highPossibility + ".\r\nSelected gateway: " + SystemGateWay[highPossibility] + ".");
            if (NetworkCount > 0)
                pingAllIPsInSubnet(highPossibility);
            Console.WriteLine("IP Scanning Done.");
            results.Sort();
            Console.WriteLine("The following IPs respond to ping");
            FindAllAOB();
            Console.WriteLine("AOB System are located on these hosts: ");
            int i = 0;
            int loopTo = AOBFound.Count - 1;
            for (i = 0; i <= loopTo; i++)
                Console.WriteLine(AOBFound[i]);
            // The browser opens only when exactly one host answered; with several hosts the user
            // picks one from the printed list.
            if (AOBFound.Count == 1)
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("http://" + AOBFound[0]) { UseShellExecute = true });
            Console.WriteLine("DONE");
            Console.Read();
        }

        public static void FindAllAOB()
        {
            threads.Clear();
            int i;
            int loopTo = results.Count - 1;
            for (i = 0; i <= loopTo; i++)
            {
                string thisip = Conversions.ToString(results[i]);
                // thisip is declared inside the loop, so each lambda captures its own copy and
                // each thread probes a different address.
                Thread thread = new Thread(() => SendWebRequest(thisip));
                threads.Add(thread);
                thread.Start();
                Console.WriteLine("Starting AOB connection on : " + thisip);
            }

            // Starting at the thread count means the wait loop runs at least once, unless no host
            // answered a ping.
            int ThreadAlive = results.Count;
            int lastCount = 0;
            while (ThreadAlive > 0)
            {
                ThreadAlive = 0;
                int j;
                int loopTo1 = threads.Count - 1;
                for (j = 0; j <= loopTo1; j++)
                {
                    // IsAlive is read through late binding because the list stores plain objects.
                    if (Conversions.ToBoolean(NewLateBinding.LateGet(threads[j], null, "IsAlive", new object[] { }, null, null, null)))
                        ThreadAlive += 1;
                }

                // A count is printed only when it changes, so a 200 ms poll does not repeat the
                // same line.
                if (ThreadAlive != lastCount)
                    Console.WriteLine("Still waiting " + Conversions.ToString(ThreadAlive) + " threads to end.");
                lastCount = ThreadAlive;
                Thread.Sleep(200);
            }
        }

        public static void SendWebRequest(object ip)
        {
            System.Net.WebRequest request;
            try
            {
                // Any response that does not throw counts as found; error responses raise
                // WebException and go to the catch.
                request = System.Net.WebRequest.Create("http://" + ip + "/AOB");
                using System.Net.WebResponse response = request.GetResponse();
                Console.WriteLine("AOB System Found on " + ip);
                lock (AOBFound)
                    AOBFound.Add(ip);
            }
            catch (System.Net.WebException ex)
            {
                Console.WriteLine("AOB not found on ip: " + ip);
            }
        }

        public static object getMaskValue(object mask)
        {
            if (Operators.ConditionalCompareObjectEqual(mask, "255.255.255.0", false))
            {
                return 1;
            }
            else if (Operators.ConditionalCompareObjectEqual(mask, "255.255.0.0", false))
            {
                return 2;
            }
            else
            {
                return -1;
            }
        }

        public static void pingAllIPsInSubnet(int networkid)
        {
            string currentip = Conversions.ToString(IPv4[networkid]);
            string subnetmask = Conversions.ToString(SubnetMask[networkid]);
            // Only code 1 is scanned; code 2 and code -1 only print a message.
            int maskvalue = Conversions.ToInteger(getMaskValue(subnetmask));

            if (maskvalue != -1)
            {
                if (maskvalue == 1)
                {
                    int i = 1;
                    do
                    {
                        string thisip = currentip.Substring(0, currentip.LastIndexOf(".")) + "." + i.ToString();
                        Thread thread = new Thread(() => CheckIfIpAlive(thisip));
                        threads.Add(thread);
                        thread.Start();
                        Console.WriteLine("Starting thread to connect : " + thisip);
                        i += 1;
                    }
                    while (i <= 254);

                    // Waits the same way as FindAllAOB, polling IsAlive every 200 ms until every
                    // thread in the list has ended.
                    int ThreadAlive = 254;
                    int lastCount = 0;
                    while (ThreadAlive > 0)
                    {
                        ThreadAlive = 0;
                        int j;
                        int loopTo1 = threads.Count - 1;
                        for (j = 0; j <= loopTo1; j++)
                        {
                            if (Conversions.ToBoolean(NewLateBinding.LateGet(threads[j], null, "IsAlive", new object[] { }, null, null, null)))
                                ThreadAlive += 1;
                        }

                        if (ThreadAlive != lastCount)
                            Console.WriteLine("Still waiting " + Conversions.ToString(ThreadAlive) + " threads to end.");
                        lastCount = ThreadAlive;
                        Thread.Sleep(200);
                    }
                }
                else if (maskvalue == 2)
                {
                    Console.Write("Currently not supported");
                }
            }
            else
            {
                Console.Write("Network too big. Please set up manually.");
            }
        }

        public static void CheckIfIpAlive(object thisip)
        {
            // tryPing returns a boxed bool, so it is compared as an object to true.
            if (Operators.ConditionalCompareObjectEqual(tryPing(Conversions.ToString(thisip)), true, false))
                lock (results)
                    results.Add(thisip);
        }

        /// <summary>
        /// Pads a number to three digits: 7 gives "007", 42 gives "042", and 100 or more is
        /// returned unchanged.
        /// </summary>
        private static object FillZeros(object val)
        {
            if (Operators.ConditionalCompareObjectLess(val, 10, false))
            {
                return "00" + val.ToString();
            }
            else if (Operators.ConditionalCompareObjectLess(val, 100, false))
            {
                return "0" + val.ToString();
            }
            else
            {
                return val.ToString();
            }
        }

        public static void GetAllIP()
        {
            HostName.Add(System.Net.Dns.GetHostName());
            // NetworkCount is 0 here, so this resolves the local host name just added; each IPv4
            // address it returns becomes one network.
            foreach (object ip in System.Net.Dns.GetHostEntry(Conversions.ToString(HostName[NetworkCount])).AddressList)
            {
                if (Operators.ConditionalCompareObjectEqual(NewLateBinding.LateGet(ip, null, "AddressFamily", new object[] { }, null, null, null), System.Net.Sockets.AddressFamily.InterNetwork, false))
                {
                    IPv4.Add(ip.ToString());
                    // Finds the adapter that owns this address by matching its unicast addresses,
                    // then takes that adapter's mask, gateway and DNS servers.
                    var IPAdapters = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
                    for (int k = 0; k < IPAdapters.Length; k++)
                    {
                        System.Net.NetworkInformation.NetworkInterface adapter = IPAdapters[k];
                        foreach (var unicastIPAddressInformation in adapter.GetIPProperties().UnicastAddresses)
                        {
                            if (unicastIPAddressInformation.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                                if (ip.Equals(unicastIPAddressInformation.Address))
                                {
                                   SubnetMask.Add(unicastIPAddressInformation.IPv4Mask.ToString());
                                    var ipProperties = adapter.GetIPProperties();
                                    foreach (var gateway in ipProperties.GatewayAddresses)
                                    {
                                        // The count check keeps only the first IPv4 gateway for
                                        // the current network, so the gateway list keeps one entry
                                        // per network.
                                        if (gateway.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && SystemGateWay.Count <= NetworkCount)
                                            SystemGateWay.Add(gateway.Address.ToString());
                                    }
                                    // First DNS
                                    if (ipProperties.DnsAddresses.Count > 0)
                                        DNS1.Add(ipProperties.DnsAddresses[0].ToString());
                                    if (ipProperties.DnsAddresses.Count > 1)
                                        DNS2.Add(ipProperties.DnsAddresses[1].ToString());
                                }
                        }
                    }
                    Console.WriteLine("IPv4: " + IPv4[NetworkCount]);
                    // Pads with "N/A" when no adapter matched, so SubnetMask[NetworkCount] is
                    // always valid.
                    if (SubnetMask.Count <= NetworkCount)
                        SubnetMask.Add("N/A");
                    Console.WriteLine("Subnet Mask: " + SubnetMask[NetworkCount]);
                    if (SystemGateWay.Count <= NetworkCount)
                        SystemGateWay.Add("N/A"); // Sometimes (i.e. ICS Mode) there will be no gateway.
                    else
                    {
                        // Only networks with a real gateway can become the scan target; a later
                        // such network replaces an earlier one.
                        highPossibility = NetworkCount;
                    }

                    Console.WriteLine("Gateway: " + SystemGateWay[NetworkCount]);
                    Console.WriteLine("");
                    NetworkCount += 1;
                }
            }
        }

        public static object tryPing(string ip)
        {
            try
            {
                // Any exception from the ping is treated as no reply, so an unreachable address
                // and an error both give false.
                if (new Microsoft.VisualBasic.Devices.Computer().Network.Ping(ip) == true)
                {
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
    }
}
