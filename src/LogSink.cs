/*
 * Receives MDF4 library log entries through ILogSink and writes each to the console as the level
 * in angle brackets, then the message.
 */
using System;
using Vector.Mdf4LibDotNet;

namespace CommentEdit
{
    class LogSink : ILogSink
    {
        //! Log sink identifier
        public string GetIdentifier()
        {
            return "LogSink";
        }

        //! Log sink output
        public void OnLogEntry(LogSinkLevel level, string msg)
        {
            Console.WriteLine("<{0}> {1}",level, msg);
        }

        //! IDispose implementation.
        public void Dispose()
        {
          
        }


    }
}
