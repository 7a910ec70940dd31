using System;
using System.Threading;

namespace Rendario.Mail
{
	/// <summary>
	/// Starts the Queue Service: mono Rendario.Mail.QueueService.exe settings-file [log level].
	/// Restarts it when the settings file changes, and runs until Ctrl+C.
	/// </summary>
	public static class Program
	{
		const int StopTimeoutMilliseconds = 30000;

		public static void Main(string[] args)
		{
			ILogger logger = new ConsoleLogger(args.Length > 1 ? (LogLevel)Enum.Parse(typeof(LogLevel), args[1], true) : LogLevel.Normal);
			QueueSettings settings = QueueConfigurator.LoadSettings(args[0]);
			QueueServer server = new QueueServer(logger);
			server.Start(settings, new SenderContractClient(settings.SenderServerSettings, logger));
			QueueSettingsMonitor monitor = new QueueSettingsMonitor();
			monitor.SettingsChanged += delegate
			{
				lock (server)
				{
					logger.Log(LogLevel.Normal, "The settings file changed: restarting the Queue Service.");
					server.Stop(StopTimeoutMilliseconds);
					settings = monitor.Settings;
					try
					{
						server.Start(settings, new SenderContractClient(settings.SenderServerSettings, logger));
					}
					catch (Exception e)
					{
						logger.LogError(LogLevel.Quiet, "Could not start the Queue Service with the new settings. {0}", e.Message);
					}
				}
			};
			monitor.Start(args[0]);
			logger.Log(LogLevel.Normal, "The Queue Service is running; press Ctrl+C to stop it.");
			WaitForCancelKeyPress();
			monitor.Stop();
			lock (server)
			{
				server.Stop(StopTimeoutMilliseconds);
			}
		}

		// Returns once Ctrl+C is pressed; the Sender Service stand-in waits with it too.
		public static void WaitForCancelKeyPress()
		{
			ManualResetEvent cancelEvent = new ManualResetEvent(false);
			Console.CancelKeyPress += (sender, e) =>
			{
				e.Cancel = true;
				cancelEvent.Set();
			};
			cancelEvent.WaitOne();
		}
	}
}
