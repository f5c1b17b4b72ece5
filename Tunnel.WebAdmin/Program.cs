/*
 * Sets the global Serilog logger to write to the console at the level held by
 * Startup.LoggingLevelSwitch, then builds and runs the web host with Startup.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace Tunnel.WebAdmin
{
    /// <summary>
    /// Starts the admin site; its logger follows Startup.LoggingLevelSwitch.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            // Built before the host, so UseSerilog picks this logger up, and setting the switch
            // later changes the level without a restart.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.ControlledBy(Startup.LoggingLevelSwitch)
                .WriteTo.Console()
                .CreateLogger();

            CreateHostBuilder(args).Build().Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .UseSerilog()
                .ConfigureWebHostDefaults(webBuilder => webBuilder.UseStaticWebAssets().UseStartup<Startup>());
    }
}
