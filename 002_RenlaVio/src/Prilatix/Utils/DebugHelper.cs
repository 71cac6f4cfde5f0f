/*
 * Times operations for a debug dialog. StartLog creates a stopwatch that records the message, the
 * start time and the current stack trace, then starts at once. StopLog stops it, stores the
 * elapsed milliseconds and a status, and hands the item to the dialog log that matches its Type.
 * Nothing is logged when the application has no debug dialog.
 */
using System;

namespace Prilatix.Utils
{
    public class DebugHelper
    {
        public enum Type
        {
            Http,
            Sql,
            FormCellLoad,
            FormCellSave
        }

        public class DebugStopwatch : System.Diagnostics.Stopwatch
        {
            private DebugItem debugItem;
            private Type type;

            public DebugStopwatch(string msg, Type type)
            {
                this.type = type;
                // Capturing Environment.StackTrace here records where the timed operation was
                // started.
                debugItem = new DebugItem
                {
                    DateTime = DateTime.Now,
                    Name = msg,
                    StackTrace = Environment.StackTrace,
                };
                base.Start();
            }

            public static DebugStopwatch StartLog(string msg, Type type)
            {
                return new DebugStopwatch(msg, type);
            }

            public static void StopLog(DebugStopwatch item, string status = null)
            {
                item.StopStopwatch(status);
                item = null;
            }

            /// <summary>
            /// Each stopwatch can be stopped only once: the item is cleared afterwards, so a second
            /// stop would reach a null item.
            /// </summary>
            protected void StopStopwatch(string status = null)
            {
                Stop();
                debugItem.Miliseconds = ElapsedMilliseconds;
                debugItem.Status = status;
                var dialog = RenlaVio.PrilatixApplication.PrilatixInstance?.DebugDialog;
                if (dialog != null)
                {
                    // Each Type value has its own dialog log; a value added without a case here
                    // would be dropped without notice.
                    switch (this.type)
                    {
                        case Type.Http:
                            dialog.LogHttp(debugItem);
                            break;
                        case Type.Sql:
                            dialog.LogSql(debugItem);
                            break;
                        case Type.FormCellSave:
                            dialog.LogFcSave(debugItem);
                            break;
                        case Type.FormCellLoad:
                            dialog.LogFcLoad(debugItem);
                            break;
                    }
                }
                debugItem = null;
            }
        }

        public class DebugItem
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public string StackTrace { get; set; }
            public string Status { get; set; }
            public long Miliseconds { get; set; }
            public DateTime DateTime { get; set; }
        }
    }
}
