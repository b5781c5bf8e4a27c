/*
 * Checks what WriteTypeEntry sends to Trace. Logged attaches a text listener for the length of one
 * call and returns what was captured. The tests look for an exception's message, its inner
 * exception's message, and the text written for a null exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ZalraTro.Tests
{
    public class EventLogHelperTests
    {
        /// <summary>
        /// The listener is removed in finally so that a failing write cannot leave it attached for
        /// later tests. Flush runs before reading so that buffered text reaches the StringWriter.
        /// </summary>
        private static string Logged(Action write)
        {
            using (var text = new StringWriter())
            using (var listener = new TextWriterTraceListener(text))
            {
                Trace.Listeners.Add(listener);
                try
                {
                    write();
                }
                finally
                {
                    Trace.Listeners.Remove(listener);
                }
                listener.Flush();
                return text.ToString();
            }
        }

        [Fact]
        public void ExceptionAndItsInnerOneAreLogged()
        {
            var ex = new InvalidOperationException("outer failure", new IOException("inner failure"));

            string log = Logged(() => EventLogHelper.WriteTypeEntry(ex, EventLogEntryType.Error));

            // Each captured line carries the entry type and event id 0 ahead of the message, so
            // the level is checked along with both messages.
            Assert.Contains("Error: 0 : outer failure", log);
            Assert.Contains("Error: 0 : inner failure", log);
        }

        [Fact]
        public void NullExceptionIsLoggedAsUnknown()
        {
            string log = Logged(() => EventLogHelper.WriteTypeEntry((Exception)null, EventLogEntryType.Warning));

            Assert.Contains("Warning: 0 : Unknown exception", log);
        }
    }
}
