/*
 * Collects timestamped log lines into a collection owned by the log panel. One shared instance
 * holds that collection and the synchronization context captured when it was registered. Every
 * level method passes its message to Write. Write drops messages until registration has happened;
 * after that it either adds the entry directly or posts the add to the captured context.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;

namespace BKA.Common.Logger
{
    public class LogEntry
    {
        public string Time { get; set; }
        public string Level { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Shared logger: each message goes to the log collection registered by the log panel,
    /// added on the thread that registered it.
    /// </summary>
    public class Logger
    {
        public static Logger Instance { get; } = new Logger();

        private ObservableCollection<LogEntry> logEntries;
        private SynchronizationContext context;

        public void RegisterLogCollection(ObservableCollection<LogEntry> logEntries)
        {
            // Captured so that writes from worker threads are added on the registering thread;
            // when this is null, entries are added on the caller's thread.
            this.context = SynchronizationContext.Current;
            this.logEntries = logEntries;
        }

        public void Trace(string message) { this.Write("TRACE", message); }
        public void Debug(string message) { this.Write("DEBUG", message); }
        public void Info(string message) { this.Write("INFO", message); }
        public void Step(string message) { this.Write("STEP", message); }
        public void Warning(string message) { this.Write("WARNING", message); }
        public void Error(string message) { this.Write("ERROR", message); }

        private void Write(string level, string message)
        {
            // Local copy, so re-registration between the null check and the add cannot swap the
            // collection.
            ObservableCollection<LogEntry> entries = this.logEntries;
            if (entries == null)
            {
                return;
            }

            // Uses 24-hour time with milliseconds, such as 14:03:07.125, with no date part.
            LogEntry entry = new LogEntry() { Time = DateTime.Now.ToString("HH:mm:ss.fff"), Level = level, Message = message };
            if (this.context == null)
            {
                entries.Add(entry);
            }
            else
            {
                // Post is asynchronous, so the entry shows up later, in the order of the context's
                // queue.
                this.context.Post(_ => entries.Add(entry), null);
            }
        }
    }
}
