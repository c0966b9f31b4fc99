// Stand-in for the maker's framework (FrameworkCore), which is not part of this project: JSON
// through the framework's DataContractJsonSerializer, so data contract names make the format.
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Torritix.Obviria.FrameworkCore.Serialization
{
    public static class Json
    {
        public static string SerializeJSON<T>(T value)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static T DeserializeJSON<T>(string json)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
        }
    }
}
