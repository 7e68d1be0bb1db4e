using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Melretro.SQLelements.Common.Extensions
{
    public static class JsonExtensions
    {
        /// <summary>
        /// Serializes a data contract object to JSON as WCF writes it, with a "__type" hint for
        /// members whose runtime type differs from the declared one.
        /// </summary>
        public static string ToJSON(this object value)
        {
            var serializer = new DataContractJsonSerializer(value.GetType());
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}
