/*
 * Exercises the logging library: console loggers by redirecting Console.Out into a StringWriter,
 * the file logger by polling the file it writes in the background, and the directory helper on
 * real files in fresh temporary folders. Console.SetOut changes the writer for the whole process,
 * so parallel test runs are switched off for the assembly. Otherwise one capture could collect
 * another test's output, including output from the driver tests that reuse Capture.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using AlbeRo.Logger;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LoggerTests
{
    internal static string Capture(Action log)
    {
        TextWriter console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        // Restoring in finally keeps a throwing action from sending every later console write into
        // this StringWriter.
        try { log(); }
        finally { Console.SetOut(console); }
        return output.ToString();
    }

    private static string TempFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    private static string WaitForText(string file, string text)
    {
        string content = "";
        // The file is read again up to 100 times, with a 20 ms pause after each read, about two
        // seconds in all; a missing file counts as empty.
        for (int i = 0; i < 100 && !content.Contains(text); i++, Thread.Sleep(20))
            content = File.Exists(file) ? File.ReadAllText(file) : "";
        return content;
    }

    [Fact]
    public void FenbenoLoggerWritesEveryLevelAndFormatsOnlyWithArguments()
    {
        FENBENOLogger logger = FENBENOLogManager.GetCurrentClassLogger();
        string output = Capture(() =>
        {
            logger.Debug("debug {0}", 1);
            logger.Info("info {0}", 2);
            logger.Warn("warn {0}", 3);
            logger.Error("error {0}", 4);
            // With no arguments the message is written as it is, because passing it through
            // string.Format would throw on the unmatched {kept} placeholder.
            logger.Info("braces {kept}");
        });
        foreach (string line in new[] { "debug 1", "info 2", "warn 3", "error 4", "braces {kept}" })
            Assert.Contains(line, output);
    }

    [Fact]
    public void FenbenoLoggerLogsTheWholeExceptionChain()
    {
        FENBENOLogger logger = FENBENOLogManager.GetCurrentClassLogger();
        var chain = new Exception("outer", new InvalidOperationException("inner"));
        string output = Capture(() => logger.ErrorException("context", chain));
        // Each exception in the chain gets its own line with the context prefix, and the outer one
        // must come before its inner exception.
        int outer = output.IndexOf("context: Type: Exception, Message: outer");
        Assert.True(outer >= 0 && outer < output.IndexOf("context: Type: InvalidOperationException, Message: inner"));

        var aggregate = new AggregateException("all", new AggregateException(new ArgumentException("leaf")));
        output = Capture(() => logger.Error(aggregate));
        Assert.Contains("AggregateException: all", output);
        Assert.Contains(": Type: ArgumentException, Message: leaf", output);
    }

    [Fact]
    public void FileLoggerWritesTheLoggersMessagesToItsFile()
    {
        string folder = TempFolder();
        Logger logger = Logger.Instance("file-test");
        Assert.Same(logger, Logger.Instance("file-test"));
        // The base path Log gets a .txt extension, so Log.txt in the temporary folder is the only
        // log file.
        var fileLogger = new FileLogger(logger, Path.Combine(folder, "Log"), true);

        logger.Log("hello {0}", 42);
        logger.FlushQueue();

        string content = WaitForText(fileLogger.CurrentFile, "hello 42");
        Assert.StartsWith("--- New Logfile ---", content);
        Assert.Contains("hello 42", content);
        Assert.Equal(new[] { "Log.txt" }, fileLogger.GetLogFiles().Select(f => f.Name));
        fileLogger.Dispose();

        // A relative path made from a fresh GUID names a folder that does not exist, and
        // GetLogFiles then returns an empty list instead of failing.
        var noFolder = new FileLogger(logger, Guid.NewGuid().ToString("N"), true);
        Assert.Empty(noFolder.GetLogFiles());
        noFolder.Dispose();
    }

    [Fact]
    public void FileLoggerStartsANewFileAtTheNextSizeCheck()
    {
        string folder = TempFolder();
        Logger logger = Logger.Instance("rotate-test");
        var fileLogger = new FileLogger(logger, Path.Combine(folder, "Log"), true);
        logger.Log("first");
        WaitForText(fileLogger.CurrentFile, "first");

        fileLogger.StartNewFile();
        // The switch asked for by StartNewFile is expected to happen at a later check, so the test
        // waits just over five seconds before logging again.
        Thread.Sleep(5100);
        logger.Log("second");
        string content = WaitForText(fileLogger.CurrentFile, "second");

        Assert.StartsWith("--- Started new file ---", content);
        Assert.DoesNotContain("first", content);
        var files = fileLogger.GetLogFiles().Select(f => f.Name).ToArray();
        Assert.Equal(2, files.Length);
        Assert.Contains("Log.txt", files);
        // The previous file is kept under a name starting with Log_ and still holds the first
        // message, so exactly two log files remain.
        Assert.Contains(files, f => f.StartsWith("Log_") && File.ReadAllText(Path.Combine(folder, f)).Contains("first"));
        fileLogger.Dispose();
    }

    [Fact]
    public void DirectoryHelperCleansNamesTrimsAndFindsTheNewestFile()
    {
        // Each of the characters /, ? and * becomes a dash, so logs/run?1* turns into logs-run-1-.
        Assert.Equal("logs-run-1-", DirectoryHelper.MakeValidFilename("logs/run?1*"));

        string folder = TempFolder();
        for (int i = 0; i < 4; i++)
        {
            string file = Path.Combine(folder, $"Log{i}.txt");
            File.WriteAllText(file, "x");
            // Write times run from ten minutes ago for Log0 to seven minutes ago for Log3, so Log3
            // is the newest file.
            File.SetLastWriteTime(file, DateTime.Now.AddMinutes(i - 10));
        }
        File.WriteAllText(Path.Combine(folder, "Other.dat"), "x");
        Assert.Equal(Path.Combine(folder, "Log3.txt"), DirectoryHelper.GetMostRecentFile(folder, "Log*.txt"));

        // Keeping the two newest matching files deletes Log0 and Log1 and returns 2. Other.dat
        // does not match the pattern and stays. The repeat call finds nothing over the limit and
        // returns 0.
        Assert.Equal(2, DirectoryHelper.TrimOldFiles(new DirectoryInfo(folder), "Log*.txt", 2));
        Assert.Equal(new[] { "Log2.txt", "Log3.txt", "Other.dat" },
            Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));
        Assert.Equal(0, DirectoryHelper.TrimOldFiles(new DirectoryInfo(folder), "Log*.txt", 2));

        Assert.Null(DirectoryHelper.GetMostRecentFile(Path.Combine(folder, "missing"), "*"));
        Assert.Null(DirectoryHelper.GetMostRecentFile(folder, "*.none"));
    }
}
