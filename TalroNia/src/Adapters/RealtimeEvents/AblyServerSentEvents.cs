/*
 * Subscribes a computer to a server-sent event stream and hands each event's message to a
 * caller-supplied handler. Subscribe decrypts the hex-encoded subscriber key with an AES key
 * derived from a built-in secret and checks that the computer id is a lowercase GUID. It then
 * loops: it opens a GET stream, parses lines into events, dispatches each one on a blank line, and
 * after a drop waits two seconds and reconnects with the last event id. An error event
 * unsubscribes and returns false. Unsubscribe cancels the shared CancellationTokenSource that the
 * loop watches, and all logging goes through the WriteLine delegate.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace TalroNia.Adapters.RealtimeEvents
{
    public class AblyServerSentEvents : IPort
    {
        private const string ABLY_SUBSCRIBER_API_KEY_ENCRYPTION_SECRET = "YOUR_SUBSCRIBER_KEY_ENCRYPTION_SECRET";
        /// <summary>
        /// Set by Subscribe and cleared by Unsubscribe, so every Unsubscribe call after the first
        /// does nothing.
        /// </summary>
        bool IsSubscribed = false;
        /// <summary>
        /// Created afresh by each Subscribe; its token stops the connect loop, the line loop and
        /// the backoff delay.
        /// </summary>
        CancellationTokenSource Cts;
        Action<string> WriteLine;

        public AblyServerSentEvents(Action<string> writeLine)
        {
            WriteLine = writeLine;
        }

        /// <summary>
        /// Returns false when the key cannot be decrypted or the stream sends an error event;
        /// returns true when the loop ends through cancellation or when an exception reaches the
        /// outer catch.
        /// </summary>
        public async Task<bool> Subscribe(Action<string> handler, string computerId, string encryptedRealtimeEventsApiKey)
        {
            if (!TryDecryptAblySubscriberApiKey(encryptedRealtimeEventsApiKey.Trim(), out string plainAblyKey, out var decryptError))
            {
                WriteLine("Error: Could not decrypt subscriber key. " + decryptError);
                return false;
            }

            try
            {
                WriteLine("Subscribing");
                IsSubscribed = true;
                // A computer id that is not a lowercase 8-4-4-4-12 GUID throws here; the outer
                // catch logs it and Subscribe returns true without connecting.
                ValidateChannelName(computerId);

                var handlerClient = new HttpClientHandler
                {
                    AutomaticDecompression = System.Net.DecompressionMethods.None
                };

                var http = new HttpClient(handlerClient);
                // The stream stays open indefinitely, so the default 100-second HttpClient timeout
                // would cut it off and force a reconnect.
                http.Timeout = Timeout.InfiniteTimeSpan;
                http.DefaultRequestHeaders.Accept.ParseAdd("text/event-stream");
                http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };

                Cts = new CancellationTokenSource();
                var ct = Cts.Token;
                var channel = computerId ?? "";
                var v = "1.2";
                var url = $"{RealtimeEventsHost()}/event-stream?channels={channel}&v={v}&key={plainAblyKey}";
                string lastId = null; // For continuity if we must reconnect
                var uri = new Uri(url);
                
                WriteLine("Configuration set");
                while (!ct.IsCancellationRequested)
                {
                    WriteLine("New connection started");
                    try
                    {
                        var req = new HttpRequestMessage(HttpMethod.Get, uri);
                        // Sent only after some dispatched event carried an id, so the first
                        // connection starts without it.
                        if (!string.IsNullOrEmpty(lastId))
                            req.Headers.Add("Last-Event-ID", lastId);

                        // ResponseHeadersRead makes SendAsync return as soon as the headers arrive
                        // instead of buffering a body that never ends.
                        using (var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct))
                        {
                            // A non-success status throws HttpRequestException, which the inner
                            // catch logs before the backoff and a new attempt.
                            resp.EnsureSuccessStatusCode();
                            using (var stream = await resp.Content.ReadAsStreamAsync())
                            using (var reader = new System.IO.StreamReader(stream, new UTF8Encoding(false)))
                            {
                                var dataLines = new List<string>();
                                string eventName = null;
                                string eventId = null;

                                // When the server closes the stream this loop ends normally, and
                                // control falls through to the backoff and a reconnect.
                                while (!reader.EndOfStream && !ct.IsCancellationRequested)
                                {
                                    // ReadLineAsync takes no token, so a cancel that happens while
                                    // it waits for data is noticed only after the next line
                                    // arrives.
                                    var line = await reader.ReadLineAsync();
                                    if (line == null) break;

                                    // Comments
                                    if (line.Length > 0 && line[0] == ':') continue;

                                    // A blank line ends an event: for example 'event: message',
                                    // 'id: 7', 'data: {...}' followed by '' dispatches one event
                                    // with id 7. A blank line with no buffered data keeps
                                    // eventName and eventId as they are.
                                    if (line.Length == 0)
                                    {
                                        // dispatch
                                        if (dataLines.Count > 0)
                                        {
                                            // Several data lines form one payload, joined with
                                            // newlines as the event-stream format requires.
                                            var dataJson = string.Join("\n", dataLines);

                                            // lastId is set before parsing and before the handler
                                            // runs, so if either throws, the reconnect still sends
                                            // this event's id as Last-Event-ID.
                                            if (!string.IsNullOrEmpty(eventId))
                                                lastId = eventId;

                                            // Any event named error, matched case-insensitively,
                                            // ends the subscription with false; the two known
                                            // codes only get a clearer log line.
                                            if (string.Equals(eventName, "error", StringComparison.OrdinalIgnoreCase))
                                            {
                                                AblyStreamError error = ParseAblyStreamError(dataJson, out var errorPayload);

                                                if (error == AblyStreamError.InvalidSubscriberKey)
                                                {
                                                    WriteLine("Error: Invalid subscriber key. " + errorPayload?.Message);
                                                    Unsubscribe();

                                                    return false;
                                                }

                                                if (error == AblyStreamError.MissingCapabilities)
                                                {
                                                    WriteLine("Error: Subscriber key is valid but is missing the required permissions. " + errorPayload?.Message);
                                                    Unsubscribe();
                                                    return false;
                                                }

                                                WriteLine("Error: " + dataJson);
                                                Unsubscribe();
                                                return false;
                                            }

                                            // The JSON data field becomes Message; a payload that
                                            // is not valid JSON throws into the inner catch, which
                                            // drops the event and reconnects.
                                            var envelope = JsonConvert.DeserializeObject<EventData>(dataJson);
                                            WriteLine($"[{(eventName ?? "message")}] id={(eventId ?? " - ")} message={envelope.Message}");
                                            // An exception from the handler also lands in the
                                            // inner catch and causes a reconnect.
                                            handler(envelope.Message);

                                            dataLines.Clear();
                                            eventName = null;
                                            eventId = null;
                                        }

                                        continue;
                                    }

                                    // Parse "field:value"
                                    var idx = line.IndexOf(':');
                                    // Only the first colon splits: 'data: a:b' gives field 'data'
                                    // and value 'a:b', 'data:x' gives 'x', and a bare 'data' gives
                                    // an empty value.
                                    string field = idx == -1 ? line : line.Substring(0, idx);
                                    // Exactly one space after the colon is stripped, so 'data:  x'
                                    // keeps ' x'.
                                    string value = idx == -1 ? "" : (line.Length > idx + 1 && line[idx + 1] == ' ')
                                                    ? line.Substring(idx + 2)
                                                    : line.Substring(idx + 1);

                                    switch (field)
                                    {
                                        case "event": eventName = value; break;
                                        case "data": dataLines.Add(value); break; // concatenate multiple data lines with '\n'
                                        case "id": eventId = value; break;
                                        case "retry":
                                            // Ably may hint reconnect; HttpClient isn't auto-reconnecting,
                                            // so we handle reconnect in the outer loop.
                                            break;
                                        default: break; // ignore per spec
                                    }
                                }
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Raised when Unsubscribe cancels during SendAsync; leaving the loop makes
                        // Subscribe log the end and return true.
                        WriteLine("Operation Canceled");
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure, including HTTP errors, parse errors and handler
                        // errors, is logged and retried after the delay.
                        WriteLine($"[reconnect] {ex.Message}");
                        WriteLine($"[reconnect] InnerException {ex.InnerException?.Message}");
                        // swallow and reconnect
                    }

                    // brief backoff before reconnect
                    await Task.Delay(TimeSpan.FromSeconds(2), ct);
                }
            }
            catch (Exception ex)
            {
                // A cancel during the two-second delay throws past the inner catch and is logged
                // here as an error, after which Subscribe still returns true.
                WriteLine("Error while trying to subscribe to realtime events.");
                WriteLine("Error Message: " + ex.Message);
                WriteLine("Error InnerException: " + ex.InnerException?.Message);
            }
            
            WriteLine("Connection ended.");
            return true;
        }

        /// <summary>
        /// Expects "&lt;ivHex&gt;:&lt;cipherHex&gt;" and decrypts it with AES-CBC and PKCS7
        /// padding. Any failure is reported through errorMessage instead of being thrown.
        /// </summary>
        /// <summary>
        /// The stream host, from HKLM\SOFTWARE\ValnoRio\RealtimeEventsHost when set.
        /// </summary>
        private static string RealtimeEventsHost()
        {
            // Opened read-only; trailing slashes are trimmed so the path joins with a single
            // slash, and a missing key or a non-string value falls back to the default host.
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ValnoRio"))
                return (key?.GetValue("RealtimeEventsHost") as string)?.TrimEnd('/') ?? "https://main.realtime.ably.net";
        }

        /// <summary>
        /// An IV that is not 16 bytes, bad hex, a wrong key or bad padding each throws inside the
        /// try and comes back as errorMessage with a false result.
        /// </summary>
        private bool TryDecryptAblySubscriberApiKey(string encryptedPayload, out string plainAblyKey, out string errorMessage)
        {
            plainAblyKey = null;
            errorMessage = null;

            try
            {
                // Server format: "<ivHex>:<cipherHex>"
                var separatorIndex = encryptedPayload.IndexOf(':');
                // Rejects a missing colon (-1), an empty IV (colon first) and an empty ciphertext
                // (colon last); for example ':ab' and 'ab:' both fail here.
                if (separatorIndex <= 0 || separatorIndex >= encryptedPayload.Length - 1)
                {
                    errorMessage = "Invalid encrypted payload format of subscriber key.";
                    return false;
                }

                var ivHex = encryptedPayload.Substring(0, separatorIndex);
                // Any further colons stay in cipherHex and make FromHex throw.
                var cipherHex = encryptedPayload.Substring(separatorIndex + 1);

                byte[] iv = FromHex(ivHex);
                byte[] cipherBytes = FromHex(cipherHex);
                byte[] key = DeriveAesKeyFromEncryptionSecret(ABLY_SUBSCRIBER_API_KEY_ENCRYPTION_SECRET);

                using (Aes aes = Aes.Create())
                {
                    aes.Key = key;
                    aes.IV = iv;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;

                    using (var decryptor = aes.CreateDecryptor())
                    {
                        var plainBytes = decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);
                        plainAblyKey = Encoding.UTF8.GetString(plainBytes);

                        // A ciphertext that decrypts to zero bytes passes the padding check but is
                        // still rejected here.
                        if (string.IsNullOrEmpty(plainAblyKey))
                        {
                            errorMessage = "Decrypted subscriber key was empty.";
                            return false;
                        }

                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// SHA-256 yields 32 bytes, and their base64 form is 44 characters, so the first 32
        /// characters are always taken; each is one UTF-8 byte, which gives a 32-byte AES-256 key.
        /// </summary>
        private static byte[] DeriveAesKeyFromEncryptionSecret(string secret)
        {
            byte[] secretBytes;
            using (SHA256 sha256 = SHA256.Create())
            {
                secretBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(secret ?? string.Empty));
            }

            // Match server behavior: key = base64(secretBytes).slice(0, 32) and use it as ASCII key bytes.
            var base64 = Convert.ToBase64String(secretBytes);
            var ascii = base64.Length >= 32 ? base64.Substring(0, 32) : base64;
            return Encoding.UTF8.GetBytes(ascii);
        }

        /// <summary>
        /// Parses two characters per byte in either letter case, so '0aFF' gives 0x0A, 0xFF; an odd
        /// length throws here and a non-hex pair throws from Convert.ToByte.
        /// </summary>
        private static byte[] FromHex(string hex)
        {
            if (hex.Length % 2 != 0)
                throw new FormatException("Format Exception. (9b1fa37)");

            return Enumerable.Range(0, hex.Length / 2)
                .Select(x => Convert.ToByte(hex.Substring(x * 2, 2), 16))
                .ToArray();
        }

        /// <summary>
        /// Cancelling Cts stops the running Subscribe loop, and clearing it lets the next Subscribe
        /// create its own source. Subscribe also calls this on error events to reset the state
        /// before it returns false.
        /// </summary>
        public void Unsubscribe()
        {
            if (IsSubscribed)
            {
                WriteLine("Unsubscribing");
                Cts?.Cancel();
                Cts = null;

                IsSubscribed = false;
            }
        }

        private void ValidateChannelName(string computerId)
        {
            // Anchored pattern for a lowercase hyphenated GUID; uppercase hex or braces fail, and
            // a null id throws from IsMatch.
            var regex = new Regex("^[0-9a-f]{8}-(?:[0-9a-f]{4}-){3}[0-9a-f]{12}$");

            if (!regex.IsMatch(computerId))
                throw new Exception("Unauthorized channel name: " + computerId);
        }

        /// <summary>
        /// Maps to a known case only when both code and statusCode match. Malformed JSON, a null
        /// payload or a missing field gives Unknown, and payload is null in the first two cases.
        /// </summary>
        private static AblyStreamError ParseAblyStreamError(string jsonData, out AblyStreamErrorPayload payload)
        {
            payload = null;

            try
            {
                payload = JsonConvert.DeserializeObject<AblyStreamErrorPayload>(jsonData);
            }
            catch
            {
                return AblyStreamError.Unknown;
            }

            if (payload == null)
                return AblyStreamError.Unknown;

            // Ably docs/changelog: invalid key => 40101 + HTTP 401; missing permissions => 40160 + HTTP 401.
            if (payload.Code == 40101 && payload.StatusCode == 401)
                return AblyStreamError.InvalidSubscriberKey;

            if (payload.Code == 40160 && payload.StatusCode == 401)
                return AblyStreamError.MissingCapabilities;

            return AblyStreamError.Unknown;
        }

        private enum AblyStreamError
        {
            Unknown = 0,
            InvalidSubscriberKey = 1,
            MissingCapabilities = 2
        }

        private class AblyStreamErrorPayload
        {
            /// <summary>
            /// Nullable so that a missing field stays null and fails the equality checks instead of
            /// reading as 0.
            /// </summary>
            [JsonProperty("code")]
            public int? Code { get; set; }
            [JsonProperty("statusCode")]
            public int? StatusCode { get; set; }
            [JsonProperty("message")]
            public string Message { get; set; }
        }

        /// <summary>
        /// Shape of each event's data JSON; its data field is bound to Message, which is the value
        /// the handler receives.
        /// </summary>
        private class EventData
        {
            [JsonProperty("name")]
            public string Name;
            [JsonProperty("channel")]
            public string Channel;
            [JsonProperty("data")]
            public string Message;
        }
    }
}
