/*
 * Static logging hub shared by the whole process. Each Write builds a timestamped line with the
 * severity, prints it when ToConsole is set, and passes the message to Writer if one is assigned.
 * The helpers only prepend the source name before calling Write.
 */
using System;
using Microsoft.VisualBasic;

namespace GraphicsEngine
{
    public class GraphicsLogging
    {
        private static bool m_Console;
        private static IGraphicsLogWriter m_Writer;
        
        public static bool ToConsole
        {
            get { return m_Console; }
            set { m_Console = value; }
        }

        public static IGraphicsLogWriter Writer
        {
            get { return m_Writer; }
            set { m_Writer = value; }
        }
        
        public static void Write(GraphicsLoggingSeverity s, string message)
        {
            string output = DateAndTime.Now.ToString() + " [" + s.ToString() + "] " + message;
            if (m_Console)
                Console.WriteLine(output);
            // The writer receives the bare message without the timestamp and severity prefix; a
            // null writer is skipped.
            m_Writer?.Write(s, message);
        }

        public static void WriteInfo(string message, string source)
        {
            Write(GraphicsLoggingSeverity.Info, source + ": " + message);
        }
        
        public static void WriteError(Exception ex, string source)
        {
            // The source is followed by a line break and ex.ToString(), which includes the
            // exception type, message and stack trace.
            Write(GraphicsLoggingSeverity.Error, source + "\r\n" + ex.ToString());
        }
        
        public static void WriteWarning(string message, string source)
        {
            Write(GraphicsLoggingSeverity.Warning, source + ": " + message);
        }
    }
}
