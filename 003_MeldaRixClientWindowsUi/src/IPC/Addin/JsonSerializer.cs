/*
 * Turns outgoing add-in messages into JSON text with all non-ASCII characters escaped. FromCommand
 * writes a confirmation with string keys command and path. FromConflict writes path,
 * conflictReason and message, plus command as an array of action strings. The two message kinds
 * therefore use the key command for different JSON types.
 */
using MeldaRix.Client.Windows.Ui.IPC.Addin.Sender;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MeldaRix.Client.Windows.Ui.IPC.Addin
{
    public static class JsonSerializer
    {
        /// <summary>
        /// The pipes carry ASCII, so any other character is written as a \u escape.
        /// </summary>
        private static readonly JsonSerializerSettings AsciiSettings = new JsonSerializerSettings
        {
            StringEscapeHandling = StringEscapeHandling.EscapeNonAscii
        };

        /// <summary>
        /// For example, ("Apply new changes", C:\a.txt) gives {"command":"Apply new
        /// changes","path":"C:\\a.txt"}.
        /// </summary>
        public static string FromCommand(string command, string path)
        {
            var jObject = new JObject(
                new JProperty("command", command),
                new JProperty("path", path)
            );

            return JsonConvert.SerializeObject(jObject, AsciiSettings);
        }

        /// <summary>
        /// Actions must not be null, because Select is called on it.
        /// </summary>
        public static string FromConflict(ConflictMessage conflictMessage) {
            var jObject = new JObject(
                new JProperty("path", conflictMessage.FilePath),
                new JProperty("conflictReason", conflictMessage.ConflictReason),
                new JProperty("message", conflictMessage.Message),
                new JProperty("command", new JArray(conflictMessage.Actions.Select(action => new JValue(action))))
            );
           return JsonConvert.SerializeObject(jObject, AsciiSettings);
        }

    }
}
