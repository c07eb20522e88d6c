/*
 * Writes each event to standard error as one line: the criticality, the source and the message,
 * then the exception's type name and message in parentheses when an exception is given.
 */
using System;

namespace Pelvenia.Common
{
    public static class EventLogger
    {
        public static void CreateEvent(EventCriticality criticality, string source, string message)
        {
            CreateEvent(criticality, source, message, null);
        }

        public static void CreateEvent(EventCriticality criticality, string source, string message, Exception exception)
        {
            Console.Error.WriteLine("{0} {1}: {2}{3}", criticality, source, message, exception == null ? "" : " (" + exception.GetType().Name + ": " + exception.Message + ")");
        }
    }
}
