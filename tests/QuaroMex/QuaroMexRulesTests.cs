using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using QuaroMex.Adapters.AsymmetricEncryption;
using QuaroMex.Adapters.Encryption;
using QuaroMex.Adapters.Storage;
using QuaroMex.Entities;
using QuaroMex.Entities.AgentIpc;
using QuaroMex.Lib;
using QuaroMex.Lib.AgentIpc;
using Xunit;

namespace Security.Tests.QuaroMexLib
{
    public class QuaroMexRulesTests
    {
        [Theory]
        [InlineData(" a#b ", "\\ a#b\\ ")]
        [InlineData("#x", "\\#x")]
        [InlineData("a,b=c/d+e;<f>\"g\\", "a\\,b\\=c\\/d\\+e\\;\\<f\\>\\\"g\\\\")]
        [InlineData("a\0b", "a\\00b")]
        [InlineData(null, null)]
        public void LdapEscaping_escapes_rdn_values_for_adsi_paths(string value, string expected)
        {
            Assert.Equal(expected, LdapEscaping.EscapeAdsPathRdnValue(value));
        }

        [Fact]
        public void LdapEscaping_escapes_search_filter_values_in_hex()
        {
            Assert.Equal("a\\2a\\28b\\29\\5c\\00", LdapEscaping.EscapeSearchFilterValue("a*(b)\\\0"));
            Assert.Null(LdapEscaping.EscapeSearchFilterValue(null));
        }

        [Fact]
        public void DistinguishedName_splits_parts_keeping_quoted_and_escaped_commas_in_values()
        {
            var parts = DistinguishedName.Parse("CN=Foo Bar, O=\"Acme, Inc\", OU=a\\,b").ToList();

            Assert.Equal(new[] { "CN", "O", "OU" }, parts.Select(p => p.Name));
            Assert.Equal(new[] { "Foo Bar", "Acme, Inc", "a\\,b" }, parts.Select(p => p.Value));
            Assert.Equal(new[] { 0, 1, 2 }, parts.Select(p => p.Index));
            Assert.True(parts[0].IsNamed("cn"));
        }

        [Fact]
        public void StringHelper_round_trips_objects_and_text_through_base64_json()
        {
            var payload = new AesEncryptedPayload { EncryptedData = new byte[] { 1, 2 }, EncryptedKey = new byte[] { 3 }, IV = new byte[] { 4 } };
            var back = StringHelper.Base64ToObject<AesEncryptedPayload>(StringHelper.ObjectToBase64(payload));

            Assert.Equal(payload.EncryptedData, back.EncryptedData);
            Assert.Equal(payload.IV, back.IV);
            Assert.Equal("héllo", StringHelper.Base64ToString(StringHelper.StringToBase64("héllo")));
            Assert.Null(StringHelper.StringToBase64(""));
            Assert.Null(StringHelper.Base64ToObject<AesEncryptedPayload>(null));
        }

        [Fact]
        public void ObjectOperations_read_and_write_properties_by_name_and_convert_nulls()
        {
            var settings = new State.Settings();
            ObjectOperations.ObjectSetValue(settings, "AlertTitleMspName", "Acme");
            ObjectOperations.ObjectSetValue(settings, "NoSuchProperty", "ignored");

            Assert.Equal("Acme", ObjectOperations.ObjectGetValue(settings, "AlertTitleMspName"));
            Assert.Null(ObjectOperations.ObjectGetValue(settings, "NoSuchProperty"));
            Assert.False(ObjectOperations.ObjectToBool(null));
            Assert.Equal(0, ObjectOperations.ObjectToInt32(null));
            Assert.Null(ObjectOperations.ObjectToString(null));
            Assert.Equal("5", ObjectOperations.ObjectToString(5));
        }

        [Fact]
        public void AesRsa_decrypts_what_it_encrypts_only_with_the_matching_private_key()
        {
            var aesRsa = new AesRsa();
            var (publicKey, privateKey) = aesRsa.CreateKeyPair();
            var (_, otherPrivateKey) = aesRsa.CreateKeyPair();

            var encrypted = aesRsa.Encrypt(StringHelper.StringToBase64("{\"password\":\"s3cret\"}"), publicKey);

            Assert.DoesNotContain("s3cret", StringHelper.Base64ToString(encrypted));
            Assert.Equal("{\"password\":\"s3cret\"}", aesRsa.Decrypt(encrypted, privateKey));
            Assert.ThrowsAny<CryptographicException>(() => aesRsa.Decrypt(encrypted, otherPrivateKey));
        }

