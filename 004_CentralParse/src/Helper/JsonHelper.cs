/*
 * Thin wrappers over Newtonsoft.Json that serialize objects and read JSON back into a class, a
 * list of a class, or the shape of an anonymous sample object.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using System.IO;

namespace CentralParse.Helper
{
    public class JsonHelper
    {
        public static string SerializeObject(object o)
        {
            return JsonConvert.SerializeObject(o);
        }
        public static string SerializeObject<T>(T o)
        {
            return JsonConvert.SerializeObject(o);
        }
        public static T DeserializeJsonToObject<T>(string json) where T : class
        {
            JsonSerializer serializer = new JsonSerializer();
            StringReader sr = new StringReader(json);
            object o = serializer.Deserialize(new JsonTextReader(sr), typeof(T));
            // The as cast yields null instead of throwing when the deserialized result is not a T.
            return o as T;
        }

        public static List<T> DeserializeJsonToList<T>(string json) where T : class
        {
            JsonSerializer serializer = new JsonSerializer();
            StringReader sr = new StringReader(json);
            object o = serializer.Deserialize(new JsonTextReader(sr), typeof(List<T>));
            return o as List<T>;
        }
        /// <summary>
        /// The sample object only supplies the anonymous type; its values are not used.
        /// </summary>
        public static T DeserializeAnonymousType<T>(string json, T anonymousTypeObject)
        {
            return JsonConvert.DeserializeAnonymousType(json, anonymousTypeObject);
        }
    }
}
