using System;
using System.Linq;
using Newtonsoft.Json;

namespace zenmerio.rdr.common
{
    public static class Extensions
    {
        public static string ToJsonSerialized(this object value)
        {
            return JsonConvert.SerializeObject(value, Helper.GetJsonSerializerSettings);
        }

        public static T ToJsonDeserialized<T>(this string json)
        {
            return JsonConvert.DeserializeObject<T>(json, Helper.GetJsonSerializerSettings);
        }

        /// <summary>
        /// The exception's message followed by the message of every inner exception.
        /// </summary>
        public static string GetFullMessage(this Exception ex)
        {
            var message = ex.Message;
            for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
            {
                message += " " + inner.Message;
            }
            return message;
        }

        /// <summary>
        /// The text of the member's [StringValue], or its name when it has none.
        /// </summary>
        public static string GetStringValue(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var attribute = field?.GetCustomAttributes(typeof(StringValueAttribute), false).Cast<StringValueAttribute>().FirstOrDefault();
            return attribute?.Value ?? value.ToString();
        }
    }
}
