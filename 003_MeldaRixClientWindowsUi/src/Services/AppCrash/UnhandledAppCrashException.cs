/*
 * Exception for crashes read back from the event log, with the details carried in Data. ToString
 * appends those entries after the standard exception text.
 */
using System;
using System.Runtime.Serialization;
using System.Text;

namespace MeldaRix.Client.Windows.Ui.Services.AppCrash
{
    [Serializable]
    public class UnhandledAppCrashException : Exception
    {
        public UnhandledAppCrashException() : base("Unhandled crash")
        {
        }

        public UnhandledAppCrashException(string exceptionNameOrCode) : base("Unhandled crash because of " + exceptionNameOrCode)
        {
        }

        protected UnhandledAppCrashException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        /// <summary>
        /// Each Data entry is written as the key, " : ", a newline, the value and a newline. For
        /// example, EventViewerDetails is followed by the event text on the next line.
        /// </summary>
        public override string ToString()
        {
            return base.ToString() + " \n " + GetDataAsText();
        }

        private string GetDataAsText()
        {
            var stringBuilder = new StringBuilder();
            foreach (var key in this.Data.Keys)
            {
                stringBuilder.Append($"{key} : \n{this.Data[key]}\n");
            }

            return stringBuilder.ToString();
        }
    }
}
