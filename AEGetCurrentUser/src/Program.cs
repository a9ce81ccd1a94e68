using QuaroMex.Lib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Management;

namespace AEGetCurrentUser
{
    class Program
    {
        static string commonDataPath = State.GetCommonDataPath();

        static void Main(string[] args)
        {
            string username = null;

            // Get the actual logged-in user from WMI (avoids impersonation issues)
            try
            {
                var wmiSearcher = new ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem");
                // UserName comes back null when no user is logged on at the console, so the
                // fallbacks below still run; an empty result makes First throw, which the catch
                // absorbs.
                username = (string)wmiSearcher.Get().Cast<ManagementBaseObject>().First()["UserName"];
            }
            catch (Exception)
            {
                // Fall back to other methods if WMI fails
            }

            // If WMI didn't work, try UserPrincipal.Current
            if (username == null)
            {
                try
                {
                    // This runs as whatever identity owns the process, so under Run As it can name
                    // a different account than WMI would.
                    username = CurrentPrincipalName();
                }
                catch (Exception)
                {
                }
            }

            // Last resort: environment variable (may be wrong for Run As scenarios)
            username ??= Environment.UserName;

            List<string> groupList = new List<string>();

            // The lookups below need System.DirectoryServices.AccountManagement, so they sit in local
            // functions, which load it only when called. Where it is missing (Mono has none) the call
            // fails, and the name and groups come from the fallbacks, as when every lookup fails.
            string CurrentPrincipalName() => UserPrincipal.Current.Name;

            try
            {
                AddGroups();
            }
            catch (Exception)
            {
            }

            void AddGroups()
            {
            PrincipalContext context;

            // Creating a Domain context throws when the machine is not joined to a domain or
            // cannot reach one, which is why Machine is the fallback.
            try
            {
                context = new PrincipalContext(ContextType.Domain);
            }
            catch (Exception)
            {
                context = new PrincipalContext(ContextType.Machine);
            }

            // Search in Domain
            try
            {
                UserPrincipal groupSearchUser = UserPrincipal.FindByIdentity(context, username);

                if (groupSearchUser != null)
                {
                    foreach (Principal group in groupSearchUser.GetAuthorizationGroups())
                    {
                        // Only group principals are kept, and duplicates are not removed.
                        if (group is GroupPrincipal)
                        {
                            groupList.Add(group.Name);
                        }
                    }
                }
            }
            catch (Exception)
            {
                groupList.Clear();
            }

            // If result are empty then search in Machine
            if (groupList.Count == 0)
            {
                // When the domain lookup found nothing, or the first context was already Machine,
                // the lookup is repeated against local accounts.
                context = new PrincipalContext(ContextType.Machine);

                try
                {
                    UserPrincipal groupSearchUser = UserPrincipal.FindByIdentity(context, username);

                    if (groupSearchUser != null)
                    {
                        foreach (Principal group in groupSearchUser.GetAuthorizationGroups())
                        {
                            if (group is GroupPrincipal)
                            {
                                groupList.Add(group.Name);
                            }
                        }
                    }
                } catch (Exception)
                {
                }
            }
            }

            // Get Env.Vars of user context
            List<Object> environmentVariables = new List<Object>();

            foreach (System.Collections.DictionaryEntry pair in Environment.GetEnvironmentVariables())
            {
                // Each entry becomes a Key and Value pair, so the JSON holds an array instead of
                // one object keyed by name.
                environmentVariables.Add(new
                {
                    Key = pair.Key,
                    Value = pair.Value
                });
            }

            // Serialize username, groups, ent.vars. to JSON
            string JSON = JsonConvert.SerializeObject(new
            {
                Username = username,
                Groups = groupList.ToArray(),
                EnvVars = environmentVariables.ToArray()
            });

            // Passing false overwrites the file, so each run replaces the previous user's data.
            using (StreamWriter outputFile = new StreamWriter(string.Concat(commonDataPath, "\\userInfo.txt"), false))
            {
                outputFile.WriteLine(JSON);
                outputFile.Close();
            }
        }
    }
}
