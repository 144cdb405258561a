using System.Linq;
using DORMEVEX.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DORMEVEX.Tests
{
    /// <summary>Each test starts from a fresh device and data folder, as the host does.</summary>
    public abstract class DeviceTest
    {
        protected Session Device = new Session();

        protected string Run(params string[] lines)
        {
            var from = Device.Output.Count;
            foreach (var line in lines)
                Device.Run(line);
            lock (Device.Output)
                return string.Join("\n", Device.Output.Skip(from));
        }

        protected static T Resolve<T>() where T : class => Resolver.Resolve<T>();

        protected const string Office = "11111111-2222-3333-4444-555555555555";

        /// <summary>A location server on the port that knows "office" (token tok1, NFC device
        /// 04A1B2), with the device holding that location and its token.</summary>
        protected string WithOffice(int port, params string[] more)
        {
            Run($"server {port}", "server add office tok1 04A1B2", $"location {Office} http://127.0.0.1:{port}/office Office", $"token http://127.0.0.1:{port}/office tok1");
            return Run(more);
        }
    }
}
