// Stand-in for Microsoft.VisualBasic.Devices, which ships only with Windows' desktop runtime.
// Only what Module1.tryPing calls: Computer.Network and Network.Ping, a real ICMP echo.
namespace Microsoft.VisualBasic.Devices
{
    public class Computer
    {
        public Network Network { get; } = new Network();
    }

    public class Network
    {
        /// <summary>
        /// Waits at most 500 ms for the echo reply here, unlike Visual Basic's Network.Ping, whose
        /// one-argument form waits 1000 ms.
        /// </summary>
        public bool Ping(string hostNameOrAddress)
        {
            using (var ping = new System.Net.NetworkInformation.Ping())
                return ping.Send(hostNameOrAddress, 500).Status == System.Net.NetworkInformation.IPStatus.Success;
        }
    }
}
