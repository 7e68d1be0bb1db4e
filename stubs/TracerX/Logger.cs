// Stand-in for the TracerX logging library, which no package registry here serves.
// It holds only the members the product calls. Lines go to the console at ConsoleTraceLevel and
// to a text file (opened by FileLogging.Open or DefaultBinaryFile.Open) at FileTraceLevel;
// Error and Fatal lines also go to EventLogging.EventLog when one is set.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace TracerX
{
    /// <summary>Levels from least to most detailed; a logger writes a line when its level is at least the line's.</summary>
    public enum TraceLevel
    {
        Off,
        Fatal,
        Error,
        Warn,
        Info,
        Debug,
        Verbose,
        Trace3
    }

    /// <summary>Turns objects of one type into log text.</summary>
    public interface IObjectRenderer
    {
        void RenderObject(object obj, TextWriter writer);
    }

    /// <summary>The renderers used for logged objects, by type.</summary>
    public static class RendererMap
    {
        private static readonly Dictionary<Type, IObjectRenderer> renderers = new Dictionary<Type, IObjectRenderer>();

        public static void Put(Type type, IObjectRenderer renderer)
        {
            lock (renderers) renderers[type] = renderer;
        }

        internal static string Render(object obj)
        {
            if (obj == null) return "<null>";
            IObjectRenderer renderer;
            lock (renderers) renderers.TryGetValue(obj.GetType(), out renderer);
            if (renderer == null) return obj.ToString();
            using (var writer = new StringWriter())
            {
                renderer.RenderObject(obj, writer);
                return writer.ToString().TrimEnd();
            }
        }
    }

    /// <summary>Ends a logged call when disposed, writing its exit line.</summary>
    public sealed class CallEnder : IDisposable
    {
        private readonly Logger logger;
        private readonly TraceLevel level;
        private readonly string method;
        private bool ended;

        internal CallEnder(Logger logger, TraceLevel level, string method)
        {
            this.logger = logger;
            this.level = level;
            this.method = method;
        }

        public void Dispose()
        {
            if (ended) return;
            ended = true;
            logger.Write(level, "Exiting " + method);
        }
    }

    public sealed class Logger
    {
        private static readonly Dictionary<string, Logger> loggers = new Dictionary<string, Logger>(StringComparer.OrdinalIgnoreCase);
        private static readonly object writeLock = new object();
        private static TextWriter file;

        private readonly string name;
        private TraceLevel? consoleTraceLevel;
        private TraceLevel? fileTraceLevel;

        private Logger(string name)
        {
            this.name = name;
        }

        /// <summary>The logger every other logger takes its levels from until its own are set.</summary>
        public static Logger Root { get; } = new Logger("Root") { consoleTraceLevel = TraceLevel.Off, fileTraceLevel = TraceLevel.Info };

        public static Logger GetLogger(string name)
        {
            if (string.Equals(name, "Root", StringComparison.OrdinalIgnoreCase)) return Root;
            lock (loggers)
            {
                Logger logger;
                if (!loggers.TryGetValue(name, out logger))
                {
                    logger = new Logger(name);
                    loggers.Add(name, logger);
                }
                return logger;
            }
        }

        public string Name { get { return name; } }

        public TraceLevel ConsoleTraceLevel
        {
            // Whatever its name, a logger without its own level takes Root's in this stub. In
            // TracerX, loggers form a hierarchy by their dotted names, and an unset level comes
            // from the nearest parent.
            get { return consoleTraceLevel ?? Root.ConsoleTraceLevel; }
            set { consoleTraceLevel = value; }
        }

        public TraceLevel FileTraceLevel
        {
            get { return fileTraceLevel ?? Root.FileTraceLevel; }
            set { fileTraceLevel = value; }
        }

        public void Fatal(params object[] items) { Write(TraceLevel.Fatal, items); }
        public void Error(params object[] items) { Write(TraceLevel.Error, items); }
        public void Warn(params object[] items) { Write(TraceLevel.Warn, items); }
        public void Info(params object[] items) { Write(TraceLevel.Info, items); }
        public void Debug(params object[] items) { Write(TraceLevel.Debug, items); }
        public void Verbose(params object[] items) { Write(TraceLevel.Verbose, items); }

        public void ErrorFormat(string format, params object[] args) { WriteFormat(TraceLevel.Error, format, args); }
        public void WarnFormat(string format, params object[] args) { WriteFormat(TraceLevel.Warn, format, args); }
        public void InfoFormat(string format, params object[] args) { WriteFormat(TraceLevel.Info, format, args); }
        public void DebugFormat(string format, params object[] args) { WriteFormat(TraceLevel.Debug, format, args); }
        public void VerboseFormat(string format, params object[] args) { WriteFormat(TraceLevel.Verbose, format, args); }

        public CallEnder ErrorCall([CallerMemberName] string method = "") { return Call(TraceLevel.Error, method); }
        public CallEnder InfoCall([CallerMemberName] string method = "") { return Call(TraceLevel.Info, method); }
        public CallEnder DebugCall([CallerMemberName] string method = "") { return Call(TraceLevel.Debug, method); }
        public CallEnder VerboseCall([CallerMemberName] string method = "") { return Call(TraceLevel.Verbose, method); }

        private CallEnder Call(TraceLevel level, string method)
        {
            Write(level, "Entering " + method);
            return new CallEnder(this, level, method);
        }

        private void WriteFormat(TraceLevel level, string format, object[] args)
        {
            if (!IsEnabled(level)) return;
            var rendered = new object[args.Length];
            for (int i = 0; i < args.Length; i++)
            {
                rendered[i] = args[i] is IFormattable || args[i] is string ? args[i] : RendererMap.Render(args[i]);
            }
            Write(level, string.Format(format, rendered));
        }

        private void Write(TraceLevel level, object[] items)
        {
            if (!IsEnabled(level)) return;
            var text = new StringBuilder();
            foreach (object item in items)
            {
                text.Append(item is string ? (string)item : RendererMap.Render(item));
            }
            Write(level, text.ToString());
        }

        private bool IsEnabled(TraceLevel level)
        {
            return level <= ConsoleTraceLevel || (file != null && level <= FileTraceLevel) ||
                (level <= TraceLevel.Error && EventLogging.EventLog != null);
        }

        internal void Write(TraceLevel level, string message)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1,-7} [{2}] {3}: {4}",
                DateTime.Now, level, Thread.CurrentThread.ManagedThreadId, name, message);
            lock (writeLock)
            {
                if (level <= ConsoleTraceLevel) Console.WriteLine(line);
                if (file != null && level <= FileTraceLevel) file.WriteLine(line);
            }
            if (level <= TraceLevel.Error && EventLogging.EventLog != null)
            {
                try
                {
                    EventLogging.EventLog.WriteEntry(EventLogging.FormatString.Replace("{msg}", message), EventLogEntryType.Error);
                }
                catch (Exception)
                {
                    // The event log is a copy of what the file holds; a failure to write it is not reported.
                }
            }
        }

        private static bool OpenFile(string directory, string name)
        {
            lock (writeLock)
            {
                if (file != null) return true;
                Directory.CreateDirectory(directory);
                file = TextWriter.Synchronized(new StreamWriter(Path.Combine(directory, name + ".txt"), true) { AutoFlush = true });
                return true;
            }
        }

        /// <summary>Reads the root levels from the appSettings keys TracerX.ConsoleTraceLevel and TracerX.FileTraceLevel.</summary>
        public static class Xml
        {
            public static bool Configure()
            {
                TraceLevel level;
                string console = ConfigurationManager.AppSettings["TracerX.ConsoleTraceLevel"];
                string fileLevel = ConfigurationManager.AppSettings["TracerX.FileTraceLevel"];
                if (Enum.TryParse(console, true, out level)) Root.ConsoleTraceLevel = level;
                if (Enum.TryParse(fileLevel, true, out level)) Root.FileTraceLevel = level;
                return true;
            }
        }

        /// <summary>The text log file, in a Logs folder beside the program unless Directory is set.</summary>
        public static class FileLogging
        {
            public static string Directory { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
            public static string Name { get; set; } = Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName);

            public static bool Open()
            {
                return OpenFile(Directory, Name);
            }
        }

        /// <summary>Opens the same text file as FileLogging; this stand-in writes no binary format.</summary>
        public static class DefaultBinaryFile
        {
            public static bool Open()
            {
                return FileLogging.Open();
            }
        }

        public static class EventLogging
        {
            public static EventLog EventLog { get; set; }
            public static string FormatString { get; set; } = "{msg}";
        }
    }
}
