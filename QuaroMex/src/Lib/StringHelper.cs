/*
 * Converts between strings, UTF-8 bytes, Base64 and Newtonsoft JSON, with paired inverses such as
 * ObjectToBase64 and Base64ToObject that chain the JSON, UTF-8 and Base64 steps. Null input yields
 * null or default(T), and an empty string does the same.
 */
using Newtonsoft.Json;
using System;
using System.Text;

namespace QuaroMex.Lib
{
    public class StringHelper
    {
        public static byte[] Base64ToByteArray(string base64String)
        {
            // Invalid Base64 throws FormatException from Convert.FromBase64String, and neither
            // this method nor its callers catch it.
            return (string.IsNullOrEmpty(base64String) ? null : System.Convert.FromBase64String(base64String));
        }

        public static T Base64ToObject<T>(string base64String)
        {
            return (string.IsNullOrEmpty(base64String) ? default(T) : JsonConvert.DeserializeObject<T>(Base64ToString(base64String)));
        }

        public static string Base64ToString(string base64String)
        {
            return (string.IsNullOrEmpty(base64String) ? null : Encoding.UTF8.GetString(Base64ToByteArray(base64String)));
        }

        public static string ByteArrayToBase64(byte[] originalByteArray)
        {
            // An empty array gives "" here, whereas StringToBase64 turns "" into null, so empty
            // values do not round-trip the same way.
            return ((originalByteArray != null) ? System.Convert.ToBase64String(originalByteArray) : null);
        }

        public static string ByteArrayToString(byte[] originalByteArray)
        {
            return ((originalByteArray != null) ? Encoding.UTF8.GetString(originalByteArray) : null);
        }

        public static T SerializedObjectStringToObject<T>(string serializedObjectString)
        {
            return (string.IsNullOrEmpty(serializedObjectString) ? default(T) : ((serializedObjectString != null) ? JsonConvert.DeserializeObject<T>(serializedObjectString) : default(T)));
        }

        public static string StringToBase64(string originalString)
        {
            // For example, "hi" becomes the UTF-8 bytes 0x68 0x69 and then "aGk="; Base64ToString
            // reverses this.
            return (string.IsNullOrEmpty(originalString) ? null : System.Convert.ToBase64String(StringToByteArray(originalString)));
        }

        public static byte[] StringToByteArray(string originalString)
        {
            return string.IsNullOrEmpty(originalString) ? null : Encoding.UTF8.GetBytes(originalString);
        }

        public static string ObjectToBase64(object originalObject)
        {
            // The object is serialized to JSON first, so Base64ToObject<T> can rebuild it when T
            // matches the serialized shape.
            return (originalObject != null) ? StringToBase64(ObjectToSerializedString(originalObject)) : null;
        }

        public static string ObjectToSerializedString(object originalObject)
        {
            return (originalObject != null) ? JsonConvert.SerializeObject(originalObject) : null;
        }
    }
}
