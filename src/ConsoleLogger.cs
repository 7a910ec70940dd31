using System;
using System.IO;

namespace Rendario.Mail
{
	/// <summary>
	/// Writes messages at or below the given level to the console, errors to standard error.
	/// </summary>
	public class ConsoleLogger : ILogger
	{
		private readonly LogLevel maxLevel;

		public ConsoleLogger(LogLevel inMaxLevel)
		{
			maxLevel = inMaxLevel;
		}

		public void Log(LogLevel level, string format, params object[] args)
		{
			Write(Console.Out, level, format, args);
		}

		public void LogError(LogLevel level, string format, params object[] args)
		{
			Write(Console.Error, level, format, args);
		}

		private void Write(TextWriter writer, LogLevel level, string format, object[] args)
		{
			if (level <= maxLevel)
			{
				// Callers pass plain messages (an exception's, say) as the format, so a message
				// without arguments is written as it is.
				writer.WriteLine("{0}: {1}", level, args.Length == 0 ? format : String.Format(format, args));
			}
		}
	}
}
