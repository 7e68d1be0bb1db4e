using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Melretro.SQLelements.Common.Helpers
{
    public static class JsonHelper
    {
        /// <summary>
        /// Reads a data contract object from JSON as WCF writes it (the inverse of ToJSON).
        /// </summary>
        public static T FromJSON<T>(string json)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
        }
    }
}
