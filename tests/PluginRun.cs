using System;
using System.IO;
using System.Linq;
using System.Threading;
using Brarovo.Front.Api.InMemory;
using Brarovo.Front.Api.TallaRel.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brarovo.Front.Api.TallaRel.Tests
{
    /// <summary>
    /// The plug-in as the till joins it: the in-memory till loaded from example/restaurant.json, the service stand-in
    /// on 127.0.0.1 and TallaRel created by the "till". One run per test class; the classes run one after another,
    /// since the plug-in's state is static.
    /// </summary>
    public class PluginRun : IDisposable
    {
        static PluginRun()
        {
            // The plug-in parks a few pool threads in its background loops for the life of the process.
            ThreadPool.SetMinThreads(64, 64);
        }

        public PluginRun() : this(new string[0])
        {
        }

        protected PluginRun(string[] serviceArgs)
        {
            Till = Till.FromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "restaurant.json"));
            Till.Install();
            // Reset writes the settings file: not while a save of an earlier run's thread writes it.
            lock (Settings.Default)
                Settings.Default.Reset();
            Service = new ServiceStandIn(serviceArgs);
            Settings.Default["ws_url"] = Service.WebSocketUrl;
            Settings.Default.pos_inn.Add("Кухня|7701234567");
            Settings.Default.pos_inn.Add("Бар|7707654321");
            Plugin = new TallaRel();
            Service.WaitLine(x => x.StartsWith("connected"));
            // The stand-in accepts the socket a moment before the plug-in takes it for its sends.
            SpinWait.SpinUntil(() => Till.Log.Lines.Any(x => x.Contains("Подключились к сервису ELSAVIA")), 10000);
        }

        public Till Till { get; }
        /// <summary>Replaced by a test that restarts the service on the same port.</summary>
        public ServiceStandIn Service { get; set; }
        public TallaRel Plugin { get; }

        public void Dispose()
        {
            Plugin.Dispose();
            Service.Dispose();
        }
    }
}
