using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests.AEGetCurrentUser
{
    public class AEGetCurrentUserTests
    {
        [Fact]
        public void Main_writes_the_user_groups_and_environment_to_userInfo_under_CommonDataPath()
        {
            var dir = Path.Combine(Path.GetTempPath(), "aegetcurrentuser-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ValnoRio"))
                key.SetValue("CommonDataPath", dir);
            var marker = Guid.NewGuid().ToString();
            Environment.SetEnvironmentVariable("AEGETCURRENTUSER_TEST_MARKER", marker);

            Type.GetType("AEGetCurrentUser.Program, AEGetCurrentUser", true)
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { new string[0] });

            // The program appends "\userInfo.txt": a file in dir on Windows, a file named so next
            // to dir elsewhere.
            var file = new[] { Path.Combine(dir, "userInfo.txt"), dir + "\\userInfo.txt" }.First(File.Exists);
            var json = JObject.Parse(File.ReadAllText(file));
            File.Delete(file);
            Directory.Delete(dir, true);
            Assert.EndsWith(Environment.UserName, (string)json["Username"]);
            Assert.IsType<JArray>(json["Groups"]);
            Assert.Contains(json["EnvVars"], pair => (string)pair["Key"] == "AEGETCURRENTUSER_TEST_MARKER" && (string)pair["Value"] == marker);
        }
    }
}
