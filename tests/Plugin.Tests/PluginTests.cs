/*
 * xUnit tests that run the whole plug-in against one in-process remote terminal server, which also
 * takes the Sentry and Elasticsearch traffic. The static constructor starts that server once, and
 * each test starts a fresh FrontHost with its own temporary config folder and terminal id. Every
 * line the server prints is kept in ServerLines. WaitFor polls those lines, so asynchronous
 * effects such as connects, task completions and log events are checked by the text the server
 * printed. Tests that change a shared environment variable restore it in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Autofac;
using FrontHost;
using LazyCache;
using LazyCache.Providers;
using Microsoft.Extensions.Caching.Memory;
using Plugin.App.Models.Configs;
using Plugin.App.Services;
using Plugin.App.Services.RemoteTerminal;
using Plugin.App.Workers;
using Plugin.Sdk.Services;
using RemoteTerminalServer;
using Resto.Front.Api;
using Xunit;

namespace Plugin.Tests
{
    // Needs the RabbitMQ broker on localhost (see the README); the remote terminal server stand-in runs in-process.
    public sealed class PluginTests
    {
        /// <summary>
        /// One port serves the terminal API, the Sentry envelope route and the Elasticsearch
        /// routes.
        /// </summary>
        private const string Url = "http://127.0.0.1:5397";
        /// <summary>
        /// Queue names are terminalId-component, and the component is the project name.
        /// </summary>
        private static readonly string Component = new GeneralConstantsService().ProjectName;
        /// <summary>
        /// Shared by all tests and written from the server's request threads, so every access locks
        /// it.
        /// </summary>
        private static readonly List<string> ServerLines = new List<string>();
        private static readonly Server Server;

        static PluginTests()
        {
            Environment.SetEnvironmentVariable("REMOTE_TERMINAL_URL", Url);
            // The DSN's host and port are the server's own, so Sentry events reach its envelope
            // route; the path's last segment becomes {projectId}.
            Environment.SetEnvironmentVariable("SENTRY_DSN", "http://key@127.0.0.1:5397/20");
            Environment.SetEnvironmentVariable("ELK_URL", Url);
            Server = new Server(Url, line =>
            {
                lock (ServerLines)
                {
                    ServerLines.Add(line);
                }
            });
            // Waits until the server listens, before any host connects.
            Server.App.StartAsync().Wait();
        }

        [Fact]
        public void StartCreatesEveryPartAndStopEndsThem()
        {
            var host = StartHost();
            // Reads EntryPoint's private subscription by reflection to see which parts joined it.
            var subscription = (CompositeDisposable)typeof(EntryPoint)
                .GetField("_subscription", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host.EntryPoint);
            // Exactly one of each shows that the singletons were created at start and added once.
            Assert.Single(subscription.OfType<SaveFrontInfoWorker>());
            Assert.Single(subscription.OfType<SentryPingWorker>());
            Assert.Single(subscription.OfType<TaskHandler>());
            Assert.NotNull(PluginContext.Container.Resolve<ITerminalService>());

            host.Dispose();

            // host.Dispose disposes the EntryPoint; this checks that it also disposed the
            // subscription.
            Assert.True(subscription.IsDisposed);
            Assert.Contains("Host log INFO: Plugin stopped.", host.Lines);
            Assert.DoesNotContain(host.Lines, line => line.StartsWith("Host log ERROR"));
            // ELK lines arrive asynchronously, so they are awaited. The OrganizationKey field
            // equals the terminal id because StartHost wrote that id into config.xml.
            WaitFor($"elk Information Plugin started fields {{\"OrganizationKey\":\"{host.Terminal.Id}\"}}");
            WaitFor($"elk Information Plugin stopped fields {{\"OrganizationKey\":\"{host.Terminal.Id}\"}}");
        }

        [Fact]
        public void ErrorAtStartLandsInTheHostLog()
        {
            // A value new Uri cannot parse makes the logger fail to build. The test expects that
            // failure in the host's log rather than an exception thrown out of Start.
            Environment.SetEnvironmentVariable("ELK_URL", "not an address");
            try
            {
                using (var host = new Host { ConfigsDirectory = Directory.CreateTempSubdirectory().FullName })
                {
                    host.Start();
                    Assert.Contains(host.Lines, line => line.StartsWith("Host log ERROR") && line.Contains("Invalid URI"));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("ELK_URL", Url);
            }
        }

        [Fact]
        public void PluginSettingsComeFromConfigElseBaseConfigElseDefault()
        {
            // Each call builds a service with a new cache, so every Get rereads the files; the
            // same service would return its cached value.
            var host = new Host { ConfigsDirectory = Directory.CreateTempSubdirectory().FullName };
            Func<PluginConfigurationService> service = () => 
                new PluginConfigurationService(host, new CachingService(new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions()))));
            // No file exists yet, so this is the default config, whose key is expected to be
            // "base".
            Assert.Equal("base", service().Get().OrganizationKey);

            WriteConfig(host, "base.config.xml", "from-base");
            // The unparsable config.xml is logged and skipped, so the base file's key wins.
            File.WriteAllText(Path.Combine(host.ConfigsDirectory, "config.xml"), "not xml");
            Assert.Equal("from-base", service().Get().OrganizationKey);

            WriteConfig(host, "config.xml", "own");
            var configurationService = service();
            Assert.Equal("own", configurationService.Get().OrganizationKey);
            // Save writes config.xml and updates the cache: the same service returns "saved" from
            // its cache, and a fresh one reads it from disk.
            configurationService.Save(new SystemPluginConfig { OrganizationKey = "saved" });
            Assert.Equal("saved", configurationService.Get().OrganizationKey);
            Assert.Equal("saved", service().Get().OrganizationKey);
        }

        [Fact]
        public void WorkerSavesTheFrontInfoOfTheLiveTerminal()
        {
            using (var host = StartHost())
            {
                void AssertFrontOf(FrontInfo frontInfo)
                {
                    Assert.Equal("8.0.0", frontInfo.Version);
                    Assert.Equal((host.Terminal.Id, host.Terminal.Name), (frontInfo.TerminalId, frontInfo.TerminalName));
                    Assert.Equal((host.TerminalsGroup.Id, host.TerminalsGroup.Name), (frontInfo.TerminalsGroupId, frontInfo.TerminalsGroupName));
                }

                // The config already holds the live terminal's data before the worker runs.
                // Elapsed then writes front_info.xml, which is read back directly with
                // XmlSerializer.
                AssertFrontOf(PluginContext.Container.Resolve<BaseConfigurationService<FrontInfo>>().Get());
                PluginContext.Container.Resolve<SaveFrontInfoWorker>().Elapsed();
                using (var stream = File.OpenRead(Path.Combine(host.ConfigsDirectory, "front_info.xml")))
                {
                    AssertFrontOf((FrontInfo)new XmlSerializer(typeof(FrontInfo)).Deserialize(stream));
                }
            }
        }

        [Fact]
        public void PingReachesSentryWithItsTag()
        {
            using (var host = StartHost())
            {
                PluginContext.Container.Resolve<SentryPingWorker>().Elapsed();
                // The ping must arrive as a Sentry warning that carries the OrganizationKey tag
                // taken from config.xml.
                WaitFor("sentry warning Ping ", $"tags {{\"OrganizationKey\":\"{host.Terminal.Id}\"}}");
            }
        }

        [Theory]
        [InlineData("Error", "Front error message: ")]
        [InlineData("Warning", "Front warning message: ")]
        [InlineData("Notification", "Front notification: ")]
        public void NotificationTaskIsShownAndSucceeds(string type, string shown)
        {
            using (var host = StartHost())
            {
                // Each type maps to one host message method, checked by its printed prefix; for
                // example, Warning gives "Front warning message: Hello".
                var id = CreateTask(host, $"{{\"type\":\"{type}\",\"message\":\"Hello\"}}");
                WaitFor($"task {id} Success");
                Assert.Contains(shown + "Hello", host.Lines);
            }
        }

        [Fact]
        public void TaskOfUnknownTypeOrUnreadablePayloadFails()
        {
            using (var host = StartHost())
            {
                var unknown = CreateTask(host, "{\"type\":\"Other\",\"message\":\"Hello\"}");
                // A JSON string cannot become the payload object, so deserialising it fails with
                // JsonSerializationException.
                var unreadable = CreateTask(host, "\"not a payload\"");
                WaitFor($"task {unknown} Failed", "The parameter has an invalid value:");
                WaitFor($"task {unreadable} Failed", "JsonSerializationException");
                Assert.DoesNotContain(host.Lines, line => line.EndsWith("Hello"));

                // Port 1 makes the completion call fail; that failure is expected to reach Sentry
                // as an error naming the address.
                Environment.SetEnvironmentVariable("REMOTE_TERMINAL_URL", "http://127.0.0.1:1");
                try
                {
                    CreateTask(host, "\"not a payload\"");
                    WaitFor("sentry error ", "(127.0.0.1:1)");
                }
                finally
                {
                    Environment.SetEnvironmentVariable("REMOTE_TERMINAL_URL", Url);
                }
            }
        }

        [Fact]
        public async Task PushedConfigReachesTheHandler()
        {
            using (var host = StartHost())
            {
                var received = new TaskCompletionSource<SystemPluginConfig>();
                // The handler is added after the plug-in started, and SetResult completes the
                // awaited task when the pushed config arrives.
                PluginContext.Container.Resolve<ITerminalService>().OnConfigUpdated<SystemPluginConfig>(received.SetResult);
                Server.PushConfig(host.Terminal.Id.ToString(), Component, JsonNode.Parse("{\"OrganizationKey\":\"pushed\"}"));
                // WaitAsync fails the test after 15 seconds instead of letting it hang.
                Assert.Equal("pushed", (await received.Task.WaitAsync(TimeSpan.FromSeconds(15))).OrganizationKey);
            }
        }

        private static Host StartHost()
        {
            // A fresh terminal id per test keeps each host's queue and matched lines apart, since
            // ServerLines is shared.
            var host = new Host
            {
                Terminal = new Terminal { Id = Guid.NewGuid(), Name = "Test front" },
                ConfigsDirectory = Directory.CreateTempSubdirectory().FullName
            };
            WriteConfig(host, "config.xml", host.Terminal.Id.ToString());
            host.Start();
            // The queue is declared during connect, so waiting for the connect line ensures that
            // tasks published afterwards have a queue to land in.
            WaitFor($"connect {host.Terminal.Id}-{Component}: ");
            return host;
        }

        private static void WriteConfig(Host host, string fileName, string organizationKey)
        {
            File.WriteAllText(Path.Combine(host.ConfigsDirectory, fileName),
                $"<SystemPluginConfig><OrganizationKey>{organizationKey}</OrganizationKey></SystemPluginConfig>");
        }

        private static Guid CreateTask(Host host, string payload)
        {
            // Tasks go through the broker to this host's queue with the method "notification".
            return Server.CreateTask(host.Terminal.Id.ToString(), Component, "notification", JsonNode.Parse(payload));
        }

        private static void WaitFor(string start, string part = "")
        {
            // Polls every 100 ms up to 150 times, about 15 seconds, for a line that starts with
            // start and contains part; the empty default part matches any line. On timeout the
            // test fails and lists every line received.
            for (var i = 0; i < 150; i++)
            {
                lock (ServerLines)
                {
                    if (ServerLines.Any(line => line.StartsWith(start) && line.Contains(part)))
                    {
                        return;
                    }
                }

                Thread.Sleep(100);
            }

            Assert.Fail($"The server got no '{start}…{part}'\n" + string.Join("\n", ServerLines));
        }
    }
}
