/*
 * Wraps JavaScriptSerializer with a 1 MiB length limit for encoding and decoding, and reads values
 * out of decoded objects without throwing on a missing key.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Belrario.Driver.AiSupport
{
    internal static class Json
    {
        internal static string Encode(object value)
        {
            return new JavaScriptSerializer { MaxJsonLength = 1048576 }.Serialize(value);
        }

        internal static Dictionary<string, object> Decode(string value)
        {
            // Non-object JSON at the top level, and empty text, throw rather than returning null.
            return new JavaScriptSerializer { MaxJsonLength = 1048576 }.Deserialize<Dictionary<string, object>>(value)
                ?? throw new System.ArgumentException("The JSON text holds no object.");
        }

        internal static string Text(Dictionary<string, object> value, string key, string fallback = "")
        {
            object item;
            // Any non-null value becomes invariant-culture text, so a number 3 reads as "3"; a
            // missing key or a null value gives the fallback.
            return value != null && value.TryGetValue(key, out item) && item != null
                ? System.Convert.ToString(item, System.Globalization.CultureInfo.InvariantCulture) : fallback;
        }

        internal static Dictionary<string, object> Object(Dictionary<string, object> value, string key)
        {
            object item;
            // A present value that is not a nested object gives null, just like a missing key.
            return value != null && value.TryGetValue(key, out item) ? item as Dictionary<string, object> : null;
        }
    }
}
