/*
 * Exercises the tunnel admin site end to end: its REST API and pages through an in-memory test
 * host, the device manager directly, and the Index page's add dialog through bUnit. Each test uses
 * one temporary settings path that starts absent and is deleted on dispose, so each run begins
 * from the defaults produced when no file exists. The site-based tests swap in a JSON store on
 * that path, so assertions can read what the API saved. Tunnels are checked by sending two bytes
 * over TCP and expecting them back.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using Blazored.Modal;
using Blazored.Toast;
using Bunit;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Tunnel.Core;
using Tunnel.Core.Configuration;
using Tunnel.Fcx0e01;
using Tunnel.WebAdmin;
using Tunnel.WebAdmin.Shared;
using Xunit;

namespace Tunnel.Tests
{
    public class WebAdminTests : IDisposable
    {
        /// <summary>
        /// Key of the device that the tests reach at 127.0.1.1.
        /// </summary>
        private const ulong First = 0x1001;

        private readonly string path = Path.GetTempFileName();

        /// <summary>
        /// GetTempFileName creates the file, so it is deleted here to leave storage nothing to
        /// load.
        /// </summary>
        public WebAdminTests()
        {
            File.Delete(this.path);
        }

        public void Dispose()
        {
            File.Delete(this.path);
        }

        /// <summary>
        /// ConfigureTestServices runs after the app's own registrations, so this JSON store is the
        /// ISettingsStorage the site resolves.
        /// </summary>
        private WebApplicationFactory<Program> CreateSite()
        {
            return new WebApplicationFactory<Program>().WithWebHostBuilder(builder => builder.ConfigureTestServices(
                services => services.AddSingleton<ISettingsStorage>(new JsonSettingsStorage(this.path))));
        }

        /// <summary>
        /// A tunnel that echoes yields "7,8". A refused connection raises the SocketException that
        /// the API test expects after a delete.
        /// </summary>
        private static async Task<string> EchoAsync(string ip, int port)
        {
            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Parse(ip), port);
            await client.GetStream().WriteAsync(new byte[] { 7, 8 });
            var buffer = new byte[2];
            // ReadExactlyAsync waits for both bytes. WaitAsync throws TimeoutException after five
            // seconds, so a silent tunnel cannot hang the test.
            await client.GetStream().ReadExactlyAsync(buffer).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
            return string.Join(",", buffer);
        }

        [Fact]
        public async Task RestApiManagesDevicesAndTheirTunnels()
        {
            using var site = this.CreateSite();
            using var http = site.CreateClient();

            // With no settings file, the site starts two devices, each with running Configuration
            // and Data tunnels.
            var devices = await http.GetFromJsonAsync<List<RuntimeInfo>>("api/Devices");
            Assert.Equal(new[] { "127.0.1.1", "127.0.2.1" }, devices.Select(x => x.IpAddress));
            Assert.All(devices, x => Assert.Equal(new[] { "Configuration", "Data" }, x.TunnelInfo.Select(t => t.Description)));
            Assert.All(devices.SelectMany(x => x.TunnelInfo), x => Assert.True(x.Running));
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("api/Devices/99")).StatusCode);

            var echo = new TunnelInfo { Description = "Echo", TunnelType = TunnelType.Tcp, Port = 2700 };
            // The first PUT adds and starts the tunnel with 204. Repeating it with the same type
            // and port is refused with 400.
            Assert.Equal(HttpStatusCode.NoContent, (await http.PutAsJsonAsync($"api/Devices/{First}/tunnel", echo)).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await http.PutAsJsonAsync($"api/Devices/{First}/tunnel", echo)).StatusCode);
            Assert.Equal("7,8", await EchoAsync("127.0.1.1", 2700));
            var added = (await http.GetFromJsonAsync<RuntimeInfo>($"api/Devices/{First}")).TunnelInfo.Single(x => x.Port == 2700);
            // The raw file text shows that the add was saved straight away.
            Assert.Contains("\"Port\":2700", File.ReadAllText(this.path));

            Assert.Equal(HttpStatusCode.NoContent, (await http.DeleteAsync($"api/Devices/{First}/tunnel/{added.Id}")).StatusCode);
            Assert.DoesNotContain("\"Port\":2700", File.ReadAllText(this.path));
            // After the delete nothing listens on the port, so the connection fails.
            await Assert.ThrowsAsync<SocketException>(() => EchoAsync("127.0.1.1", 2700));

            // Stopping returns the device info with an empty tunnel list. Starting twice gives
            // 200, then 400.
            Assert.Empty((await (await http.PostAsync($"api/Devices/{First}/stop", null)).Content.ReadFromJsonAsync<RuntimeInfo>()).TunnelInfo);
            Assert.Equal(HttpStatusCode.OK, (await http.PostAsync($"api/Devices/{First}/start", null)).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsync($"api/Devices/{First}/start", null)).StatusCode);
            // Restoring defaults and resetting bring back the default tunnel on port 1500, which
            // echoes again.
            Assert.Equal(HttpStatusCode.OK, (await http.PostAsync($"api/Devices/{First}/tunnel/default", null)).StatusCode);
            Assert.Equal(HttpStatusCode.NoContent, (await http.PostAsync($"api/Devices/{First}/tunnel/reset", null)).StatusCode);
            Assert.Equal("7,8", await EchoAsync("127.0.1.1", 1500));

            await http.PostAsync("api/Devices/loglevel/Debug", null);
            Assert.Equal("1", await http.GetStringAsync("api/Devices/loglevel"));
            // Set back to Information so the raised level does not carry past this test.
            await http.PostAsync("api/Devices/loglevel/Information", null);
        }

        [Fact]
        public async Task PagesShowTheDevicesVersionsAndContact()
        {
            using var site = this.CreateSite();
            using var http = site.CreateClient();

            var index = await http.GetStringAsync("/");
            // Splitting on a marker yields one more piece than there are occurrences. That gives
            // two device cards and four running tunnels, two per device.
            Assert.Equal(2, index.Split("device-card").Length - 1);
            Assert.Equal(4, index.Split("service-ok").Length - 1);
            Assert.Contains("127.0.2.1", index);
            Assert.Contains("Tcp/1500", index);

            var about = await http.GetStringAsync("/about");
            Assert.Contains("Tunnel.Fcx0e01", about);
            Assert.Contains("1.0.0.0", about);
            Assert.Contains("Sample Street", await http.GetStringAsync("/contact"));
        }

        [Fact]
        public void DeviceManagerReassignsSharedAddressesAndMigratesMissingDefaults()
        {
            var configuration = new Setting
            {
                Id = 0x105DC,
                Description = "Configuration",
                SourceConnection = new Connection { Ip = "127.0.1.1", Port = 1500, TunnelType = TunnelType.Tcp },
                TargetConnection = new Connection { Ip = "127.0.1.1", Port = 1500, TunnelType = TunnelType.Tcp },
            };
            File.WriteAllText(this.path, JsonConvert.SerializeObject(new
            {
                Version = "0.9.0.0",
                Settings = new Dictionary<ulong, Setting[]> { [First] = new[] { configuration }, [0x1002] = new[] { configuration } },
            }));
            var storage = new JsonSettingsStorage(this.path);
            using var serverManager = new ServerManager(new DeviceCreator());

            var manager = new DeviceManager(Device.GetDevices(), storage, serverManager);

            Assert.Equal(new[] { "127.0.1.1", "127.0.2.1" }, manager.RuntimeInfos.Select(x => x.IpAddress));
            var migrated = storage.LoadSettings(First).ToList();
            Assert.Equal(new[] { 0x105DCu, 0x205DDu }, migrated.Select(x => x.Id));
            Assert.Equal("127.0.1.1", migrated[1].SourceConnection.Ip);

            Assert.True(manager.Start(First));
            // A Tcp tunnel on port 1500 clashes with the existing one and is refused. Udp on the
            // same port is accepted.
            Assert.False(manager.Add(First, new TunnelInfo { TunnelType = TunnelType.Tcp, Port = 1500 }));
            Assert.True(manager.Add(First, new TunnelInfo { TunnelType = TunnelType.Udp, Port = 1500, Description = "U" }));
            Assert.True(manager.Delete(First, 0x105DC));
            // After 0x105DC is deleted, the migrated tunnel stays first, and the new Udp tunnel
            // follows with id 0x205DC.
            Assert.Equal(new[] { 0x205DDu, 0x205DCu }, manager.RuntimeInfos.First().TunnelInfo.Select(x => x.Id));
        }

        [Fact]
        public void AddButtonAddsTheTunnelEnteredInTheModal()
        {
            using var serverManager = new ServerManager(new DeviceCreator());
            var manager = new DeviceManager(Device.GetDevices(), new JsonSettingsStorage(this.path), serverManager);
            // Started first so that the added tunnel can be checked as running.
            manager.Start(First);
            using var context = new BunitContext();
            context.Services.AddBlazoredToast();
            context.Services.AddBlazoredModal();
            context.Services.AddSingleton<IDeviceManager>(manager);

            // CascadingBlazoredModal supplies the modal that the page's Add button opens.
            var page = context.Render<CascadingBlazoredModal>(parameters => parameters.AddChildContent<Tunnel.WebAdmin.Pages.Index>());
            page.FindAll("button").First(x => x.TextContent == "Add").Click();
            page.Find("#description").Change("Echo");
            page.Find("#type").Change("Udp");
            page.Find("#port").Change("2800");
            page.FindAll("button").First(x => x.TextContent == "OK").Click();

            // The modal closes and the list re-renders asynchronously, so WaitForAssertion retries
            // until the new tunnel shows up.
            page.WaitForAssertion(() => Assert.Contains("Udp/2800", page.Markup));
            Assert.Empty(page.FindAll(".blazored-modal"));
            Assert.Contains(manager.RuntimeInfos.First().TunnelInfo, x => x.Description == "Echo" && x.Running);

            // Cancelling closes the dialog without adding anything, and the earlier tunnel stays
            // listed.
            page.FindAll("button").First(x => x.TextContent == "Add").Click();
            page.FindAll("button").First(x => x.TextContent == "Cancel").Click();
            page.WaitForAssertion(() => Assert.Empty(page.FindAll(".blazored-modal")));
            Assert.Contains("Udp/2800", page.Markup);
        }
    }
}
