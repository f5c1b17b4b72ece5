using Blazored.Modal;
using Blazored.Toast;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Serilog.Core;
using Tunnel.Core;
using Tunnel.Fcx0e01;

namespace Tunnel.WebAdmin
{
    /// <summary>
    /// Registers the device services, the REST API and the Blazor components, and starts every
    /// device when the site starts.
    /// </summary>
    public class Startup
    {
        /// <summary>
        /// The level switch that the logger follows; the REST API reads and sets it.
        /// </summary>
        public static LoggingLevelSwitch LoggingLevelSwitch { get; } = new LoggingLevelSwitch();

        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<ISettingsStorage>(_ => new JsonSettingsStorage("tunnel.core.json"));
            services.AddSingleton<IDeviceCreator, DeviceCreator>();
            services.AddSingleton<IServerManager, ServerManager>();
            services.AddSingleton<IDeviceManager>(provider => new DeviceManager(
                Device.GetDevices(),
                provider.GetRequiredService<ISettingsStorage>(),
                provider.GetRequiredService<IServerManager>()));

            services.AddControllers();
            services.AddRazorComponents().AddInteractiveServerComponents();
            services.AddBlazoredToast();
            services.AddBlazoredModal();
        }

        public void Configure(IApplicationBuilder app, IDeviceManager deviceManager)
        {
            app.UseRouting();
            app.UseAntiforgery();
            app.UseEndpoints(endpoints =>
            {
                endpoints.MapStaticAssets();
                endpoints.MapControllers();
                endpoints.MapRazorComponents<App>().AddInteractiveServerRenderMode();
            });

            foreach (var deviceInfo in deviceManager.Devices)
            {
                deviceManager.Start(deviceInfo.Identifier);
            }
        }
    }
}
