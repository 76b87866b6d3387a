/*
 * Builds the JSON reply strings sent back over IPC. Each public method writes one object whose
 * "response" property is a nested object with the numeric SfResult and its enum name, plus at most
 * one extra property: path, badge, allowedActions or url. For example,
 * FromPath(SfResult.SfSuccess, "") gives
 * {"response":{"SfResult":<number>,"SfResult_txt":"SfSuccess"},"path":""}.
 */
using System.Text;
using LitJson2;
using MeldaRix.Client.Windows.Cbfs.Badge;
using MeldaRix.Client.Windows.Ui.Enums;

namespace MeldaRix.Client.Windows.Ui.IPC
{
    internal class JsonResponseSerializer
    {
        /// <summary>
        /// Private so the type is used only through its static methods.
        /// </summary>
        private JsonResponseSerializer()
        {
        }

        public static string FromResult(SfResult result)
        {
            var buffer = new StringBuilder();
            var json = new JsonWriter(buffer);

            json.WriteObjectStart();
            json.WritePropertyName("response");

            AppendCommandResponse(json, result);

            json.WriteObjectEnd();
            return buffer.ToString();
        }

        public static string FromPath(SfResult result, string path)
        {
            var buffer = new StringBuilder();
            var json = new JsonWriter(buffer);

            json.WriteObjectStart();
            json.WritePropertyName("response");

            AppendCommandResponse(json, result);

            json.WritePropertyName("path");
            json.Write(path);

            json.WriteObjectEnd();
            return buffer.ToString();
        }

        public static string FromBadge(SfResult result, Badges badge)
        {
            var buffer = new StringBuilder();
            var json = new JsonWriter(buffer);

            json.WriteObjectStart();
            json.WritePropertyName("response");

            AppendCommandResponse(json, result);

            json.WritePropertyName("badge");
            // Enums are written as integers, so the client receives numbers rather than names.
            json.Write((int)badge);

            json.WriteObjectEnd();
            return buffer.ToString();
        }

        public static string FromAllowedAction(SfResult result, ContextMenuAction allowedActions)
        {
            var buffer = new StringBuilder();
            var json = new JsonWriter(buffer);

            json.WriteObjectStart();
            json.WritePropertyName("response");

            AppendCommandResponse(json, result);

            json.WritePropertyName("allowedActions");
            json.Write((int) allowedActions);

            json.WriteObjectEnd();
            return buffer.ToString();
        }

        /// <summary>
        /// Must come right after WritePropertyName("response"), because it writes that property's
        /// whole value as a nested object.
        /// </summary>
        private static void AppendCommandResponse(JsonWriter json, SfResult result)
        {
            json.WriteObjectStart();
            json.WritePropertyName("SfResult");
            // Written as an unsigned number; SfResult_txt below carries the enum's ToString text
            // for the same value.
            json.Write((uint)result);

            json.WritePropertyName("SfResult_txt");
            json.Write(result.ToString());

            json.WriteObjectEnd();
        }

        internal static string FromUrl(SfResult result, string url)
        {
            var buffer = new StringBuilder();
            var json = new JsonWriter(buffer);

            json.WriteObjectStart();
            json.WritePropertyName("response");

            AppendCommandResponse(json, result);

            json.WritePropertyName("url");
            json.Write(url);

            json.WriteObjectEnd();
            return buffer.ToString();
        }
    }
}
