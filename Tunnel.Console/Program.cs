/*
 * Parses command-line options, builds a list of tunnel settings, and starts one TCP or UDP tunnel
 * server for each setting, all sharing a single multiplexer over one device. Settings come from a
 * JSON file given with -c or from generated defaults when -i is given; -d only writes a default
 * file. Logging is set up before anything else logs. The device is either an in-memory one or a
 * physical one picked from enumeration. The program then waits for Enter, or runs forever when
 * headless, and afterwards cancels and disposes the multiplexer before the device.
 */
using McMaster.Extensions.CommandLineUtils;

using Newtonsoft.Json;
using Polly;
using Serilog;
using Serilog.Events;
using Serilog.Sinks.SystemConsole.Themes;

using System.Reflection;

using Tunnel.Core;
using Tunnel.Core.Configuration;
using Tunnel.Fcx0e01;

namespace Tunnel.Console
{
	using Console = System.Console;

	class Program
	{
		// Read on each use: the logger is configured only after -l is parsed.
		private static ILogger Logger => Log.ForContext<Program>();

		/// <summary>
		/// All work happens in the OnExecute callback, which app.Execute runs only after the
		/// arguments parse without error.
		/// </summary>
		private static void Main(string[] args)
		{
			CommandLineApplication app = new CommandLineApplication
			{
				Name = "Tunnel",
				Description = "Tunnel service to tunnel tcp/udp connections to another endpoint",
				ExtendedHelpText = "This tool allows to tunnel TCP/UDP connections to another endpoint. This endpoint could be another TCP/UDP endpoint or some other endpoint."
			};

			app.HelpOption("-?|-h|--help");

			app.VersionOption(
				template: "-v|--version",
				shortFormVersionGetter:
				() => $"Version {Assembly.GetEntryAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion}");


			CommandOption configFileOption = app.Option("-c|--config <filename>", "The configuration file which should be used",
														CommandOptionType.SingleValue);
			CommandOption defaultFileOption = app.Option("-d|--default <filename>", "Writes a default configuration file which can be adapted.",
														 CommandOptionType.SingleValue);

			CommandOption<Mode> modeOption = app.Option<Mode>("-m|--mode <MODE>", "The operation mode", CommandOptionType.SingleValue);

			// SingleOrNoValue lets a bare -l pass an empty value, which the callback turns into
			// the Debug level.
			CommandOption<LogEventLevel> loggingOption = app.Option<LogEventLevel>("-l|--logging[:<LEVEL>]", "Activates logging", CommandOptionType.SingleOrNoValue);

			CommandOption<bool> headLessOption = app.Option<bool>("--headless", "Runs the application in a headless mode", CommandOptionType.NoValue);

			CommandOption<bool> resetHpsOption = app.Option<bool>("-r|--resetHps", "Resets the HPS tunnel", CommandOptionType.NoValue);

			var serialOption = app.Option<ulong>("-s|--serial <SERIAL>", "Selects serial number of the device which should be used", CommandOptionType.SingleValue);
			var ipOption = app.Option<string>("-i|--ip <IP>", "Defines the ip address used for generating the end points", CommandOptionType.SingleValue);

			app.OnExecute(() =>
						  {
							  // This stays null unless -c or -i is given, and in that case help is
							  // shown instead. So -d on its own writes the file and then prints
							  // help.
							  IEnumerable<Setting> settings = null;

							  if (defaultFileOption.HasValue())
							  {
								  var defaultSettings = CreateDefault(ipOption.HasValue() ? ipOption.Value() : "127.0.1.1");
								  File.WriteAllText(defaultFileOption.Value(), JsonConvert.SerializeObject(defaultSettings));
							  }

							  if (configFileOption.HasValue())
							  {
								  var text = File.ReadAllText(configFileOption.Value());
								  settings = JsonConvert.DeserializeObject<IList<Setting>>(text);
							  }

							  // This runs after the -c branch, so -i replaces any settings loaded
							  // from the config file.
							  if (ipOption.HasValue())
							  {
								  settings = CreateDefault(ipOption.Value());
							  }

							  if (settings != null)
							  {
								  if (loggingOption.HasValue())
								  {
									  LogEventLevel level = LogEventLevel.Debug;
									  if (!string.IsNullOrEmpty(loggingOption.Value()))
									  {
										  level = loggingOption.ParsedValue;
									  }

									  var outputTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext} #{ThreadId} {Message:lj}{NewLine}{Exception}";
									  // Both file sinks use a single non-rolling file capped at
									  // 1,073,741,824 bytes (1024³, one GiB) with up to 31
									  // retained files.
									  var loggerConfiguration = new LoggerConfiguration().MinimumLevel.ControlledBy(new(level)).WriteTo
																						 .File(
																							 path: "Tunnel.log",
																							 outputTemplate: outputTemplate,
																							 rollingInterval: RollingInterval.Infinite,
																							 fileSizeLimitBytes: 1_073_741_824,
																							 retainedFileCountLimit: 31);

									  // Headless runs write only to the files, with no console
									  // output.
									  if (!headLessOption.HasValue())
									  {
										  loggerConfiguration.WriteTo.Console(outputTemplate: outputTemplate);
									  }

									  // Assigning Log.Logger is what the Logger property reads
									  // later. WithThreadId fills the {ThreadId} placeholder in
									  // the text template.
									  Log.Logger = loggerConfiguration.WriteTo.File(
																		   new Serilog.Formatting.Compact.CompactJsonFormatter(),
																		   rollingInterval: RollingInterval.Infinite,
																		   path: $"Tunnel.log.json",
																		   fileSizeLimitBytes: 1_073_741_824,
																		   retainedFileCountLimit: 31)
																   .Enrich.WithThreadId()
																   .CreateLogger();
								  }

								  var cancellationTokenSource = new CancellationTokenSource();

								  // Device mode is used when -m is absent.
								  Mode mode = Mode.Device;
								  if (modeOption.HasValue())
								  {
									  mode = modeOption.ParsedValue;
								  }


								  IDevice device = null;
								  if (mode == Mode.SimpleMemory)
								  {
									  // The memory device receives the target connection of every
									  // setting, including null ones.
									  device = new SimpleMemoryDevice(
																  settings.Select(x => x.TargetConnection));
								  }
								  else if (mode == Mode.Device)
								  {
									  var deviceInfos = Device.GetDevices();
									  if (!deviceInfos.Any())
									  {
										  Logger.Information("No devices found. Giving up.");
										  return;
									  }

									  DeviceInfo info = null;
									  // An unmatched serial leaves info null, which the check
									  // below handles. Without -s, First cannot throw because an
									  // empty list has already returned.
									  if (serialOption.HasValue())
									  {
										  info = deviceInfos.FirstOrDefault(x => x.SerialNumber == serialOption.ParsedValue);
									  }
									  else
									  {
										  info = deviceInfos.First();
									  }

									  if (info is null)
									  {
										  Logger.Information("No device found. Giving up.");
										  return;
									  }

									  device = new Device(info.Identifier);
									  Logger.Information("Using device: {deviceInfo}", info);
								  }

								  Logger.Information("Mode: {mode}", mode);


								  StreamingIpExtractor extractor = new();
								  UnknownTunnelDataReceiver unknown = new();
								  // The extractor reports endpoints that the unknown-data receiver
								  // needs. Only the TCP server whose target port equals
								  // SettingManager.ConfigurationPort gets the extractor.
								  extractor.StreamingIpExtracted += (sender, eventArgs) => unknown.SetStreamingIpAddress(eventArgs.Endpoint);
								  extractor.ReplayStatisticsStreamIpExtracted += (sender, eventArgs) => unknown.SetReplayStatisticsStreamIp(eventArgs.Endpoint);
								  TunnelMultiplexer multiplexer = new(device, unknown);

								  foreach (Setting setting in settings)
								  {
									  TimeSpan pauseBetweenFailures = TimeSpan.FromSeconds(20);

									  // WaitAndRetryForever logs each failure and retries after 20
									  // seconds on the same thread. A setting whose server keeps
									  // throwing therefore holds the loop, and later settings do
									  // not start until it succeeds.
									  var retryPolicy = Policy
													   .Handle<Exception>()
													   .WaitAndRetryForever(_ => pauseBetweenFailures, (exception, timeSpan) => { Log.Error(exception, "Failed during " + setting.Description); });

									  retryPolicy
										  .Execute(() =>
												   {
													   // Settings without a target connection are skipped,
													   // but the log line still reads the source
													   // connection.
													   if (setting.TargetConnection is not null)
													   {
														   Logger.Information("Starting service for {description} ({type}/{port})",
																			  setting.Description, setting.SourceConnection.TunnelType,
																			  setting.SourceConnection.Port);

														   Connection target = setting.TargetConnection;
														   Connection source = setting.SourceConnection;
														   if (target.TunnelType == TunnelType.Tcp)
														   {
															   // The id is derived from the target port cast to 16
															   // bits together with the tunnel type, so each target
															   // port and type pair gets its own id on the
															   // multiplexer.
															   uint id = ((ushort)target.Port).GenerateId(target.TunnelType);
															   // The server is not kept in a variable; it is
															   // constructed only for its effect of starting to
															   // serve on the source endpoint.
															   new TunnelTcpServer(source.CreateEndPoint(), multiplexer, id,
																								target.Port == SettingManager.ConfigurationPort ? extractor : null);
														   }
														   else if (target.TunnelType == TunnelType.Udp)
														   {
															   new TunnelUdpServer(source.CreateEndPoint(), multiplexer, ((ushort)target.Port).GenerateId(target.TunnelType));
														   }
													   }
												   });
								  }

								  // With -r, the reset happens once, after all servers have
								  // started. In memory mode the device is the SimpleMemoryDevice.
								  if (resetHpsOption.HasValue())
								  {
									  Logger.Information("HPS Reset triggered.");
									  device.ResetHps();
								  }

								  if (!headLessOption.HasValue())
								  {
									  Logger.Information("Running in console mode. To exist press enter key...");
									  ConsoleKeyInfo consoleKeyInfo;
									  // Pressing R triggers another HPS reset, and only Enter ends
									  // the loop.
									  do
									  {
										  consoleKeyInfo = Console.ReadKey();

										  if (consoleKeyInfo.Key == ConsoleKey.R)
										  {
											  device.ResetHps();
											  Console.WriteLine("HPS Reset triggered...");
										  }
									  } while (consoleKeyInfo.Key != ConsoleKey.Enter);
								  }
								  else
								  {
									  Logger.Information("Running in headless mode. To exit kill application...");
									  // This loop never exits, so the cleanup below is reached
									  // only in console mode.
									  while (true)
									  {
										  Thread.Sleep(1000);
									  }
								  }

								  // Cancellation comes first, and the device is disposed after the
								  // multiplexer that uses it.
								  cancellationTokenSource.Cancel();
								  multiplexer?.Dispose();
								  device?.Dispose();
							  }
							  else
							  {
								  app.ShowHelp();
							  }
						  });

			try
			{
				app.Execute(args);
			}
			catch (CommandParsingException ex)
			{
				// Parse errors from unknown options or unparsable values such as a bad mode or
				// serial end here instead of crashing.
				Log.Error(ex.Message);
			}
		}

		/// <summary>
		/// Starts from the built-in default settings and overwrites every source IP with sourceIp
		/// and every target IP with 192.168.1.15.
		/// </summary>
		private static IEnumerable<Setting> CreateDefault(string sourceIp)
		{
			var settings = new SettingManager(false, "Fcx0e01").Default.ToList();
			settings.ForEach(x => x.SourceConnection.Ip = sourceIp);
			settings.ForEach(x => x.TargetConnection.Ip = "192.168.1.15");
			return settings;
		}
	}
}
