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
    }
}
