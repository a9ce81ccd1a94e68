/*
 * Enum converter that works with enum names only and rejects integer values when reading.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace QuaroMex.Entities
{
    public class StrictStringEnumConverter : StringEnumConverter
    {
        public StrictStringEnumConverter() : base()
        {
            AllowIntegerValues = false;
        }
    }
}
