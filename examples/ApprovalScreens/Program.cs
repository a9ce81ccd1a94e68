// Example: the 006 approval screens (WinForms) against the stand-in API server. It plays the host
// the screens are made for: it keeps the agent's token where the screens read it, sends two
// requests, approves the first and denies the second through the stand-in's admin calls, and
// presses the buttons a user would press. Every callback prints what it gets.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelraRel;
using QuaroMex.Entities;

namespace ApprovalScreens
{
    static class Program
    {
        const string Token = "example-agent-token";
        static string Api;
        static int Hold;
        static PelraRelConfig Config = new PelraRelConfig { mspName = "Example MSP" };
        static App App = new App { fileName = "setup.exe", productName = "Example Setup", fileDescription = "Example installer", uacTitle = "Example Setup" };

        [STAThread]
        static void Main(string[] args)
        {
            Api = args.Length > 0 ? args[0].TrimEnd('/') : "http://127.0.0.1:5080";
            Hold = (args.Length > 1 ? int.Parse(args[1]) : 3) * 1000;
            SaveAuthToken(Token);

            var first = CreateRequest();
            Console.WriteLine("request " + first + " sent; waiting for the decision");
            ShowApprovalRequest(first);
            After(Hold, () => Admin(first, "approve"));
            Application.Run();
        }

        /// <summary>
        /// The screens read the token from the agent's encrypted registry settings.
        /// </summary>
        static void SaveAuthToken(string token)
        {
            var encryption = new QuaroMex.Adapters.Encryption.DpapiCryptoWithLegacyFallback(QuaroMex.Lib.State.EncryptionKey);
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ValnoRio").Close();
            TalroNia.Lib.State.SetAuthToken(encryption.DecryptString, encryption.EncryptString, token);
        }

        static ApprovalRequest ShowApprovalRequest(string requestId)
        {
            ApprovalRequest wait = null;
            wait = new ApprovalRequest(new MainWindow(), App, requestId, Config,
                () => { Console.WriteLine("getRules()"); return new List<Rule>(); },
                (request, app) => ShowApproved(new ApprovedRequestForm(request, app, Config,
                    (a, r) => Console.WriteLine("createOneTimeApproval(" + a.fileName + ", " + r.Id + ")"),
                    () => Console.WriteLine("onTechnicianModePressed()"),
                    a => Console.WriteLine("launchApp(" + a.fileName + ")"),
                    Completed, Cancelled)),
                (request, app) => ShowApproved(new ApprovedRequestRuleForm(request, app, Config,
                    () => Console.WriteLine("onTechnicianModePressed()"),
                    a => Console.WriteLine("launchApp(" + a.fileName + ")"),
                    Completed, Cancelled)),
                () => Console.WriteLine("complete()"),
                Api + "/api/requests",
                Log("approved"), Log("denied"), Log("delayed"));
            wait.FormClosed += (s, e) => Console.WriteLine("wait screen closed");
            return wait;
        }

        static void ShowApproved(Form approved)
        {
            Console.WriteLine(approved.GetType().Name + " shown");
            approved.Show();
            After(Hold, () =>
            {
                Press(approved, "BtnOK");
                // The second request: denied by the admin, shown on the wait screen and then on
                // the denied form.
                var second = CreateRequest();
                Console.WriteLine("request " + second + " sent; waiting for the decision");
                var wait = ShowApprovalRequest(second);
                After(Hold, () => Admin(second, "deny"));
                After(Hold * 2 + 1500, () =>
                {
                    Console.WriteLine("wait screen says: " + wait.Controls.Find("lblMessage", true)[0].Text);
                    var request = JsonConvert.DeserializeObject<PelraRel.Request>(Call("GET", "/api/requests/" + second + "?excludeCompany=true", null));
                    Press(wait, "btnOK");
                    var denied = new DeniedRequestForm(request, App, Config, () => Console.WriteLine("onTechnicianModePressed()"), Completed, Cancelled);
                    denied.FormClosed += (s, e) => Application.Exit();
                    denied.Show();
                    Console.WriteLine("DeniedRequestForm shown");
                    After(Hold, () => Press(denied, "BtnOK"));
                });
            });
        }

        static void Completed(string id) => Console.WriteLine("complete(" + id + ")");
        static void Cancelled(string id) => Console.WriteLine("cancel(" + id + ")");

        static Action<object> Log(string what) => payload =>
            Console.WriteLine(what + " log: " + JsonConvert.SerializeObject(payload));

        static string CreateRequest()
        {
            var reply = JObject.Parse(Call("POST", "/api/requests", JsonConvert.SerializeObject(new { fileName = App.fileName, productName = App.productName })));
            return (string)(reply["request"] ?? reply)["id"];
        }

        static void Admin(string requestId, string decision)
        {
            Console.WriteLine("admin: " + decision + " " + requestId);
            Call("POST", "/stub/approval-requests/" + requestId + "/" + decision, decision == "deny"
                ? "{\"denialReason\":\"Not needed on this computer\"}" : "{\"ticketIdDisplay\":\"4711\"}");
        }

        static string Call(string method, string path, string body)
        {
            using (var client = new WebClient())
            {
                client.Headers.Add(HttpRequestHeader.Authorization, Token);
                client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                return method == "GET" ? client.DownloadString(Api + path) : client.UploadString(Api + path, method, body);
            }
        }

        static void Press(Form form, string button)
        {
            Console.WriteLine("press " + button + " on " + form.GetType().Name);
            ((Button)form.Controls.Find(button, true).First()).PerformClick();
        }

        static void After(int milliseconds, Action action)
        {
            var timer = new Timer { Interval = milliseconds };
            timer.Tick += (s, e) => { timer.Stop(); timer.Dispose(); action(); };
            timer.Start();
        }
    }
}
