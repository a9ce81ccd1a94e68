using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using BradeLio;
using BradeLio.Interop;
using Microsoft.Win32;
using QuaroMex.Entities;
using Xunit;

namespace Security.Tests.CredentialProvider
{
    /// <summary>
    /// The credential provider (003) driven as LogonUI drives it, as examples/CredentialProvider
    /// does. Tests here need no agent: the provider's tile settings and failed-load counter are its
    /// registry values (HKLM\SOFTWARE\ValnoRio).
    /// </summary>
    [Collection("AgentPipe")]
    public class CredentialProviderTests
    {
        internal const string FailureMessage = "Just-in-Time Log In could not be completed. Please try again.";
        internal static readonly ConcurrentQueue<string> ProviderLog = new ConcurrentQueue<string>();

        static CredentialProviderTests()
        {
            var log = BradeLio.Core.GetCore().CredentialProviderLog;
            var write = log.WriteLine;
            log.WriteLine = line => { ProviderLog.Enqueue(line); write(line); };
        }

        /// <summary>
        /// Each test starts with the tile on, no failed loads and an empty provider log.
        /// </summary>
        internal static void Reset()
        {
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ValnoRio").Close();
            QuaroMex.Lib.CredentialProviderFailedCount.Set(0, null);
            SaveSetting("WindowsEventLoggingEnabled", false);
            SaveTileSettings(new OperatingSystemLogInRequestsConfiguration { IsEnabled = true });
            while (ProviderLog.TryDequeue(out _)) { }
        }

        public CredentialProviderTests() => Reset();

        internal static void SaveTileSettings(OperatingSystemLogInRequestsConfiguration configuration) =>
            SaveSetting("OperatingSystemLogInRequestsConfiguration", configuration);

        /// <summary>
        /// A setting as the agent stores it (encrypted "Settings" value).
        /// </summary>
        static void SaveSetting(string name, object value)
        {
            var encryption = new QuaroMex.Adapters.Encryption.DpapiCryptoWithLegacyFallback(QuaroMex.Lib.State.EncryptionKey);
            new QuaroMex.Adapters.Storage.EncryptedRegistrySettings(Registry.LocalMachine, @"SOFTWARE\ValnoRio", "Settings",
                encryption.DecryptString, encryption.EncryptString, QuaroMex.Lib.ObjectOperations.ObjectGetValue,
                QuaroMex.Lib.ObjectOperations.ObjectSetValue, QuaroMex.Lib.ObjectOperations.ObjectToString)
                .Set(name, value);
        }

        internal sealed class Events : ICredentialProviderEvents
        {
            public readonly ManualResetEventSlim Changed = new ManualResetEventSlim();
            public int CredentialsChanged(UIntPtr upAdviseContext) { Changed.Set(); return HRESULT.S_OK; }
        }

        internal static BradeLio.Program Provider(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, Events events = null)
        {
            var provider = new BradeLio.Program();
            Assert.Equal(HRESULT.S_OK, provider.SetUsageScenario(cpus, 0));
            if (events != null) provider.Advise(events, (UIntPtr)1);
            return provider;
        }

        internal static ICredentialProviderCredential2 Tile(BradeLio.Program provider)
        {
            Assert.Equal(HRESULT.S_OK, provider.GetCredentialAt(0, out var credential));
            return (ICredentialProviderCredential2)credential;
        }

        internal static (_CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE, string, _CREDENTIAL_PROVIDER_STATUS_ICON) Submit(ICredentialProviderCredential2 tile)
        {
            tile.GetSerialization(out var response, out var serialization, out string status, out var icon);
            if (serialization.rgbSerialization != IntPtr.Zero) Marshal.FreeCoTaskMem(serialization.rgbSerialization);
            return (response, status, icon);
        }

