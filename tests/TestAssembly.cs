using System;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;

// The tests share one agent pipe name, one stand-in API server and HKLM\SOFTWARE\ValnoRio: run them one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    static class MonoRegistry
    {
        /// <summary>
        /// Mono's registry maps each open key to its handler in a table that counts keys of one
        /// name as one key. When one thread closes a key, another thread's open key of that name
        /// reads no values. Runs in every application domain that loads the tests (the launcher
        /// gets one of its own), before any key is opened: the table then tells keys apart.
        /// </summary>
        [ModuleInitializer]
        internal static void KeepOpenKeysApart()
        {
            typeof(Microsoft.Win32.RegistryKey).Assembly.GetType("Microsoft.Win32.KeyHandler")
                ?.GetField("key_to_handler", BindingFlags.Static | BindingFlags.NonPublic)
                ?.SetValue(null, new Hashtable());
        }
    }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    sealed class ModuleInitializerAttribute : Attribute { }
}
