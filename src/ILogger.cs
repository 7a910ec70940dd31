/*
 * Declares log levels ordered from Quiet to Verbose, so a logger can compare them, the logging
 * contract, and SilentLogger, which drops every message.
 */
namespace Rendario.Mail
{
	public enum LogLevel
	{
		Quiet,
		Normal,
		Detailed,
		Verbose
	}

	public interface ILogger
	{
		void Log(LogLevel level, string format, params object[] args);

		void LogError(LogLevel level, string format, params object[] args);
	}

	// The logger that writes nothing
	public class SilentLogger : ILogger
	{
		public void Log(LogLevel level, string format, params object[] args)
		{
		}

		public void LogError(LogLevel level, string format, params object[] args)
		{
		}
	}
}
