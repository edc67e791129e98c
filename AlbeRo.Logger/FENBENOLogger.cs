/*
 * Front end that chooses a back end by platform. On Unix each call goes to the syslog and console
 * writer. Elsewhere it goes to one shared wrapper that feeds the default queued Logger and an
 * append-mode FileLogger under the local application data folder. Each public method ends in
 * DoLogging with a level and a message. The exception helpers walk aggregate and inner exceptions
 * so each exception in a chain becomes its own entry. The file back end is built once in the
 * static constructor, so all instances share it.
 */
using System;
using System.IO;
using System.Reflection;

namespace AlbeRo.Logger
{
	public class FENBENOLogger 
	{
		private readonly static WinLogger _windowsLogger;

		static FENBENOLogger()
		{
			if (Environment.OSVersion.Platform != PlatformID.Unix)
			{
				if (_windowsLogger == null)
					_windowsLogger = new WinLogger();
			}
			else
			{
				// nothing to initialize for the LinuxLogger
			}
		}

		public void Debug (string format, params object[] args)
		{
			DoLogging(LogLevel.Debug, format, args);
		}

		public void Error (string format, params object[] args)
		{
			DoLogging(LogLevel.Error, format, args);
		}

		public void Info (string format, params object[] args)
		{
			DoLogging(LogLevel.Info, format, args);
		}

		public void Warn (string format, params object[] args)
		{
			DoLogging(LogLevel.Warn, format, args);
		}

		public void MethodCall(MethodBase methodInfo)
		{
			// Logs "++" with the declaring type's full name and the method name at debug level. A
			// null methodInfo logs nothing.
			if (methodInfo != null)
			{
				if (methodInfo.DeclaringType != null)
					Debug("++" + methodInfo.DeclaringType.FullName + "." + methodInfo.Name);
				else
					Debug("++" + methodInfo.Name);
			}
		}

		public void MethodCall(MethodBase methodInfo, string format, params object[] args)
		{
			if (methodInfo != null)
			{
				// The caller's format is appended after " - ", so its placeholders still bind to
				// args.
				if (methodInfo.DeclaringType != null)
					Debug("++" + methodInfo.DeclaringType.FullName + "." + methodInfo.Name + " - " + format, args);
				else
					Debug("++" + methodInfo.Name + " - " + format, args);
			}
		}

		public void DebugException(string message, Exception exception)
		{
			LogAllExceptions(LogLevel.Debug, message, exception);
		}

		public void ErrorException(string message, Exception exception)
		{
			LogAllExceptions(LogLevel.Error, message, exception);
		}


		public void InfoException(string message, Exception exception)
		{
			LogAllExceptions(LogLevel.Info, message, exception);
		}

		public void WarnException(string message, Exception exception)
		{
			LogAllExceptions(LogLevel.Warn, message, exception);
		}

		public void Error(Exception exception)
		{
			LogAllExceptions(LogLevel.Error, null, exception);
		}

		private void LogAllExceptions(LogLevel level, string message, Exception exception)
		{
			var aggEx = exception as AggregateException;
			if (aggEx != null)
			{
				DoLogging(level, "AggregateException: {0}, logging inner exceptions:", aggEx.Message);
				// Flatten unwraps nested aggregates, and each leaf exception is then logged with
				// its inner chain. The header line uses the aggregate's own message, not the
				// caller's.
				foreach (var flatEx in aggEx.Flatten().InnerExceptions)
				{
					LogExceptionAndInnerExceptions(level, message, flatEx);
				}
			}
			else
			{
				LogExceptionAndInnerExceptions(level, message, exception);
			}
		}


		private void LogExceptionAndInnerExceptions(LogLevel level, string message, Exception ex)
		{
			while (ex != null)
			{
				// One entry per level of the chain, outermost first. A null message, as passed by
				// Error(Exception), formats as empty, so the entry starts with ": Type:".
				string exceptionMessage = string.Format("Type: {0}, Message: {1}\r\nStacktrace: {2}", ex.GetType().Name, ex.Message, ex.StackTrace);
				DoLogging(level, "{0}: {1}", message, exceptionMessage);
				ex = ex.InnerException;
			}
		}

		public FileInfo [] GetLogFiles()
		{
			if (Environment.OSVersion.Platform != PlatformID.Unix)
			{
				return _windowsLogger.GetLogFiles();
			}

			// Log files are tracked only by the Windows back end, so Unix gets an empty array.
			return new FileInfo[0];
		}

		private void DoLogging(LogLevel level, string format, params object[] args)
		{
			string msg;

			// The message is formatted only when args are given. A message containing braces but
			// no args therefore passes through unchanged instead of failing String.Format.
			if (args.Length > 0)
				msg = string.Format(format, args);
			else
				msg = format;

			if (Environment.OSVersion.Platform == PlatformID.Unix)
			{
				switch (level)
				{
				case LogLevel.Error:
					LinuxLogger.Error(msg);
					break;
				case LogLevel.Warn:
					LinuxLogger.Warn(msg);
					break;
				case LogLevel.Info:
					LinuxLogger.Info(msg);
					break;
				case LogLevel.Debug:
					LinuxLogger.Debug(msg);
					break;
				}
			}
			else
			{
				switch (level)
				{
				case LogLevel.Error:
					_windowsLogger.Error(msg);
					break;
				case LogLevel.Warn:
					_windowsLogger.Warn(msg);
					break;
				case LogLevel.Info:
					_windowsLogger.Info(msg);
					break;
				case LogLevel.Debug:
					_windowsLogger.Debug(msg);
					break;
				}
			}
		}

		private enum LogLevel
		{
			Debug,
			Error,
			Info,
			Warn
		}

		private class WinLogger
		{
			public WinLogger()
			{
				_logger = Logger.Instance(null);

				// The file prefix is Log in a fixed subfolder of LocalApplicationData. With append
				// mode the live file is Log.txt and rotated copies are Log_ plus a stamp.
				_fileLogger = new FileLogger(_logger, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\AlbeRo\\LumenXLogs\\Log", true);
			}

			public void Debug(string message)
			{
				// The message is passed as an argument, not as the format, so braces in it are
				// safe. The stored line then reads: timestamp, [thread]: DEBUG : text.
				_logger.Log("DEBUG : {0}", message);
			}

			public void Error(string message)
			{
				_logger.Log("ERROR : {0}", message);
			}

			public void Info(string message)
			{
				_logger.Log("INFO : {0}", message);
			}

			public void Warn(string message)
			{
				_logger.Log("WARN : {0}", message);
			}

			public FileInfo[] GetLogFiles() 
			{
				return _fileLogger.GetLogFiles ();
			}

			private FileLogger _fileLogger;
			private Logger _logger;
		}
	}
}
