// Stand-in for LitJson2, handing on to the LitJson package (namespace LitJson).
using System;
using System.Text;

namespace LitJson2
{
    public class JsonData : LitJson.JsonData
    {
    }

    public class JsonException : LitJson.JsonException
    {
        public JsonException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    public class JsonWriter : LitJson.JsonWriter
    {
        public JsonWriter(StringBuilder sb)
            : base(sb)
        {
        }
    }

    public static class JsonMapper
    {
        /// <summary>
        /// Parses the text into JsonData nodes; a parse error is thrown as LitJson2.JsonException.
        /// </summary>
        public static JsonData ToObject(string json)
        {
            try
            {
                return (JsonData)LitJson.JsonMapper.ToWrapper(() => new JsonData(), json);
            }
            catch (LitJson.JsonException e)
            {
                throw new JsonException(e.Message, e);
            }
        }
    }
}
