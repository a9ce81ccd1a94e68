using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;

namespace RalraRio
{
    internal class JsonFileReader
    {
        //a common method to read any JSON file
        public static List<T> Read<T>(string filePath)
        {
            using (var file = new StreamReader(filePath))
            {
                return JsonConvert.DeserializeObject<List<T>>(file.ReadToEnd());
            }
        }
    }
}
