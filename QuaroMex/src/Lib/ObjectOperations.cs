using System;

namespace QuaroMex.Lib
{
    /// <summary>
    /// The ObjectOperations class definition.
    /// </summary>
    public class ObjectOperations
    {
        /// <summary>
        /// Get a value of an object's property.
        /// </summary>
        /// <param name="o">an object.</param>
        /// <param name="property">an object's property.</param>
        /// <returns>A property of an object.</returns>
        public static object ObjectGetValue(object o, string property)
        {
            // GetProperty finds only public properties. An ambiguous name throws
            // AmbiguousMatchException.
            var prop = o.GetType().GetProperty(property);

            if (prop == null)
            {
                // A missing property returns null, the same as a property whose value is null.
                return null;
            }

            return prop.GetValue(o);
        }

        /// <summary>
        /// Set a value of an object's property.
        /// </summary>
        /// <param name="o">an object.</param>
        /// <param name="property">an object's property.</param>
        /// <param name="value">value</param>
        public static void ObjectSetValue(object o, string property, object value)
        {
            var prop = o.GetType().GetProperty(property);
            // A missing property is silently ignored. A read-only one throws.
            prop?.SetValue(o, value);
        }

        /// <summary>
        /// Gets a boolean value of an object.
        /// </summary>
        /// <param name="o">Object.</param>
        /// <returns>A boolean value of an object.</returns>
        public static bool ObjectToBool(object o)
        {
            // Null becomes false. Anything other than a boxed bool throws InvalidCastException.
            return (bool)(o ?? false);
        }

        /// <summary>
        /// Gets a string value of an object.
        /// </summary>
        /// <param name="o">Object.</param>
        /// <returns>A string value of an object.</returns>
        public static string ObjectToString(object o)
        {
            if (o == null)
            {
                return null;
            }

            return o.ToString();
        }

        /// <summary>
        /// Gets an int value of an object.
        /// </summary>
        /// <param name="o">Object.</param>
        /// <returns>An int value of an object.</returns>
        public static int ObjectToInt32(object o)
        {
            // Unboxing needs exactly a boxed int, so a boxed long or a string throws. Null gives
            // 0.
            return (int)(o ?? 0);
        }
    }
}
