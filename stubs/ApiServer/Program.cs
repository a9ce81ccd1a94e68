// Stand-in for the product's REST API server (the server that commands the agents), which is not
// part of this repository. It listens on 127.0.0.1 only, keeps all its state in memory, and
// computes every /api/... answer from what it was sent or holds. The parts of the admin portal and
// of the mobile app are plain calls of its own under /stub/... (approve, deny, authenticate,
// seeding). Paths match QuaroMex.Entities.ApiEndpoint; JSON shapes match the DTOs of the gateways.
//
//   mono ApiServer.exe <port> [--set-registry] [--parent <pid>]
//
// Port 0 picks a free port. The first line printed is "Listening on http://127.0.0.1:<port>".
// --set-registry writes that URL to HKLM\SOFTWARE\ValnoRio\Deployment (the base URL ApiEndpoint
// reads; under mono, the registry MONO_REGISTRY_PATH names). --parent exits when that process ends.
// Adding a route is one Route(...) line in Routes(); a handler returns a JToken (or byte[]) or
// throws ApiError(status, message).
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ApiServer
{
    class ApiError : Exception
    {
        public int Status;
        public ApiError(int status, string message) : base(message) { Status = status; }
    }

    /// <summary>
    /// One request as a handler sees it: path parameters by name, query, parsed body and the base
    /// URL the client used (for URLs the answer hands out).
    /// </summary>
    class Call
    {
        public HttpListenerRequest Request;
        public Match Match;
        public string Body;
        public string Base;
        public string this[string name] => Match.Groups[name].Value;
        public string Query(string name) => Request.QueryString[name];
        public JToken Token => string.IsNullOrWhiteSpace(Body) ? new JObject() : JToken.Parse(Body);
        public JObject Json => Token as JObject ?? throw new ApiError(400, "a JSON object is expected");
    }

    /// <summary>
    /// An open realtime event stream (server-sent events) on some channels.
    /// </summary>
    class Subscriber
    {
        public HashSet<string> Channels;
        public List<string> Missed;
        public HttpListenerResponse Response;

        public void Write(string frame)
        {
            var bytes = Encoding.UTF8.GetBytes(frame);
            Response.OutputStream.Write(bytes, 0, bytes.Length);
            Response.OutputStream.Flush();
        }
    }

    static class Program
    {
        const long RequestTtlMs = 10 * 60 * 1000;

        static readonly object sync = new object();
        static readonly List<Tuple<string, Regex, Func<Call, object>>> routes = new List<Tuple<string, Regex, Func<Call, object>>>();

        // State, all in memory.
        static readonly JObject agent = new JObject();          // authToken (when set, the only one accepted), publicKey
        static readonly JObject configuration = new JObject();  // the computer configuration, as seeded
        static readonly JObject settings = new JObject();       // the agent settings, as seeded
        static readonly JObject updatedAt = new JObject();      // *UpdatedAt stamps, set when an item changes
        static readonly JArray checkIns = new JArray();
        static readonly JArray rules = new JArray();
        static readonly JArray rootCertificates = new JArray();
        static readonly JArray autoBlockerRules = new JArray();
        static readonly JArray autoBlockerEvents = new JArray();
        static readonly JArray processesToMonitor = new JArray();
        static readonly Dictionary<string, JObject> requests = new Dictionary<string, JObject>();
        static readonly Dictionary<string, JObject> sessions = new Dictionary<string, JObject>();
        static readonly JArray timeEntries = new JArray();
        static readonly JObject ticketing = new JObject
        {
            ["config"] = new JObject(), ["ticketGroups"] = new JArray(), ["ticketTypes"] = new JArray(), ["ticketStatuses"] = new JArray(),
            ["agreements"] = new JArray(), ["teams"] = new JArray(), ["tickets"] = new JArray()
        };
        static readonly Dictionary<string, JObject> agentUpdates = new Dictionary<string, JObject>();
        static readonly Dictionary<string, byte[]> agentUpdatePayloads = new Dictionary<string, byte[]>();
        static readonly Dictionary<string, JObject> agentUpdateRequests = new Dictionary<string, JObject>();
        static readonly Dictionary<string, JObject> approvalRequests = new Dictionary<string, JObject>();
        static readonly JArray calls = new JArray();
        // Realtime events: the stand-in's own subscriber key, the events pushed and the open streams.
        static readonly string realtimeKey = NewId();
        const string RealtimeKeySecret = "YOUR_SUBSCRIBER_KEY_ENCRYPTION_SECRET"; // the agent's placeholder secret
        // Encrypted once, so the configuration hands out the same value for the whole run.
        static readonly string encryptedRealtimeKey = EncryptedRealtimeKey();
        static readonly List<Tuple<long, string, string>> realtimeEvents = new List<Tuple<long, string, string>>();
        static readonly List<Subscriber> subscribers = new List<Subscriber>();

        static readonly string[] RequestDataKeys = { "certificateAuthorityFingerprint", "encryptedPayload", "mobileDevicePublicKey", "mobileDevicePublicKeySignature", "payload", "payloadSignature" };
        static readonly string[] AgentUpdateStatuses = { "downloadStarted", "downloadFailed", "verificationFailed", "started", "completed", "failed" };

        static void Routes()
        {
            // Computer configuration, check-in, settings, rules, root certificates, AutoBlocker.
            Route("GET", "/api/computer/configuration", c => new JObject { ["configuration"] = Configuration(c) });
            Route("POST", "/api/computer/checkIn", c => Add(checkIns, new JObject { ["checkedInAt"] = Now(), ["authorization"] = c.Request.Headers["Authorization"] }));
            Route("GET", "/api/computer/settings", c => new JObject { ["settings"] = settings });
            Route("GET", "/api/computer/rules", c => new JObject { ["rules"] = rules });
            Route("GET", "/api/computer/rootCertificates", c => rootCertificates);
            Route("GET", "/api/computer/autoBlockerRules", c => new JObject { ["autoBlockerRules"] = autoBlockerRules });
            Route("GET", "/api/computer/processesToMonitor", c => new JObject { ["processesToMonitor"] = processesToMonitor });
            Route("POST", "/api/computer/autoBlockerEvents", c => Add(autoBlockerEvents, new JObject { ["id"] = NewId(), ["receivedAt"] = Now(), ["event"] = c.Token }));

            // Operating-system log-in requests.
            Route("POST", "/api/operatingSystemLogInRequests", CreateRequest);
            Route("GET", "/api/operatingSystemLogInRequests/authenticatedProcessing", c => new JObject
            {
                ["operatingSystemLogInRequests"] = new JArray(requests.Values
                    .Where(r => (string)r["state"] == "authenticatedProcessing" && (string)r["body"]["domainControllerGuid"] == c.Query("domainControllerGuid"))
                    .Select(RequestView))
            });
            Route("GET", "/api/operatingSystemLogInRequests/{id}", c => RequestWrapper(FindRequest(c["id"])));
            Route("POST", "/api/operatingSystemLogInRequests/{id}/requestApproval", RequestApproval);
            Route("POST", "/api/operatingSystemLogInRequests/{id}/withdraw", c => SetState(FindRequest(c["id"]), "withdrawn", "pending"));
            Route("PATCH", "/api/operatingSystemLogInRequests/{id}/processed", c =>
            {
                var r = FindRequest(c["id"]);
                SetState(r, "authenticatedProcessed", "authenticatedProcessing");
                r["data"]["encryptedPayload"] = c.Json["encryptedPayload"];
                return RequestWrapper(r);
            });
            Route("PATCH", "/api/operatingSystemLogInRequests/{id}/failed", c => SetState(FindRequest(c["id"]), "failed", "authenticatedProcessing", "authenticated"));

            // Technician-mode sessions and their ticketing.
            Route("POST", "/api/technicianModeSessions", CreateSession);
            Route("GET", "/api/technicianModeSessions/{id}", c => SessionView(FindSession(c["id"])));
            Route("POST", "/api/technicianModeSessions/{id}/requestApproval", c =>
            {
                var s = FindSession(c["id"]);
                s["approvalRequested"] = true;
                return new JObject { ["alreadyAuthenticated"] = (string)s["state"] == "authenticated" };
            });
            Route("GET", "/api/technicianModeSessions/{id}/ticketingConfig", c => { FindSession(c["id"]); return TicketingConfig(); });
            Route("GET", "/api/technicianModeSessions/{id}/ticketGroups", c => TicketingList(c, "ticketGroups", false));
            Route("GET", "/api/technicianModeSessions/{id}/ticketTypes", c => TicketingList(c, "ticketTypes", true));
            Route("GET", "/api/technicianModeSessions/{id}/ticketStatuses", c => TicketingList(c, "ticketStatuses", true));
            Route("GET", "/api/technicianModeSessions/{id}/agreements", c => TicketingList(c, "agreements", false));
            Route("GET", "/api/technicianModeSessions/{id}/teams", c => TicketingList(c, "teams", true));
            Route("GET", "/api/technicianModeSessions/{id}/tickets", Tickets);
            Route("GET", "/api/technicianModeSessions/{id}/lastTimeEntry", c =>
            {
                FindSession(c["id"]);
                var last = timeEntries.LastOrDefault() as JObject ?? throw new ApiError(404, "no time entry");
                return TimeEntryView(last);
            });
            Route("POST", "/api/technicianModeSessions/{id}/startTime", StartTime);
            Route("POST", "/api/technicianModeSessions/{id}/stopTime", StopTime);
            Route("POST", "/api/technicianModeSessions/{id}/notes", c =>
            {
                var s = FindAuthenticatedSession(c["id"]);
                if (s["ticketingInfo"].Type == JTokenType.Null) throw new ApiError(409, "no time entry was started in this session");
                var body = c.Json;
                ((JArray)s["notes"]).Add(new JObject { ["text"] = body["text"], ["isPrivate"] = body["isPrivate"], ["ticketId"] = s["ticketingInfo"]["ticketId"], ["createdAt"] = Now() });
                return SessionView(s);
            });

            // Agent updates (012).
            Route("POST", "/api/agentUpdateRequests", c =>
            {
                var body = c.Json;
                var update = agentUpdates.TryGetValue((string)body["agentUpdateId"] ?? "", out var u) ? u : throw new ApiError(404, "unknown agent update");
                var request = new JObject { ["id"] = NewId(), ["agentUpdateId"] = update["id"], ["currentVersion"] = body["currentVersion"], ["createdAt"] = Now(), ["statuses"] = new JArray() };
                agentUpdateRequests[(string)request["id"]] = request;
                return new JObject { ["id"] = request["id"], ["agentUpdate"] = AgentUpdateView(update, c.Base) };
            });
            Route("POST", "/api/agentUpdateRequests/{id}/{status}", c =>
            {
                var request = agentUpdateRequests.TryGetValue(c["id"], out var r) ? r : throw new ApiError(404, "unknown agent update request");
                if (!AgentUpdateStatuses.Contains(c["status"])) throw new ApiError(404, "unknown status");
                ((JArray)request["statuses"]).Add(new JObject { ["status"] = c["status"], ["errorMessage"] = c.Json["errorMessage"], ["at"] = Now() });
                return new JObject();
            });

            // Elevation approval requests (006).
            Route("POST", "/api/requests", CreateApprovalRequest);
            Route("GET", "/api/requests/{id}", c => FindApprovalRequest(c["id"]));

            // Realtime events (002's subscription), as server-sent events.
            Route("GET", "/event-stream", c =>
            {
                if (c.Query("key") != realtimeKey)
                    return "event: error\ndata: " + new JObject { ["code"] = 40101, ["statusCode"] = 401, ["message"] = "invalid key" }.ToString(Formatting.None) + "\n\n";
                var channels = new HashSet<string>((c.Query("channels") ?? "").Split(','));
                long.TryParse(c.Request.Headers["Last-Event-ID"], out var lastId);
                var missed = c.Request.Headers["Last-Event-ID"] == null ? new List<string>()
                    : realtimeEvents.Where(e => e.Item1 > lastId && channels.Contains(e.Item2)).Select(e => e.Item3).ToList();
                return new Subscriber { Channels = channels, Missed = missed };
            });

            // The admin portal and the mobile app.
            Route("GET", "/stub/calls", c => calls);
            Route("PUT", "/stub/agent", c => Merge(agent, c.Json));
            Route("PUT", "/stub/configuration", c => { Stamp("configurationUpdatedAt"); return Merge(configuration, c.Json); });
            Route("PUT", "/stub/settings", c => { Stamp("settingsUpdatedAt"); return Merge(settings, c.Json); });
            Route("GET", "/stub/check-ins", c => checkIns);
            Route("POST", "/stub/rules", c => { Stamp("rulesUpdatedAt"); return AddAll(rules, c.Token); });
            Route("DELETE", "/stub/rules/{id}", c => { Stamp("rulesUpdatedAt"); return Remove(rules, c["id"]); });
            Route("POST", "/stub/root-certificates", c => AddAll(rootCertificates, c.Token));
            Route("DELETE", "/stub/root-certificates/{id}", c => Remove(rootCertificates, c["id"]));
            Route("POST", "/stub/autoblocker-rules", c => { Stamp("autoBlockerRulesUpdatedAt"); return AddAll(autoBlockerRules, c.Token); });
            Route("DELETE", "/stub/autoblocker-rules/{id}", c => { Stamp("autoBlockerRulesUpdatedAt"); return Remove(autoBlockerRules, c["id"]); });
            Route("GET", "/stub/autoblocker-events", c => autoBlockerEvents);
            Route("POST", "/stub/processes-to-monitor", c => { Stamp("processesToMonitorUpdatedAt"); return AddAll(processesToMonitor, c.Token); });

            Route("GET", "/stub/requests", c => new JArray(requests.Values));
            Route("GET", "/stub/requests/{id}", c => FindRequest(c["id"]));
            Route("POST", "/stub/requests/{id}/approve", ApproveRequest);
            Route("POST", "/stub/requests/{id}/authenticate", ApproveRequest);
            Route("POST", "/stub/requests/{id}/deny", c => SetState(FindRequest(c["id"]), "denied", "pending"));
            Route("POST", "/stub/requests/{id}/fail", c => SetState(FindRequest(c["id"]), "failed", "pending", "authenticatedProcessing"));
            Route("POST", "/stub/requests/{id}/expire", c => { var r = FindRequest(c["id"]); r["expired"] = true; return RequestWrapper(r); });

            Route("GET", "/stub/technician-mode-sessions", c => new JArray(sessions.Values));
            Route("POST", "/stub/technician-mode-sessions/{id}/approve", ApproveSession);
            Route("POST", "/stub/technician-mode-sessions/{id}/authenticate", ApproveSession);
            Route("POST", "/stub/technician-mode-sessions/{id}/deny", c =>
            {
                var s = FindSession(c["id"]);
                if ((string)s["state"] != "pending") throw new ApiError(409, "session is " + s["state"]);
                s["state"] = "denied";
                return SessionView(s);
            });
            Route("PUT", "/stub/ticketing/config", c => Merge((JObject)ticketing["config"], c.Json));
            Route("POST", "/stub/ticketing/{list}", c =>
            {
                if (!(ticketing[c["list"]] is JArray list)) throw new ApiError(404, "unknown ticketing list");
                return AddAll(list, c.Token);
            });
            Route("GET", "/stub/time-entries", c => timeEntries);

            Route("POST", "/stub/realtime/{channel}", c =>
            {
                var body = c.Json;
                var message = body["message"];
                var id = realtimeEvents.Count + 1;
                var data = new JObject
                {
                    ["name"] = (string)body["name"] ?? "message", ["channel"] = c["channel"],
                    ["data"] = message == null ? "" : message.Type == JTokenType.String ? (string)message : message.ToString(Formatting.None)
                };
                var frame = "id: " + id + "\ndata: " + data.ToString(Formatting.None) + "\n\n";
                realtimeEvents.Add(Tuple.Create((long)id, c["channel"], frame));
                int delivered = 0;
                foreach (var subscriber in subscribers.Where(x => x.Channels.Contains(c["channel"])).ToList())
                {
                    try { subscriber.Write(frame); delivered++; }
                    catch (Exception) { subscribers.Remove(subscriber); }
                }
                return new JObject { ["id"] = id, ["delivered"] = delivered };
            });
            Route("GET", "/stub/realtime", c => new JObject { ["key"] = realtimeKey, ["encryptedKey"] = encryptedRealtimeKey, ["openStreams"] = subscribers.Count });
            Route("GET", "/stub/approval-requests", c => new JArray(approvalRequests.Values));
            Route("POST", "/stub/approval-requests", CreateApprovalRequest);
            Route("POST", "/stub/approval-requests/{id}/approve", c =>
            {
                var r = FindPendingApprovalRequest(c["id"]);
                var body = c.Json;
                r["approvalState"] = "APPROVED";
                r["ruleCreated"] = (bool?)body["ruleCreated"] ?? false;
                r["ticketingSystemInfo"]["ticketIdDisplay"] = body["ticketIdDisplay"];
                return r;
            });
            Route("POST", "/stub/approval-requests/{id}/deny", c =>
            {
                var r = FindPendingApprovalRequest(c["id"]);
                r["approvalState"] = "DENIED";
                r["denialReason"] = c.Json["denialReason"];
                return r;
            });

            Route("POST", "/stub/agent-updates", c =>
            {
                var body = c.Json;
                var payload = Convert.FromBase64String((string)body["payloadBase64"] ?? "");
                var update = new JObject { ["id"] = (string)body["id"] ?? NewId(), ["version"] = body["version"], ["payloadHash"] = body["payloadHash"] };
                agentUpdates[(string)update["id"]] = update;
                agentUpdatePayloads[(string)update["id"]] = payload;
                return AgentUpdateView(update, c.Base);
            });
            Route("GET", "/stub/agent-updates/{id}/payload", c => agentUpdatePayloads.TryGetValue(c["id"], out var bytes) ? bytes : throw new ApiError(404, "unknown agent update"));
            Route("GET", "/stub/agent-update-requests", c => new JArray(agentUpdateRequests.Values));
        }

        // ---- Computer ----

        static JObject Configuration(Call c)
        {
            var result = (JObject)configuration.DeepClone();
            Merge(result, updatedAt);
            if (result["pendingActions"] == null) result["pendingActions"] = new JArray();
            if (result["encryptedRealtimeEventsApiKey"] == null) result["encryptedRealtimeEventsApiKey"] = encryptedRealtimeKey;
            if (result["endpoints"] == null)
            {
                JObject At(string path) => new JObject { ["resourceUrl"] = c.Base + path, ["version"] = 1 };
                result["endpoints"] = new JObject
                {
                    ["getSettings"] = At("/api/computer/settings"),
                    ["getRules"] = At("/api/computer/rules"),
                    ["postCheckIn"] = At("/api/computer/checkIn"),
                    ["getAutoBlockerRules"] = At("/api/computer/autoBlockerRules")
                };
            }
            return result;
        }

        /// <summary>
        /// "&lt;ivHex&gt;:&lt;cipherHex&gt;": AES-256-CBC of the subscriber key, keyed by the first 32
        /// characters of base64(SHA256(secret)), as the agent decrypts it.
        /// </summary>
        static string EncryptedRealtimeKey()
        {
            using (var sha = SHA256.Create())
            using (var aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(RealtimeKeySecret))).Substring(0, 32));
                aes.GenerateIV();
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                var plain = Encoding.UTF8.GetBytes(realtimeKey);
                var cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                return BitConverter.ToString(aes.IV).Replace("-", "").ToLower() + ":" + BitConverter.ToString(cipher).Replace("-", "").ToLower();
            }
        }

        // ---- Operating-system log-in requests ----

        static object CreateRequest(Call c)
        {
            var body = c.Json;
            var r = new JObject
            {
                ["id"] = NewId(), ["state"] = "pending", ["createdAt"] = Now(), ["expired"] = false, ["body"] = body,
                ["data"] = new JObject(RequestDataKeys.Select(k => new JProperty(k, JValue.CreateNull()))),
                ["approvalRequests"] = new JArray(), ["technicianFullName"] = null
            };
            BuildPayload(r, new JObject());
            requests[(string)r["id"]] = r;
            return RequestWrapper(r);
        }

        /// <summary>
        /// The base64 JSON the mobile app signs: what the agent sent, narrowed by the approver's
        /// choices (selectedLocalGroups, selectedDomainGroups, selectedOrganizationalUnit, username).
        /// The user name falls back to the settings' log-in user name, then to one made from the id.
        /// </summary>
        static void BuildPayload(JObject r, JObject choice)
        {
            var sent = (JObject)r["body"];
            JToken Pick(string key) => choice[key] ?? sent[key];
            var organizationalUnit = Pick("selectedOrganizationalUnit");
            var payload = new JObject
            {
                ["operatingSystemLogInRequestId"] = r["id"],
                ["agentPublicKey"] = agent["publicKey"],
                ["issuedAt"] = Now(),
                ["logInType"] = sent["domainName"] != null ? "domain" : "local",
                ["username"] = choice["username"] ?? settings.SelectToken("operatingSystemLogInRequestsConfiguration.logInUsername") ?? ("ae-" + ((string)r["id"]).Substring(0, 8)),
                ["domainName"] = sent["domainName"],
                ["selectedLocalGroups"] = Pick("selectedLocalGroups"),
                ["selectedDomainGroups"] = Pick("selectedDomainGroups"),
                // The agent offers a list of units; the payload carries the one chosen.
                ["selectedOrganizationalUnit"] = organizationalUnit is JValue ? organizationalUnit : null
            };
            r["data"]["payload"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload.ToString(Formatting.None)));
        }

        static JObject FindRequest(string id) =>
            requests.TryGetValue(id, out var r) ? r : throw new ApiError(404, "unknown operating system log-in request " + id);

        static bool Expired(JObject r) =>
            (bool)r["expired"] || ((string)r["state"] == "pending" && Now() - (long)r["createdAt"] > RequestTtlMs);

        static JObject RequestView(JObject r) => new JObject { ["id"] = r["id"], ["state"] = r["state"], ["data"] = r["data"] };

        static JObject RequestWrapper(JObject r) => new JObject { ["expired"] = Expired(r), ["operatingSystemLogInRequest"] = RequestView(r) };

        static JObject SetState(JObject r, string state, params string[] from)
        {
            if (!from.Contains((string)r["state"])) throw new ApiError(409, "request is " + r["state"]);
            r["state"] = state;
            return RequestWrapper(r);
        }

        static object RequestApproval(Call c)
        {
            var r = FindRequest(c["id"]);
            var state = (string)r["state"];
            if (state != "pending" && !state.StartsWith("authenticated")) throw new ApiError(409, "request is " + state);
            if (Expired(r)) throw new ApiError(409, "request expired");
            var approvalRequestId = NewId();
            ((JArray)r["approvalRequests"]).Add(approvalRequestId);
            return new JObject { ["alreadyAuthenticated"] = state.StartsWith("authenticated"), ["requestId"] = approvalRequestId };
        }

        /// <summary>
        /// The approver's (or mobile app's) answer. Optional body: the choices BuildPayload takes,
        /// any data field (mobileDevicePublicKey, payloadSignature, ...), technicianFullName. A domain
        /// request then waits for its domain controller agent; a local one is authenticated.
        /// </summary>
        static object ApproveRequest(Call c)
        {
            var r = FindRequest(c["id"]);
            var body = c.Json;
            if ((string)r["state"] != "pending") throw new ApiError(409, "request is " + r["state"]);
            if (Expired(r)) throw new ApiError(409, "request expired");
            if (new[] { "selectedLocalGroups", "selectedDomainGroups", "selectedOrganizationalUnit", "username" }.Any(k => body[k] != null))
                BuildPayload(r, body);
            foreach (var key in RequestDataKeys.Where(k => body[k] != null))
                r["data"][key] = body[key];
            r["technicianFullName"] = body["technicianFullName"];
            r["state"] = r["body"]["domainControllerGuid"] != null ? "authenticatedProcessing" : "authenticated";
            return RequestWrapper(r);
        }

        // ---- Technician-mode sessions ----

        /// <summary>
        /// A session made from an authenticated log-in request is authenticated at once; otherwise it
        /// waits for approval.
        /// </summary>
        static object CreateSession(Call c)
        {
            var body = c.Json;
            var s = new JObject
            {
                ["id"] = NewId(), ["state"] = "pending", ["createdAt"] = Now(), ["operatingSystemLogInRequestId"] = body["operatingSystemLogInRequestId"],
                ["technicianFullName"] = null, ["ticketingInfo"] = null, ["notes"] = new JArray(), ["approvalRequested"] = false
            };
            var requestId = (string)body["operatingSystemLogInRequestId"];
            if (requestId != null)
            {
                var r = FindRequest(requestId);
                if (!((string)r["state"]).StartsWith("authenticated") || (string)r["state"] == "authenticatedProcessing")
                    throw new ApiError(409, "request is " + r["state"]);
                s["state"] = "authenticated";
                s["technicianFullName"] = r["technicianFullName"];
            }
            sessions[(string)s["id"]] = s;
            return SessionView(s);
        }

        static JObject FindSession(string id) =>
            sessions.TryGetValue(id, out var s) ? s : throw new ApiError(404, "unknown technician mode session " + id);

        static JObject FindAuthenticatedSession(string id)
        {
            var s = FindSession(id);
            if ((string)s["state"] != "authenticated") throw new ApiError(409, "session is " + s["state"]);
            return s;
        }

        static JObject SessionView(JObject s)
        {
            var view = new JObject { ["id"] = s["id"], ["state"] = s["state"] };
            if (s["ticketingInfo"].Type != JTokenType.Null) view["ticketingInfo"] = s["ticketingInfo"];
            if (s["technicianFullName"].Type != JTokenType.Null) view["technicianFullName"] = s["technicianFullName"];
            return view;
        }

        static object ApproveSession(Call c)
        {
            var s = FindSession(c["id"]);
            if ((string)s["state"] != "pending") throw new ApiError(409, "session is " + s["state"]);
            s["state"] = "authenticated";
            s["technicianFullName"] = c.Json["technicianFullName"];
            return SessionView(s);
        }

        /// <summary>
        /// The seeded config, with the has* flags computed from the lists held.
        /// </summary>
        static JObject TicketingConfig()
        {
            var config = (JObject)ticketing["config"].DeepClone();
            config["enabled"] = (bool?)config["enabled"] ?? false;
            if (!(bool)config["enabled"] && config["disabledReason"] == null) config["disabledReason"] = "Ticketing is not configured";
            config["hasTicketGroups"] = ((JArray)ticketing["ticketGroups"]).Count > 0;
            config["hasAgreements"] = ((JArray)ticketing["agreements"]).Count > 0;
            config["hasTeams"] = ((JArray)ticketing["teams"]).Count > 0;
            return config;
        }

        /// <summary>
        /// A ticketing list; with ?ticketGroupId= (where the list is per group) only the items of
        /// that group or of none.
        /// </summary>
        static JArray TicketingList(Call c, string name, bool perGroup)
        {
            FindSession(c["id"]);
            var group = perGroup ? c.Query("ticketGroupId") : null;
            return new JArray(ticketing[name].Where(i => group == null || i["ticketGroupId"] == null || (string)i["ticketGroupId"] == group));
        }

        static object Tickets(Call c)
        {
            FindSession(c["id"]);
            var group = c.Query("ticketGroupId");
            var matching = ticketing["tickets"].Where(t => string.IsNullOrEmpty(group) || (string)t["ticketGroupId"] == group).ToList();
            int.TryParse(c.Query("skip"), out var skip);
            var take = int.TryParse(c.Query("take"), out var requestedTake) ? requestedTake : 25;
            return new JObject { ["tickets"] = new JArray(matching.Skip(skip).Take(take)), ["totalCount"] = matching.Count };
        }

        static JObject TimeEntryView(JObject e) => new JObject
        {
            ["id"] = e["id"], ["ticketId"] = e["ticketId"], ["timeStart"] = e["timeStart"], ["timeEnd"] = e["timeEnd"], ["notes"] = e["notes"], ["createdAt"] = e["createdAt"]
        };

        /// <summary>
        /// Starts a time entry on the given ticket, or on a new ticket titled ticketSubject. With
        /// contiguous time enabled it starts where the last affected entry ended.
        /// </summary>
        static object StartTime(Call c)
        {
            var s = FindAuthenticatedSession(c["id"]);
            var body = c.Json;
            var now = Now();
            CloseOpenEntry(s, now);
            var ticketId = (string)body["ticketId"];
            if (ticketId == null)
            {
                var tickets = (JArray)ticketing["tickets"];
                ticketId = NewId();
                tickets.Add(new JObject
                {
                    ["id"] = ticketId, ["displayId"] = "#" + (tickets.Count + 1), ["title"] = body["ticketSubject"], ["ticketGroupId"] = body["ticketGroupId"],
                    ["contactName"] = null, ["ownerName"] = s["technicianFullName"], ["createdAt"] = now.ToString()
                });
            }
            var timeStart = now.ToString();
            var lastEnd = (string)body.SelectToken("lastAffectedTimeEntry.timeEnd");
            if ((bool?)ticketing["config"]["isContiguousTimeEnabled"] == true && lastEnd != null) timeStart = lastEnd;
            timeEntries.Add(new JObject
            {
                ["id"] = NewId(), ["sessionId"] = s["id"], ["ticketId"] = ticketId, ["timeStart"] = timeStart, ["timeEnd"] = null,
                ["notes"] = body["timeEntryNotes"], ["createdAt"] = now.ToString()
            });
            s["ticketingInfo"] = new JObject
            {
                ["ticketId"] = ticketId, ["ticketSubject"] = body["ticketSubject"], ["ticketGroupId"] = body["ticketGroupId"], ["ticketTypeId"] = body["ticketTypeId"],
                ["ticketStatusId"] = body["ticketStatusId"], ["timeStart"] = timeStart, ["timeEnd"] = null, ["timeEntryNotes"] = body["timeEntryNotes"],
                ["agreementId"] = body["agreementId"], ["teamId"] = body["teamId"]
            };
            return SessionView(s);
        }

        static object StopTime(Call c)
        {
            var s = FindAuthenticatedSession(c["id"]);
            var body = c.Json;
            var entry = CloseOpenEntry(s, Now()) ?? throw new ApiError(409, "no running time entry in this session");
            if (body["timeEntryNotes"] != null && body["timeEntryNotes"].Type != JTokenType.Null) entry["notes"] = body["timeEntryNotes"];
            var info = (JObject)s["ticketingInfo"];
            info["timeEnd"] = entry["timeEnd"];
            foreach (var key in new[] { "ticketStatusId", "ticketSubject", "timeEntryNotes" })
                if (body[key] != null && body[key].Type != JTokenType.Null) info[key] = body[key];
            return SessionView(s);
        }

        static JObject CloseOpenEntry(JObject s, long now)
        {
            var open = timeEntries.OfType<JObject>().LastOrDefault(e => (string)e["sessionId"] == (string)s["id"] && e["timeEnd"].Type == JTokenType.Null);
            if (open != null) open["timeEnd"] = now.ToString();
            return open;
        }

        // ---- Elevation approval requests ----

        /// <summary>
        /// Body: the request as the agent describes it (elevationType, event data, ...); answers
        /// {"request":{...}} with the new id, PENDING.
        /// </summary>
        static object CreateApprovalRequest(Call c)
        {
            var body = c.Json;
            var r = new JObject
            {
                ["id"] = NewId(), ["approvalState"] = "PENDING", ["ruleCreated"] = false,
                ["event"] = new JObject { ["id"] = (string)body.SelectToken("event.id") ?? NewId(), ["data"] = body.SelectToken("event.data") ?? body["data"] },
                ["ticketingSystemInfo"] = new JObject { ["ticketIdDisplay"] = null }, ["denialReason"] = null, ["elevationType"] = body["elevationType"]
            };
            approvalRequests[(string)r["id"]] = r;
            return new JObject { ["request"] = r };
        }

        static JObject FindApprovalRequest(string id) =>
            approvalRequests.TryGetValue(id, out var r) ? r : throw new ApiError(404, "unknown request " + id);

        static JObject FindPendingApprovalRequest(string id)
        {
            var r = FindApprovalRequest(id);
            if ((string)r["approvalState"] != "PENDING") throw new ApiError(409, "request is " + r["approvalState"]);
            return r;
        }

        // ---- Agent updates ----

        static JObject AgentUpdateView(JObject update, string baseUrl)
        {
            var id = (string)update["id"];
            using (var md5 = MD5.Create())
                return new JObject
                {
                    ["id"] = id, ["version"] = update["version"], ["payloadUrl"] = baseUrl + "/stub/agent-updates/" + id + "/payload",
                    // A payloadHash given when seeding stands for a published hash that does not match.
                    ["payloadHash"] = (string)update["payloadHash"] ?? BitConverter.ToString(md5.ComputeHash(agentUpdatePayloads[id])).Replace("-", "").ToLower()
                };
        }

        // ---- Helpers ----

        static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        static string NewId() => Guid.NewGuid().ToString("N");

        static void Stamp(string name) => updatedAt[name] = Now();

        static JObject Merge(JObject target, JObject source)
        {
            foreach (var p in source.Properties()) target[p.Name] = p.Value.DeepClone();
            return target;
        }

        static JToken Add(JArray list, JToken item)
        {
            list.Add(item);
            return item;
        }

        /// <summary>
        /// Adds one object or an array of them; an item without an id gets one.
        /// </summary>
        static JArray AddAll(JArray list, JToken body)
        {
            var items = body is JArray array ? array.ToList() : new List<JToken> { body };
            foreach (var item in items)
            {
                if (!(item is JObject o)) throw new ApiError(400, "objects are expected");
                if (o["id"] == null) o["id"] = NewId();
                list.Add(o);
            }
            return new JArray(items);
        }

        static JToken Remove(JArray list, string id)
        {
            var item = list.FirstOrDefault(i => (string)i["id"] == id) ?? throw new ApiError(404, "unknown id " + id);
            item.Remove();
            return item;
        }

        static void Route(string method, string pattern, Func<Call, object> handler)
        {
            var regex = "^" + Regex.Replace(pattern, @"\{(\w+)\}", "(?<$1>[^/]+)") + "$";
            routes.Add(Tuple.Create(method, new Regex(regex), handler));
        }

        static void Handle(HttpListenerContext context, string baseUrl)
        {
            var request = context.Request;
            int status = 200;
            object result;
            string body;
            string path;
            try
            {
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                path = request.Url.AbsolutePath.Length > 1 ? request.Url.AbsolutePath.TrimEnd('/') : request.Url.AbsolutePath;
            }
            catch (Exception) { return; }
            try
            {
                lock (sync)
                {
                    var matches = routes.Select(r => new { Route = r, Match = r.Item2.Match(path) }).Where(m => m.Match.Success).ToList();
                    if (matches.Count == 0) throw new ApiError(404, "no route " + path);
                    var chosen = matches.FirstOrDefault(m => m.Route.Item1 == request.HttpMethod) ?? throw new ApiError(405, request.HttpMethod + " not allowed on " + path);
                    if (path.StartsWith("/api/"))
                    {
                        var token = request.Headers["Authorization"];
                        calls.Add(new JObject
                        {
                            ["method"] = request.HttpMethod, ["path"] = path, ["query"] = request.Url.Query, ["authorization"] = token,
                            ["accept"] = request.Headers["Accept"], ["clientName"] = request.Headers["x-client-name"], ["body"] = body
                        });
                        if (string.IsNullOrEmpty(token) || (agent["authToken"] != null && (string)agent["authToken"] != token))
                            throw new ApiError(401, "unauthorized");
                    }
                    result = chosen.Route.Item3(new Call { Request = request, Match = chosen.Match, Body = body, Base = baseUrl });
                }
            }
            catch (ApiError e) { status = e.Status; result = new JObject { ["error"] = e.Message }; }
            catch (JsonException e) { status = 400; result = new JObject { ["error"] = e.Message }; }
            catch (FormatException e) { status = 400; result = new JObject { ["error"] = e.Message }; }
            catch (Exception e) { status = 500; result = new JObject { ["error"] = e.ToString() }; }

            Console.WriteLine(request.HttpMethod + " " + path + " -> " + status);
            try
            {
                var response = context.Response;
                response.StatusCode = status;
                if (result is Subscriber subscriber)
                {
                    // An event stream stays open; events are written as they are pushed.
                    response.ContentType = "text/event-stream";
                    response.SendChunked = true;
                    subscriber.Response = response;
                    lock (sync)
                    {
                        foreach (var missed in subscriber.Missed) subscriber.Write(missed);
                        subscribers.Add(subscriber);
                    }
                    return;
                }
                byte[] bytes;
                if (result is byte[] raw) { bytes = raw; response.ContentType = "application/octet-stream"; }
                else if (result is string text) { bytes = Encoding.UTF8.GetBytes(text); response.ContentType = "text/event-stream"; }
                else
                {
                    bytes = Encoding.UTF8.GetBytes(result is JToken token ? token.ToString(Formatting.None) : JsonConvert.SerializeObject(result));
                    response.ContentType = "application/json; charset=utf-8";
                }
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.Close();
            }
            catch (Exception) { }
        }

        static HttpListener Listen(int port, out string baseUrl)
        {
            for (int attempt = 0; ; attempt++)
            {
                var chosen = port;
                if (port == 0)
                {
                    var probe = new TcpListener(IPAddress.Loopback, 0);
                    probe.Start();
                    chosen = ((IPEndPoint)probe.LocalEndpoint).Port;
                    probe.Stop();
                }
                var listener = new HttpListener();
                listener.Prefixes.Add("http://127.0.0.1:" + chosen + "/");
                try
                {
                    listener.Start();
                    baseUrl = "http://127.0.0.1:" + chosen;
                    return listener;
                }
                catch (Exception) when (port == 0 && attempt < 20) { }
            }
        }

        /// <summary>
        /// Mono's HttpListener answers a POST or PUT that has no Content-Length (as `curl -X POST`
        /// sends it) with 411, so clients reach it through this front: each connection carries one
        /// request, to which it adds "Content-Length: 0" where the request gives no length.
        /// </summary>
        static void Front(TcpListener front, Uri inner)
        {
            while (true)
            {
                var client = front.AcceptTcpClient();
                new Thread(() => { try { Relay(client, inner); } catch (Exception) { } }) { IsBackground = true }.Start();
            }
        }

        static void Relay(TcpClient client, Uri inner)
        {
            using (client)
            using (var server = new TcpClient(inner.Host, inner.Port))
            {
                var fromClient = client.GetStream();
                var toServer = server.GetStream();
                var head = new StringBuilder();
                while (!head.ToString().EndsWith("\r\n\r\n"))
                {
                    var b = fromClient.ReadByte();
                    if (b < 0) return;
                    head.Append((char)b);
                }
                bool Named(string line, params string[] names) => names.Any(n => line.StartsWith(n + ":", StringComparison.OrdinalIgnoreCase));
                var lines = head.ToString().TrimEnd().Split(new[] { "\r\n" }, StringSplitOptions.None)
                    .Where(line => !Named(line, "Host", "Connection")).ToList();
                if (!lines.Any(line => Named(line, "Content-Length", "Transfer-Encoding"))) lines.Add("Content-Length: 0");
                lines.Add("Host: " + inner.Authority);
                lines.Add("Connection: close");
                var request = Encoding.GetEncoding("ISO-8859-1").GetBytes(string.Join("\r\n", lines) + "\r\n\r\n");
                toServer.Write(request, 0, request.Length);
                fromClient.CopyToAsync(toServer);
                toServer.CopyTo(fromClient);
            }
        }

        static int Main(string[] args)
        {
            int port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 0;
            Routes();
            var listener = Listen(0, out var innerUrl);
            var front = new TcpListener(IPAddress.Loopback, port);
            front.Start();
            var baseUrl = "http://127.0.0.1:" + ((IPEndPoint)front.LocalEndpoint).Port;
            new Thread(() => Front(front, new Uri(innerUrl))) { IsBackground = true }.Start();
            if (args.Contains("--set-registry"))
                using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ValnoRio"))
                {
                    key.SetValue("Deployment", baseUrl);
                    key.SetValue("RealtimeEventsHost", baseUrl);
                }
            var parent = Array.IndexOf(args, "--parent");
            if (parent >= 0 && parent + 1 < args.Length)
            {
                var parentId = int.Parse(args[parent + 1]);
                new Thread(() =>
                {
                    while (true)
                    {
                        Thread.Sleep(2000);
                        try { if (Process.GetProcessById(parentId).HasExited) Environment.Exit(0); }
                        catch (ArgumentException) { Environment.Exit(0); }
                    }
                }) { IsBackground = true }.Start();
            }
            Console.WriteLine("Listening on " + baseUrl);
            Console.Out.Flush();
            while (true)
            {
                var context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => { try { Handle(context, baseUrl); } catch (Exception) { } });
            }
        }
    }
}
