/*
 * Sends a message to the Unix system log under the user facility at one of four severities, then
 * echoes it with the local time to the console. On other platforms each call returns without
 * output.
 */
using System;
using Mono.Unix.Native;

namespace AlbeRo.Logger
{
	public static class LinuxLogger
	{
		public static void Debug(string message)
		{
			WriteToLog(SyslogLevel.LOG_DEBUG, message);
		}

		public static void Error(string message)
		{
			WriteToLog(SyslogLevel.LOG_ERR, message);
		}

		public static void Info(string message)
		{
			WriteToLog(SyslogLevel.LOG_INFO, message);
		}

		public static void Warn(string message)
		{
			WriteToLog(SyslogLevel.LOG_WARNING, message);
		}

		private static void WriteToLog(SyslogLevel level, string message)
		{
			if (Environment.OSVersion.Platform != PlatformID.Unix)
			{
				return;
			}
			try
			{
				var sentLength = 0;
				// Package has issue with message size > 256 chars.
				// https://github.com/mono/mono/issues/3967
				while (sentLength < message.Length)
				{
					// A 600-character message goes out as pieces of 256, 256 and 88.
					var chunkSize = (message.Length-sentLength) <= 256 ? (message.Length-sentLength) : 256;
					Syscall.syslog(SyslogFacility.LOG_USER, level, message.Substring(sentLength, chunkSize));
					sentLength += chunkSize;
				}

				// Also write to the console.
				Console.WriteLine("{0} : {1}" ,DateTime.Now,  message);
			}
			catch (Exception)
			{
				// A null message also lands here, because reading its Length throws.
				Console.WriteLine("Something went wrong writing to the syslog");
			}
		}
	}
}
