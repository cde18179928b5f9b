/*
 * Checks the built Project1 program against a fixed test network in two ways: by running it as a
 * child process and matching its console output, and by calling Module1's static methods directly.
 * Every test that reads Output shares a single run, which starts on first access. The direct test
 * captures Console.Out around GetAllIP and pingAllIPsInSubnet. Both paths first require this
 * machine to own 10.99.0.1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using ConsoleApplication1;
using Xunit;

namespace Project1.Tests
{
    // Run only inside the test LAN: stubs/testlan.sh dotnet test --no-build tests/Project1.Tests
    public class Module1Tests
    {
        // One run of the built program, standard input closed, shared by the tests that read its output.
        static readonly Lazy<string> Output = new Lazy<string>(() =>
        {
            // Off the test LAN this throws before any process starts, and Lazy caches the
            // exception, so every output test fails with the same message and none starts the
            // program again.
            RequireTestLan();
            // AppContext.BaseDirectory is the test assembly's output folder, so Project1.dll must
            // have been copied there by the build.
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Project1.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            start.Environment["BROWSER"] = "echo opened %s";
            using (var program = Process.Start(start))
            {
                // With input closed, any prompt in the program reads end-of-file at once instead
                // of blocking the run forever.
                program.StandardInput.Close();
                // Reading to the end before WaitForExit keeps a full output pipe from stalling the
                // child while the test waits for it to exit.
                string output = program.StandardOutput.ReadToEnd();
                program.WaitForExit();
                return output;
            }
        });

        static void RequireTestLan()
        {
            bool onTestLan = NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
                .Any(unicast => unicast.Address.ToString() == "10.99.0.1");
            if (!onTestLan)
                throw new InvalidOperationException("10.99.0.1 is not on this machine: run the tests through stubs/testlan.sh.");
        }

        [Fact]
        public void Main_ListsTheNetworksAndSelectsTheOneWithAGateway()
        {
            Assert.Contains("IPv4: 10.99.0.1\nSubnet Mask: 255.255.255.0\nGateway: 10.99.0.254\n", Output.Value);
            Assert.Contains("IPv4: 10.98.0.1\nSubnet Mask: 255.255.0.0\nGateway: N/A\n", Output.Value);
            Assert.Contains("Selected gateway: 10.99.0.254.", Output.Value);
        }

        [Fact]
        public void Main_SweepCollectsTheHostsThatAnswerPingSorted()
        {
            const string prefix = "Starting AOB connection on : ";
            var started = Output.Value.Split('\n').Where(line => line.StartsWith(prefix)).Select(line => line.Substring(prefix.Length));
            Assert.Equal(new[] { "10.99.0.1", "10.99.0.2", "10.99.0.254", "10.99.0.3", "10.99.0.4" }, started);
        }

        [Fact]
        public void Main_FindsTheAobSystem()
        {
            Assert.Contains("AOB System Found on 10.99.0.2\n", Output.Value);
            Assert.Contains("AOB not found on ip: 10.99.0.3\n", Output.Value);
            Assert.Contains("AOB not found on ip: 10.99.0.4\n", Output.Value);
            Assert.Contains("AOB System are located on these hosts: \n10.99.0.2\n", Output.Value);
        }

        [Fact]
        public void Main_OpensTheOneAobSystemInTheBrowser()
        {
            Assert.Contains("opened http://10.99.0.2\n", Output.Value);
            Assert.Contains("DONE\n", Output.Value);
        }

        [Fact]
        public void GetMaskValue_SupportsOnlySlash24AndSlash16()
        {
            // Only /24 gives 1 and /16 gives 2, while any other mask, such as /8, gives -1.
            Assert.Equal(1, Module1.getMaskValue("255.255.255.0"));
            Assert.Equal(2, Module1.getMaskValue("255.255.0.0"));
            Assert.Equal(-1, Module1.getMaskValue("255.0.0.0"));
        }

        [Fact]
        public void PingAllIPsInSubnet_RefusesTheWiderNetworks()
        {
            RequireTestLan();
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // pingAllIPsInSubnet takes an index into this listing, so GetAllIP must run first
                // in the same process.
                Module1.GetAllIP();
                // GetAllIP numbers the networks in the order it lists them.
                var networks = output.ToString().Split('\n').Where(line => line.StartsWith("IPv4: ")).Select(line => line.Substring(6)).ToList();
                // Clearing here lets the exact Equal below see only the refusal text, which must
                // be written with no newline.
                output.GetStringBuilder().Clear();
                Module1.pingAllIPsInSubnet(networks.IndexOf("10.98.0.1"));
                Assert.Equal("Currently not supported", output.ToString());
                output.GetStringBuilder().Clear();
                Module1.pingAllIPsInSubnet(networks.IndexOf("127.0.0.1"));
                Assert.Equal("Network too big. Please set up manually.", output.ToString());
            }
            finally
            {
                // Restoring the real writer keeps later tests in this process from writing into
                // the discarded StringWriter.
                Console.SetOut(console);
            }
        }
    }
}