        [Fact]
        public void DpapiCryptoWithLegacyFallback_round_trips_and_still_reads_legacy_values()
        {
            var crypto = new DpapiCryptoWithLegacyFallback(State.EncryptionKey);
            var encrypted = crypto.EncryptString("settings json");

            Assert.NotEqual("settings json", encrypted);
            Assert.Equal("settings json", crypto.DecryptString(encrypted));
            Assert.Equal("old value", crypto.DecryptString(LegacyEncrypt("old value", State.EncryptionKey)));
        }

        // The older scheme, as LegacyCrypto reads it: AES-CBC, PBKDF2 key, IV ahead of the data.
        private static string LegacyEncrypt(string text, string key)
        {
            using (var aes = new AesCryptoServiceProvider())
            using (var output = new MemoryStream())
            {
                aes.Key = new Rfc2898DeriveBytes(key, Encoding.ASCII.GetBytes("SALT_PLACEHOLDER")).GetBytes(32);
                aes.GenerateIV();
                output.Write(aes.IV, 0, 16);
                using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    var bytes = Encoding.UTF8.GetBytes(text);
                    crypto.Write(bytes, 0, bytes.Length);
                }
                return Convert.ToBase64String(output.ToArray());
            }
        }

        [Fact]
        public void EncryptedRegistrySettings_sets_and_gets_values_kept_encrypted_in_the_registry()
        {
            var valueName = "SettingsTest-" + Guid.NewGuid().ToString("N");
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ValnoRio").Dispose();
            var crypto = new DpapiCryptoWithLegacyFallback(State.EncryptionKey);
            var store = new EncryptedRegistrySettings(Registry.LocalMachine, @"SOFTWARE\ValnoRio", valueName,
                crypto.DecryptString, crypto.EncryptString,
                ObjectOperations.ObjectGetValue, ObjectOperations.ObjectSetValue, ObjectOperations.ObjectToString);
            try
            {
                Assert.Null(store.Get("AlertTitleMspName"));

                store.Set("AlertTitleMspName", "Acme MSP");
                store.Set("IsEnabled", true);

                Assert.Equal("Acme MSP", store.Get("AlertTitleMspName"));
                Assert.Equal(true, store.Get("IsEnabled"));
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ValnoRio"))
                    Assert.DoesNotContain("Acme", (string)key.GetValue(valueName));
            }
            finally
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ValnoRio", true))
                    key.DeleteValue(valueName, false);
            }
        }

        private class Echo
        {
            public string Text { get; set; }
        }

        private static AgentRequest Request(string operation, object payload) =>
            new AgentRequest { Operation = operation, Payload = payload == null ? null : JToken.FromObject(payload) };

        [Fact]
        public async Task AgentRequestDispatcher_routes_each_operation_to_its_handler_and_maps_failures_to_error_replies()
        {
            var dispatcher = new AgentRequestDispatcher();
            var system = new AgentCaller(1, 1, 1, "S-1-5-18", "C:\\x.exe");
            var user = new AgentCaller(2, 1, 1, "S-1-5-21-1", "C:\\x.exe");
            dispatcher.Register<Echo, string>("test.echo.v1", TimeSpan.FromSeconds(5), caller => caller.IsLocalSystem,
                echo => echo.Text != "", (caller, echo, token) => Task.FromResult(echo.Text + "!"));
            dispatcher.Register<Echo, string>("test.fail.v1", TimeSpan.FromSeconds(5), caller => true,
                echo => true, (caller, echo, token) => throw new InvalidOperationException());
            dispatcher.Register<Echo, string>("test.hang.v1", TimeSpan.FromMilliseconds(100), caller => true,
                echo => true, (caller, echo, token) => new TaskCompletionSource<string>().Task);

            var reply = await dispatcher.DispatchAsync(system, Request("test.echo.v1", new Echo { Text = "hi" }), CancellationToken.None);
            Assert.Equal(AgentResponseError.None, reply.Error);
            Assert.Equal("hi!", reply.Payload.ToObject<string>());

            async Task<AgentResponseError> ErrorOf(AgentCaller caller, string operation, object payload) =>
                (await dispatcher.DispatchAsync(caller, Request(operation, payload), CancellationToken.None)).Error;
            Assert.Equal(AgentResponseError.UnsupportedOperation, await ErrorOf(system, "TEST.echo.v1", new Echo { Text = "hi" }));
            Assert.Equal(AgentResponseError.Unauthorized, await ErrorOf(user, "test.echo.v1", new Echo { Text = "hi" }));
            Assert.Equal(AgentResponseError.InvalidRequest, await ErrorOf(system, "test.echo.v1", new Echo { Text = "" }));
            Assert.Equal(AgentResponseError.InvalidRequest, await ErrorOf(system, "test.echo.v1", null));
            Assert.Equal(AgentResponseError.OperationFailed, await ErrorOf(system, "test.fail.v1", new Echo()));
            Assert.Equal(AgentResponseError.OperationFailed, await ErrorOf(system, "test.hang.v1", new Echo()));
        }
    }
}
