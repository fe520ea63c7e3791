/*
 * Serializes and deserializes JSON with JavaScriptSerializer. Each call creates a fresh serializer
 * with MaxJsonLength raised to int.MaxValue, so large payloads aren't rejected by the default
 * limit.
 */
using System.Web.Script.Serialization;

namespace Cfg730.Core.Infra
{
    public static class Json
    {
        public static string Serialize(object value)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            return serializer.Serialize(value);
        }

        public static T Deserialize<T>(string json)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            return serializer.Deserialize<T>(json);
        }
    }
}
