// Stand-in for the PELDEBEX.Utils.Json library (not available here): JSON files by Newtonsoft.Json.
using System.IO;
using Newtonsoft.Json;

namespace PELDEBEX.Utils.Json
{
    public static class JsonUtils
    {
        public static T FromJsonFile<T>(string file)
        {
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(file));
        }

        public static void ToJsonFile(object value, string file)
        {
            File.WriteAllText(file, JsonConvert.SerializeObject(value, Formatting.Indented));
        }
    }
}
