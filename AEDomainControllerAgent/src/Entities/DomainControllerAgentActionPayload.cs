using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace AEDomainControllerAgent.Entities
{
    /// <summary>
    /// The command in domainControllerAction.txt: its first line is base64 of JSON {"Command":...}.
    /// </summary>
    public class DomainControllerAgentActionPayload
    {
        public string Command { get; set; }

        public static DomainControllerAgentActionPayload ReadFromFile(string path)
        {
            string line = File.ReadLines(path).ElementAt(0);
            Byte[] bytesLine = Convert.FromBase64String(line);
            string lineText = Encoding.UTF8.GetString(bytesLine);
            return JsonConvert.DeserializeObject<DomainControllerAgentActionPayload>(lineText);
        }
    }
}