        static int GetField(BradeLio.Program provider, uint index, out _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR field)
        {
            field = default;
            IntPtr slot = Marshal.AllocCoTaskMem(IntPtr.Size);
            try
            {
                int hr = provider.GetFieldDescriptorAt(index, slot);
                if (hr != HRESULT.S_OK) return hr;
                IntPtr descriptor = Marshal.ReadIntPtr(slot);
                field = Marshal.PtrToStructure<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR>(descriptor);
                Marshal.DestroyStructure<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR>(descriptor);
                Marshal.FreeCoTaskMem(descriptor);
                return hr;
            }
            finally { Marshal.FreeCoTaskMem(slot); }
        }

        [Fact]
        public void Unlock_IsRefusedWithItsMessage_EvenWhereTheWindowsEventCannotBeWritten()
        {
            // Under Mono the event log writer cannot load.
            SaveSetting("WindowsEventLoggingEnabled", true);
            var provider = Provider(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION, new Events());

            Assert.Equal((_CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED,
                "JIT Admin cannot currently be used from a lock screen. Please use the Log Out or Switch User functionality.",
                _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR), Submit(Tile(provider)));
            provider.UnAdvise();
        }

        [Fact]
        public void FailedLoads_DeactivateTheProviderAfterThree()
        {
            QuaroMex.Lib.CredentialProviderFailedCount.Set(3, null);
            Assert.Equal(HRESULT.S_OK, new BradeLio.Program().SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON, 0));

            Assert.Equal(HRESULT.E_NOTIMPL, new BradeLio.Program().SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON, 0));
            Assert.Contains(ProviderLog, line => line == "Returning NotActive");
        }

        [Fact]
        public void FailedLoadCounter_RaisedByEachLoadWithTheTileOn_LoweredByUnAdvise_NeverBelowZero()
        {
            var provider = Provider(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON);
            Assert.Equal(1, QuaroMex.Lib.CredentialProviderFailedCount.Get(null));
            provider.UnAdvise();
            provider.UnAdvise();
            Assert.Equal(0, QuaroMex.Lib.CredentialProviderFailedCount.Get(null));

            SaveTileSettings(new OperatingSystemLogInRequestsConfiguration { IsEnabled = false });
            Assert.Equal(HRESULT.E_NOTIMPL, new BradeLio.Program().SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON, 0));
            Assert.Equal(0, QuaroMex.Lib.CredentialProviderFailedCount.Get(null));
        }

        [Fact]
        public void FieldDescriptors_DescribeTheTile_WithTheConfiguredLabel()
        {
            SaveTileSettings(new OperatingSystemLogInRequestsConfiguration { IsEnabled = true, CredentialTileLabelOverride = "Technician log-in" });
            var provider = Provider(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON);

            provider.GetFieldDescriptorCount(out uint count);
            var fields = Enumerable.Range(0, (int)count).Select(i => GetField(provider, (uint)i, out var field) == HRESULT.S_OK ? field : default).ToArray();
            Assert.Equal(new[]
            {
                (0u, _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_TILE_IMAGE, "Icon", Guid.Parse("2d837775-f6cd-464e-a745-482fd0b47493")),
                (1u, _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SMALL_TEXT, "Technician log-in", Guid.Empty),
                (2u, _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SMALL_TEXT, "Begin Just-in-Time Log In…", Guid.Empty),
                (3u, _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SUBMIT_BUTTON, "Login", Guid.Empty),
            }, fields.Select(f => (f.dwFieldID, f.cpft, f.pszLabel, f.guidFieldType)));
            Assert.Equal(HRESULT.E_INVALIDARG, GetField(provider, count, out _));

            var tile = Tile(provider);
            tile.GetFieldState(1, out var labelState, out _);
            tile.GetStringValue(1, out string label);
            tile.GetSubmitButtonValue(3, out uint adjacent);
            Assert.Equal((_CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN, "Technician log-in", 2u), (labelState, label, adjacent));
            provider.UnAdvise();
        }
    }
}
