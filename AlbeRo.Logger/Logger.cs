/*
 * Core of the asynchronous logging. Each named Logger stamps a message with the local time and the
 * calling thread's name, pushes it onto a synchronized queue, and its own background thread
 * dequeues it and raises NotifyLoggerEvent with a LogMessage event. FileLogger subscribes to that
 * event and appends each message to a text file. It rotates to a new file when the current one
 * passes a size limit or a rotation is requested, and its own thread periodically deletes all but
 * the newest matching files. FlushQueue skips the background thread: it hands the whole queue to
 * subscribers on the caller's thread, then waits until the queue is empty. Subscribers therefore
 * run on the dequeue thread or the flushing thread, never on the thread that called Log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace AlbeRo.Logger
{
	/// <summary>
	/// enum to describe the logger's events.
	/// </summary>
	public enum LoggerEvent
	{
		/// <summary>
		/// an event that denotes a new log message.
		/// </summary>
		LogMessage,
		
		/// <summary>
		/// an event that denotes to process the items in the queue.
		/// </summary>
		FlushQueue
	}

	/// <summary>
	/// delegate function for subscribing to logging events.
	/// </summary>
	public delegate void LoggerEventHandler(Logger ev, LoggerEventArgs e);

	/// <summary>
	/// EventArgs derived class to return the application-level logger event.
	/// </summary>
	public class LoggerEventArgs : System.EventArgs
	{
		/// <summary>
		/// The LoggerEvent enum that specifies what event this was.
		/// </summary>
		public LoggerEvent evt;
		
		/// <summary>
		/// Logger-specific event data. object's type depends on LoggerEvent type. i.e. for FlushQueue, it is a queue.
		/// </summary>
		public object eventData;
		
		/// <summary>
		/// Constructor for the LoggerEventArgs.
		/// </summary>
		/// <param name="evt">The LoggerEvent enum.</param>
		/// <param name="eventData">The logger-specific event data. type depends on LoggerEvent enum.</param>
		public LoggerEventArgs(LoggerEvent evt, object eventData)
		{
			this.evt = evt;
			this.eventData = eventData;
		}
	}

	/// <summary>
	/// a logging class with events for reporting to the UI.
	/// </summary>
	public class Logger : System.IDisposable
	{
		/// <summary>
		/// the base queue to help with multi-thread logging.
		/// </summary>
		private Queue messageQueue = Queue.Synchronized(new Queue());
		
		/// <summary>
		/// a destructor-like event to end the message thread.
		/// </summary>
		private System.Threading.ManualResetEvent shutdownEvent = new ManualResetEvent(false);
		
		/// <summary>
		/// an event to ensure that the message queue frees up when no logs are present.
		/// </summary>
		private System.Threading.AutoResetEvent messageWaiting   = new AutoResetEvent(false);

		/// <summary>
		/// a list of instances of logs, based upon their names.
		/// </summary>
		private static Hashtable instances = new Hashtable();
		
		/// <summary>
		/// keeps track of dispose status
		/// </summary>
		private bool disposed = false;

		/// <summary>
		/// a delegate that fires events to the logger's subscribers.
		/// </summary>
		public event LoggerEventHandler NotifyLoggerEvent;

		/// <summary>
		/// the name of the logger, used in returned instances.
		/// </summary>
		public string ClassName { get; set; }

		/// <summary>
		/// retrieves an instance of the logging class based upon name.
		/// <param name="name">The name of the Logger instance.</param>
		/// </summary>
		public static Logger Instance(string name)
		{
			// A null name selects the shared default instance "primary", which is the one the
			// platform wrapper uses.
			if (name == null)
			{
				name = "primary";
			}

			// The Hashtable indexer returns null for an unknown key, and that is what triggers
			// creation below. Nothing removes entries, so each distinct name keeps its Logger and
			// dequeue thread for the life of the process.
			lock (instances)
			{
				Logger logger = (Logger)instances[name];

				if (logger == null)
				{
					logger = new Logger();

					logger.ClassName = name;

					instances[name] = logger;
				}

				return logger;
			}
		}

		/// <summary>
		/// constructor for the logging class.
		/// </summary>
		private Logger()
		{
			//create a thread to do all of the logging work.
			System.Threading.Thread dequeueThread = new Thread( new ThreadStart(DequeueThread) );

			dequeueThread.Name         = "LoggerDequeuer";
			// A background thread does not keep the process alive, so messages still queued at
			// exit are not written unless FlushQueue ran first.
			dequeueThread.IsBackground = true;
			dequeueThread.SetApartmentState( ApartmentState.STA );
			dequeueThread.Start();
		}

		/// <summary>
		/// logs a message, with static string arguments.
		/// </summary>
		/// <param name="msg">The format string for the logging.</param>
		/// <param name="args">Args for the format.</param>
		public void Log(string msg, params object[] args)
		{
			// String.Format throws FormatException when msg has more placeholders than args, and
			// literal braces in msg must be doubled. Text containing braces should therefore be
			// passed as an argument, as WinLogger does.
			Log( String.Format(msg, args) );
		}
		
		/// <summary>
		/// logs a message - time-stamped.
		/// </summary>
		/// <param name="msg">The string to be time-stamped.</param>
		public void Log(string msg)
		{
			try 
			{
				// The message is stamped here on the caller's thread, so its time and thread name
				// describe the caller, not the moment it is written. Several Log calls before the
				// thread wakes collapse into one AutoResetEvent signal. That is enough, because
				// each wake drains the whole queue.
				messageQueue.Enqueue( GetLogMessage(msg) );

				// start the queue.
				messageWaiting.Set();
			}
			catch (System.Exception) 
			{
				throw;
			}
		}

		/// <summary>
		/// stops processing the log queue and flushes it to the log file.
		/// </summary>
		public void FlushQueue()
		{
			// Raised synchronously on the calling thread with the live queue. FileLogger writes
			// every entry and clears the queue, which lets the loop below end. With no subscriber,
			// the loop ends only once the background thread has dequeued everything.
			FireEvent( new LoggerEventArgs(LoggerEvent.FlushQueue, messageQueue) );

			// loop until the queue is empty.
			while (messageQueue.Count > 0)
			{
				// Polls every 100 ms. The caller stays blocked while the queue is non-empty,
				// including while other threads keep adding messages.
				System.Threading.Thread.Sleep(100);
			}
		}

		/// <summary>
		/// add a time and thread ID tag to log messages.
		/// </summary>
		/// <param name="msg">The message to be stamped.</param>
		/// <returns>The timestamped message.</returns>
		private string GetLogMessage(string msg)
		{
			DateTime time = DateTime.Now;

			StringBuilder logMessage = new StringBuilder(1024);

			// The stamp is a four-digit-year date with slashes, a space, 24-hour time with
			// milliseconds, then " [", the thread name and "]: " before the text. An unnamed
			// thread leaves empty brackets, because appending a null string adds nothing.
			logMessage.Append( time.ToString("yyyy/MM/dd") );
			logMessage.Append( time.ToString(" HH:mm:ss.fff") );
			logMessage.Append( " [" );
			logMessage.Append( Thread.CurrentThread.Name );
			logMessage.Append( "]: " );
			logMessage.Append( msg );

			return logMessage.ToString();
		}

		/// <summary>
		/// the thread that handles dequeuing log messages.
		/// </summary>
		private void DequeueThread()
		{
			// WaitAny returns the index of the signalled handle: 0 for a waiting message, 1 for
			// shutdown. Shutdown is a ManualResetEvent, so it stays set and ends the loop at the
			// first wait after it is signalled.
			WaitHandle[] handles = new WaitHandle[2];

			handles[0] = messageWaiting;
			handles[1] = shutdownEvent;

			while ( WaitHandle.WaitAny(handles) != 1 )
			{
				// Drains every queued message in FIFO order, not just one. Each message is
				// delivered by a synchronous event call, so a slow subscriber delays all later
				// messages for this logger.
				while (messageQueue.Count > 0)
				{
					string msg;
					lock (messageQueue.SyncRoot)
					{
						if (messageQueue.Count == 0)
							break;
						msg = (string) messageQueue.Dequeue();
					}

					FireEvent( new LoggerEventArgs(LoggerEvent.LogMessage, msg) );
				}
			}
		}

		/// <summary>
		/// fires logger events to subscribers.
		/// </summary>
		/// <param name="e">The LoggerEventArgs that specifies what the event means.</param>
		private void FireEvent( LoggerEventArgs e )
		{
			// Subscribers run on whichever thread calls this. An exception thrown by a subscriber
			// propagates out to that thread.
			if (NotifyLoggerEvent != null)
			{
				NotifyLoggerEvent(this, e);
			}
		}

		/// <summary>
		/// This interface method is used to allow explicit disposal, in addition to waiting on garbage collection.
		/// It prevents needless unmanaged memory allocations
		/// </summary>
		public void Dispose()
		{
			//In this case when the programmer uses this class as expected
			//We can properly dispose of our memory via the Dispose interface method.
			Dispose(true);
			//If the destructor was called, deallocating unmanaged memory is janky, no need to 
			//call it here. Doesn't matter if Dispose fails.
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Dispose the instance.
		/// </summary>
		/// <param name="disposing">Disposing?</param>
		private void Dispose(bool disposing)
		{
			// Only the first Dispose(true) signals shutdown, and the dequeue thread exits at its
			// next wait. The instance stays registered under its name in the static table.
			if (!this.disposed)
			{
				//we have explicitly been told to clean up, or dispose was called before the GC finalized
				//  These are non-trivial calls
				if (disposing)
				{
					// End queue.
					shutdownEvent.Set();
				}					
			}
			this.disposed = true;
		}    
	}
	
	/// <summary>
	/// a class that logs messages to files.
	/// </summary>
	public class FileLogger
	{
		/// <summary>
		/// flags for the SetErrorMode
		/// </summary>
		[Flags]
		private enum ErrorModes : int
		{
			Default             = 0x0,
			FailCriticalErrors  = 0x1,
			NoGpFaultErrorBox   = 0x2,
			NoAlignmentFaultExcept = 0x4,
			NoOpenFileErrorBox     = 0x8000
		}
	
		// disables error boxes that we are not echoing anyway.
		[System.Runtime.InteropServices.DllImport("kernel32.dll")] 
		private static extern int SetErrorMode(int mode);

		/// <summary>
		/// Initializes a new instance of the <see cref="T:AlbeRo.Logger.FileLogger"/> class.
		/// </summary>
		static FileLogger()
		{
			// Set this process so that Windows doesn't present the critical-error
			// message box; failures are returned to the process instead.
			if (Environment.OSVersion.Platform != PlatformID.Unix)
				SetErrorMode((int) ErrorModes.FailCriticalErrors);
		}

		/// <summary>
		/// the constructor for the FileLogger.
		/// </summary>
		/// <param name="logger">The logger type. (generally leave null)</param>
		/// <param name="filePrefix">The file prefix.</param>
		public FileLogger(Logger logger, string filePrefix)
		{
			// logger must be non-null, because CommonInit subscribes to its NotifyLoggerEvent.
			// Without append mode, each FileLogger writes to a new timestamped file.
			CommonInit(logger, filePrefix, false);
		}
				
		/// <summary>
		/// constructor for FileLogger, with file appending option.
		/// </summary>
		/// <param name="logger">The logger type. (generally leave null)</param>
		/// <param name="filePrefix">The file prefix.</param>
		/// <param name="appendMode">If set to <c>true</c> append mode.</param>
		public FileLogger(Logger logger, string filePrefix, bool appendMode)
		{
			CommonInit(logger, filePrefix, appendMode);
		}

		/// <summary>
		/// Common the initialize code for the constructors.
		/// </summary>
		/// <param name="logger">Logger.</param>
		/// <param name="filePrefix">File prefix.</param>
		/// <param name="appendMode">If set to <c>true</c> append mode.</param>
		private void CommonInit(Logger logger, string filePrefix, bool appendMode)
		{
			this.filePrefix = filePrefix;
			this.logger = logger;
			this.appendMode = appendMode;
			
			// Takes the folder part of the prefix; a prefix ending in \Logs\Log yields the Logs
			// folder. A prefix with no folder part leaves nothing to create, and relative file
			// names then resolve against the current directory.
			string path = System.IO.Path.GetDirectoryName(filePrefix);
			
			// Create the path if it doesn't exist.
			try
			{
				// A failure to create the folder is swallowed here. Later writes then fail and are
				// dropped by LogToFile's own catch.
				if (!String.IsNullOrEmpty(path))
				{
					System.IO.Directory.CreateDirectory(path);
				}
			}
			catch (System.Exception)
			{
			}

			// fileInfo is set before the trim thread starts and before the subscription, since
			// both read it. It names the live file: prefix + ".txt" in append mode, otherwise
			// prefix + a yyyyMMdd_HHmmss stamp + ".txt".
			fileInfo = new System.IO.FileInfo( CreateFileName(filePrefix, false) );

			// start the timer.
			_ExitFileLoggerThread = false;

			_FileLoggerThread = new System.Threading.Thread(new System.Threading.ThreadStart(_FileLoggerThreadProc));
			_FileLoggerThread.Name         = "FileLogger Thread";
			_FileLoggerThread.IsBackground = true;
			_FileLoggerThread.SetApartmentState( System.Threading.ApartmentState.STA );
			// Each FileLogger starts its own trim thread.
			_FileLoggerThread.Start();

			// subscribe to logger events.
			logger.NotifyLoggerEvent += new LoggerEventHandler(OnNotifyLoggerEvent);
		}

		/// <summary>
		/// cleans up the events coming from the logger.
		/// </summary>
		public void Dispose()
		{
			// A new delegate over the same instance and method compares equal to the one added in
			// CommonInit, so this removes it. The trim thread ends at its next wake.
			logger.NotifyLoggerEvent -= new LoggerEventHandler(OnNotifyLoggerEvent);
			_ExitFileLoggerThread = true;
		}

		/// <summary>
		/// grab the current full path of the log file.
		/// </summary>
		public string CurrentFile
		{
			// fileInfo is replaced on rotation, so this returns the file in use at the time of the
			// call.
			get { return fileInfo.FullName; }
		}
		
		/// <summary>
		/// grab the full name to the log folder.
		/// </summary>
		public string CurrentDirectory
		{
			get { return System.IO.Path.GetDirectoryName( fileInfo.FullName ); }
		}

		/// <summary>
		/// returns an array of files that can be used for zipping up logs or the like.
		/// </summary>
		/// <returns></returns>
		public System.IO.FileInfo[] GetLogFiles()
		{
			//grab log files for the folder. don't return the lock!
			System.IO.DirectoryInfo info = fileInfo.Directory;
			// Matches the prefix's file name followed by anything. For a prefix ending in Log in
			// append mode, that returns both the live Log.txt and the rotated Log_ files, most
			// recently written first.
			string pattern = System.IO.Path.GetFileName(filePrefix) + "*";
			System.IO.FileInfo[] files = info.GetFiles( pattern );
		
			//sort so that newest files are in front...
			System.Array.Sort(files, new DirectoryHelper.CompareFileInfoDatesDescending());
			
			return files;
		}
		
		/// <summary>
		/// handle logging events.
		/// </summary>
		/// <param name="ev">The LoggerEvent enum type</param>
		/// <param name="e">The LoggerEventArgs for this event.</param>
		private void OnNotifyLoggerEvent(Logger ev, LoggerEventArgs e)
		{
			// Runs on the logger's dequeue thread. Each message is appended to the file and also
			// echoed to the console.
			if (LoggerEvent.LogMessage == e.evt)
			{
				string msg = (string) e.eventData;

				//log it to file.
				LogToFile(msg);
				
				Console.WriteLine(msg);
			}
			else if (LoggerEvent.FlushQueue == e.evt)
			{
				// This payload is the logger's own queue, so clearing it in FlushToLog empties the
				// queue the FlushQueue loop is waiting on.
				Queue queue = (Queue) e.eventData;
				
				// flush anything in the queue to file
				FlushToLog(queue);
			}
		}

		/// <summary>
		/// Requests that a new log file be started on the next write.
		/// </summary>
		public void StartNewFile()
		{
			// The flag is read only inside PreCheckLog's periodic size check. The new file
			// therefore begins with the first write after that check's window opens, up to about 5
			// seconds later, not immediately.
			startNewFile = true;
		}

		/// <summary>
		/// logs a message. This should be sent infrequently.
		/// </summary>
		/// <param name="msg">The message.</param>
		private void LogToFile(string msg)  
		{
			try
			{
				// Serializes writes coming from the dequeue thread and from a FlushQueue caller.
				// Monitor locks are re-entrant, and PreCheckLog relies on that when it calls back
				// into LogToFile for its marker lines.
				lock (this)
				{
					PreCheckLog();
					// The file is opened once per message in Append mode, which creates it if it
					// is missing. FileShare.Read lets other readers open the log meanwhile. Any
					// exception, such as a locked file, drops the message silently.
					using (System.IO.FileStream fs = new System.IO.FileStream(fileInfo.FullName, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.Read) )
					{
						using (System.IO.StreamWriter writer = new System.IO.StreamWriter(fs) )
						{
							writer.WriteLine(msg);
						}
					}
				}
			}
			catch (System.Exception)
			{
			}
		}

		/// <summary>
		/// flush the log queue to file.
		/// </summary>
		/// <param name="queue">The Queue that is holding all of the messages.</param>
		private void FlushToLog(Queue queue)
		{
			try 
			{
				lock (this) 
				{
					PreCheckLog();
					// Entries are written in queue order, after any marker lines PreCheckLog
					// added, while the queue's lock is held.
					lock (queue.SyncRoot) 
					{
						using (System.IO.FileStream fs = new System.IO.FileStream(fileInfo.FullName, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.Read) )
						{
							using (System.IO.StreamWriter writer = new System.IO.StreamWriter(fs) )
							{
								foreach (string msg in queue)
								{
									writer.WriteLine(msg);
								}
							}
						}
						// Clear is reached only after the stream closes without error. On an
						// exception, the entries stay queued for the dequeue thread.
						queue.Clear();
					}
				}
			}
			catch (System.Exception) 
			{
			}
		}

		/// <summary>
		/// check to see if we should start a new record.
		/// </summary>
		private void PreCheckLog()
		{
			// Explicitly call out that this is a new log file.
			if (!emittedNewLine)
			{
				// The flag is set before the marker is written because LogToFile calls back into
				// PreCheckLog. If it were set afterwards, that nested call would recurse without
				// end.
				emittedNewLine = true;
				LogToFile("--- New Logfile ---");
			}
			
			// The size check runs at most once per 5000 ms of TickCount, counted as an unsigned
			// difference so that it holds across TickCount's wrap to negative after about 25 days.
			// Because lastCheck starts at 0, the first check happens only once TickCount is more
			// than 5000 past 0.
			if ((uint)(System.Environment.TickCount - (int)lastCheck) > SIZE_CHECK_PERIOD)
			{
				// Refresh re-reads Exists and Length, which FileInfo otherwise keeps from its last
				// read.
				fileInfo.Refresh();
				// Updated before any rotation, so the nested LogToFile for the "Started new file"
				// marker skips this block instead of rotating again.
				lastCheck = System.Environment.TickCount;

				// Rotates when a new file was requested or when the file exceeds 2,097,152 bytes.
				// A file not yet created never triggers a size rotation.
				if (startNewFile || (fileInfo.Exists && fileInfo.Length > MAX_FILE_SIZE))
				{
					startNewFile = false;
					
					// rename the existing file if in append mode to bundle it with others
					if (appendMode)
					{
						// In append mode the live file, such as Log.txt, is renamed to Log_ plus a
						// yyyyMMdd_HHmmss stamp, and a fresh Log.txt starts next. Without append
						// mode the old file stays as is, and a new stamp names the next file.
						fileInfo.MoveTo( CreateFileName(filePrefix + "_", true) );
					}

					// create a new file
					fileInfo = new System.IO.FileInfo( CreateFileName(filePrefix, false) );

					// Goes through LogToFile, which re-enters PreCheckLog, so this marker heads
					// the new file ahead of the pending message.
					LogToFile("--- Started new file ---");
				}
			}
		}

		/// <summary>
		/// creates the fully qualified name for the log file.
		/// </summary>
		/// <param name="filePrefix">the base prefix for the file.</param>
		/// <param name="overrideAppend">if the file is being created from an "append" operation.</param>
		/// <returns>The 'real' name of the file.</returns>
		private string CreateFileName(string filePrefix, bool overrideAppend)
		{
			// remove the timestamp if we are appending.
			if (!overrideAppend && appendMode)
			{
				// Append mode keeps a fixed name, so successive runs add to the same file.
				// overrideAppend forces the timestamp, and only the rename on rotation passes it.
				// The stamp sorts chronologically as text, and is unique only to the second.
				return filePrefix + ".txt";
			}

			// create a timestamp filename that we can sort, descending.
			return filePrefix + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt";
		}

		/// <summary>
		/// this thread trims off files that we don't need to store.
		/// </summary>
		private void _FileLoggerThreadProc()
		{
			// The first trim happens 5 seconds after construction, then repeats every 30 minutes
			// while _ExitFileLoggerThread stays false.
			System.Threading.Thread.Sleep(5000);
			while (!_ExitFileLoggerThread)
			{
				// The pattern is the prefix's file name plus *.txt, for example Log*.txt, which
				// covers live and rotated files. The 125 most recently written files are kept, and
				// the live file, being written last, is normally among them.
				DirectoryHelper.TrimOldFiles(fileInfo.Directory, System.IO.Path.GetFileName(filePrefix) + "*.txt", MAX_RETAINED_FILES);
				System.Threading.Thread.Sleep(30*60*1000); // 30 minutes
			}
		}

		/// <summary>
		/// a timer object so that we can check the size of the log, periodically.
		/// </summary>
		private long lastCheck = 0;
		
		/// <summary>
		/// The size of the check period.
		/// </summary>
		private const long SIZE_CHECK_PERIOD = 5000; // 5 seconds

		/// <summary>
		/// The maximum size of the log before a new one is created.
		/// </summary>
		private const long MAX_FILE_SIZE = 2*1024*1024; // 2 megabytes.
		
		/// <summary>
		/// How many log files to keep after app runstime
		/// </summary>
		private const int MAX_RETAINED_FILES = 125;

		/// <summary>
		/// track when we should start a new file.
		/// </summary>
		private bool startNewFile = false;
		
		/// <summary>
		/// the information that tells us about the current log file.
		/// </summary>
		private System.IO.FileInfo fileInfo;

		/// <summary>
		/// append date/time onto this to make the log file unique.
		/// </summary>
		private string filePrefix;

		/// <summary>
		/// log in "append" mode.  this does not erase the existing log.
		/// </summary>
		private bool appendMode;
		
		/// <summary>
		/// the thread that performs the trimming operation.
		/// </summary>
		private System.Threading.Thread _FileLoggerThread;

		/// <summary>
		/// watches for and exits the trimming thread.
		/// </summary>
		private bool _ExitFileLoggerThread;

		/// <summary>
		/// determines if the "new logfile" message was sent
		/// </summary>
		private bool emittedNewLine = false;

		/// <summary>
		/// The base logger behind the file.
		/// </summary>
		private Logger logger;
	}
}
