/*
 * Implements one Windows logon tile through ICredentialProviderCredential2, passing field state
 * and values to and from a CredentialView and logging nearly every call through core's
 * CredentialProviderLog. GetSerialization picks a path from the usage scenario that the view's
 * provider reports. The lock screen gets an error, the credential UI goes to
 * GetSerializationForUacElevation, and logon asks the provider's JitLogon to serialize. Both
 * serializing paths hand over a callback that looks up the Negotiate package and packs the
 * username and password into CoTaskMem memory, which passes to the caller on success and is freed
 * here otherwise. submittedJitLogon carries the attempt id from a returned credential to
 * ReportResult, which cancels that attempt when logon fails.
 */
using System;
using System.Linq;

using System.Runtime.InteropServices;
using System.IO;
using System.Security.Principal;
using BradeLio.Interop;
using System.Windows.Interop;
using System.Windows;
using System.Drawing;
using System.ServiceProcess;
using System.Threading;
using System.Reflection;
using System.Text;
using QuaroMex.Entities;
using QuaroMex.Lib;
using System.Diagnostics;


namespace BradeLio {
  /// <summary>
  /// A tile's credential object: string fields live in the view, while checkbox and combo box
  /// members log their arguments and return E_NOTIMPL.
  /// </summary>
  public class CredentialProviderCredential : ICredentialProviderCredential2 {

    public const string OPERATING_SYSTEM_REQUEST_APP_NAME = "Just-in-Time Log In";
    /// <summary>
    /// Shown as status text while a JIT request is started and the credential is not yet finished.
    /// </summary>
    const string WAITING_MESSAGE = "Waiting for approval. Keep this screen open.";

    /// <summary>
    /// Written by GetSerialization only after a credential is returned; ReportResult takes it and
    /// sets it back to null in one atomic step.
    /// </summary>
    JitLogonAttempt submittedJitLogon;
    Core core;
    readonly CredentialView view;
    /// <summary>
    /// Event sink kept by Advise; UnAdvise leaves it in place.
    /// </summary>
    ICredentialProviderCredentialEvents _pcpce;

    /// <summary>
    /// The sid argument is not stored, and GetUserSid reports a null sid whatever was passed here.
    /// </summary>
    public CredentialProviderCredential(CredentialView view, string sid, Core core) {
      this.core = core;
      this.view = view;
    }

    #region ICredentialProviderCredential2 Members

    public virtual int Advise(ICredentialProviderCredentialEvents pcpce) {
      this.core.CredentialProviderLog.WriteTitleLine("Method called on Credential Provider Credential: \"Advise\"");
      this._pcpce = pcpce;
      return HRESULT.S_OK;
    }

    public virtual int UnAdvise() {
      this.core.CredentialProviderLog.WriteTitleLine("Method called on Credential Provider Credential: \"UnAdvise\"");
      return HRESULT.S_OK;
    }

    public virtual int SetSelected(out int pbAutoLogon) {
      this.core.CredentialProviderLog.WriteLine("Credential Selected");
      // Zero tells the caller not to submit the credential automatically when the tile is
      // selected.
      pbAutoLogon = 0;
      return HRESULT.S_OK;
    }

    public virtual int SetDeselected() {
      this.core.CredentialProviderLog.WriteLine("Credential Deselected");
      return HRESULT.S_OK;
    }

    public virtual int GetFieldState(uint dwFieldID, out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs, out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis) {
      // The view answers for the field; the unsigned id is cast to int, so the view indexes with
      // the same number the caller used.
      this.view.GetFieldState((int)dwFieldID, out pcpfs, out pcpfis);
      this.core.CredentialProviderLog.WriteLine("Method called on Credential Provider Credential: \"GetFieldState\"");
      return HRESULT.S_OK;
    }

    public virtual int GetStringValue(uint dwFieldID, out string ppsz) {
      // The value comes straight from the view, so whatever SetStringValue stored for this field
      // is what gets returned.
      ppsz = this.view.GetValue((int)dwFieldID);
      this.core.CredentialProviderLog.WriteLine(string.Format("Get string value for field at index: {0}. Value: {1}", dwFieldID, ppsz));
      return HRESULT.S_OK;
    }

    /// <summary>
    /// Tries squareLogo.bmp in the common data directory first and falls back to the embedded image
    /// if that file can't be loaded. If both fail, the handle is IntPtr.Zero, yet S_OK is still
    /// returned.
    /// </summary>
    public virtual int GetBitmapValue(uint dwFieldID, out IntPtr phbmp) {
      this.core.CredentialProviderLog.WriteTitleLine("Get Tile Image");
      this.core.CredentialProviderLog.WriteLine(string.Format("Tile imagge field index: {0}", dwFieldID));

      Bitmap bmp = null;
      var squareLogoFile = Path.Combine(ApplicationPaths.GetDefaultCommonDataDirectory(), "squareLogo.bmp");
      this.core.CredentialProviderLog.WriteLine($"Square logo path: {squareLogoFile}");
      try {
        bmp = new Bitmap(squareLogoFile);
        this.core.CredentialProviderLog.WriteLine("Using custom tile image.");
      }
      catch (Exception ex) {
        this.core.CredentialProviderLog.WriteLine("Warning: There was a problem getting the custom square logo.");
        this.core.CredentialProviderLog.WriteLine("Error: " + ex);
        bmp = GetDefaultSquareLogo();
        this.core.CredentialProviderLog.WriteLine("Using default tile image.");
      }

      // GetHbitmap creates a new GDI bitmap handle from the loaded image; a null bitmap gives a
      // zero handle instead.
      phbmp = bmp?.GetHbitmap() ?? IntPtr.Zero;

      return HRESULT.S_OK;
    }

    /// <summary>
    /// Reads the bitmap embedded in this assembly under the given manifest name. Any failure, such
    /// as a missing resource, is logged and yields null rather than an exception.
    /// </summary>
    Bitmap GetDefaultSquareLogo() {
      this.core.CredentialProviderLog.WriteLine("Getting default square logo.");

      try {
        string path = "BradeLio.generic-tile-image.bmp";
        return (Bitmap)Image.FromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream(path));
      }
      catch (Exception ex) {
        this.core.CredentialProviderLog.WriteLine("Error getting the default tile image.");
        this.core.CredentialProviderLog.WriteLine("Error: " + ex);
      }
      return null;
    }

    public virtual int GetCheckboxValue(uint dwFieldID, out int pbChecked, out string ppszLabel) {
      // Out values are set to empty defaults before logging, so the log lines always show zero and
      // an empty label.
      pbChecked = 0;
      ppszLabel = "";
      this.core.CredentialProviderLog.WriteTitleLine("Get Checkbox Value");
      this.core.CredentialProviderLog.WriteLine(string.Format("Field index: {0}", dwFieldID));
      this.core.CredentialProviderLog.WriteLine(string.Format("Is checked: {0}", pbChecked != 0));
      this.core.CredentialProviderLog.WriteLine("Checkbox Label: " + ppszLabel);
      return HRESULT.E_NOTIMPL;
    }

    public virtual int GetSubmitButtonValue(uint dwFieldID, out uint pdwAdjacentTo) {
      this.core.CredentialProviderLog.WriteTitleLine("Get Submit Button Value");
      this.core.CredentialProviderLog.WriteLine(string.Format("Field index: {0}", dwFieldID));
      this.core.CredentialProviderLog.WriteLine(string.Format("Index of field adjacent to submit button: {0}", this.view.SubmitButtonAdjacentFieldId));
      // Places the submit button beside whichever field the view names.
      pdwAdjacentTo = this.view.SubmitButtonAdjacentFieldId;
      return HRESULT.S_OK;
    }

    public virtual int GetComboBoxValueCount(uint dwFieldID, out uint pcItems, out uint pdwSelectedItem) {
      pcItems = 0;
      pdwSelectedItem = 0;
      this.core.CredentialProviderLog.WriteTitleLine("Get Comobo Box Value Count");
      this.core.CredentialProviderLog.WriteLine(string.Format("Field index: {0}", dwFieldID));
      this.core.CredentialProviderLog.WriteLine(string.Format("Item count: {0}", pcItems));
      this.core.CredentialProviderLog.WriteLine(string.Format("Selected item: {0}", pdwSelectedItem));
      return HRESULT.E_NOTIMPL;
    }

    public virtual int GetComboBoxValueAt(uint dwFieldID, uint dwItem, out string ppszItem) {
      ppszItem = "";
      this.core.CredentialProviderLog.WriteTitleLine("Get Combo Box Value");
      this.core.CredentialProviderLog.WriteLine(string.Format("Field index: {0}", dwFieldID));
      this.core.CredentialProviderLog.WriteLine(string.Format("Item index: {0}", dwItem));
      this.core.CredentialProviderLog.WriteLine("Item label: " + ppszItem);
      return HRESULT.E_NOTIMPL;
    }

    public virtual int SetStringValue(uint dwFieldID, string psz) {
      // The view is updated first, so later GetStringValue and GetSerialization calls see the
      // typed text.
      this.view.SetValue((int)dwFieldID, psz);
      this.core.CredentialProviderLog.WriteTitleLine("Set String Value");
      this.core.CredentialProviderLog.WriteLine(string.Format("Field index: {0}", dwFieldID));
      this.core.CredentialProviderLog.WriteLine("Value: " + psz);
      return HRESULT.S_OK;
    }

    /// <summary>
    /// Logs the message, records it in the event log and turns it into error status text and icon;
    /// it returns nothing, so each caller still returns S_OK itself.
    /// </summary>
    public virtual void SubmitError(string message, out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon) {
      this.core.CredentialProviderLog.WriteLine(message);
      this.core.EventLogging.CredentialProviderCredentialSubmissionError(message);
      ppszOptionalStatusText = message;
      pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
    }

    public virtual int SetCheckboxValue(uint dwFieldID, int bChecked) {
      this.core.CredentialProviderLog.WriteTitleLine("Set Checkbox Value");
      this.core.CredentialProviderLog.WriteLine(string.Format("Field index: {0}", dwFieldID));
      this.core.CredentialProviderLog.WriteLine(string.Format("Is checked: {0}", bChecked));
      return HRESULT.E_NOTIMPL;
    }

    public virtual int SetComboBoxSelectedValue(uint dwFieldID, uint dwSelectedItem) {
      this.core.CredentialProviderLog.WriteTitleLine("Set Combo Box Selected Value");
      this.core.CredentialProviderLog.WriteLine(string.Format("Field index: {0}", dwFieldID));
      this.core.CredentialProviderLog.WriteLine(string.Format("Selected item: {0}", dwSelectedItem));
      return HRESULT.E_NOTIMPL;
    }

    public virtual int CommandLinkClicked(uint dwFieldID) {
      this.core.CredentialProviderLog.WriteTitleLine("Command Link Clicked");
      this.core.CredentialProviderLog.WriteLine(string.Format("Field index: {0}", dwFieldID));
      return HRESULT.S_OK;
    }

    public virtual int GetSerialization(
      out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr,
      out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs,
      out string ppszOptionalStatusText,
      out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon) {
      this.core.CredentialProviderLog.WriteTitleLine("Method called: \"GetSerialization\"");

      // The scenario decides the whole path below; only logon and credential UI can produce a
      // credential.
      _CREDENTIAL_PROVIDER_USAGE_SCENARIO usage = this.view.Provider.GetUsage();
      // These defaults make every early return mean "no credential, not finished" with no status
      // text.
      pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED;
      pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();
      ppszOptionalStatusText = "";
      pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;

      try {
        if (usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION) {
          this.SubmitError("JIT Admin cannot currently be used from a lock screen. Please use the Log Out or Switch User functionality.", out ppszOptionalStatusText, out pcpsiOptionalStatusIcon);
          return HRESULT.S_OK;
        }

        if (usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI) {
          return this.GetSerializationForUacElevation(out pcpgsr, out pcpcs, out ppszOptionalStatusText, out pcpsiOptionalStatusIcon);
        }

        // Scenarios other than unlock, credential UI and logon end here with the defaults above.
        if (usage != _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON) {
          return HRESULT.S_OK;
        }

        var jitLogon = this.view.Provider.JitLogon;
        // With no JitLogon on the provider there is nothing to submit, so the tile stays
        // unfinished without a message.
        if (jitLogon == null) {
          return HRESULT.S_OK;
        }

        // Filled only inside the callback; the finally block below frees its buffer unless it was
        // handed out.
        _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION packed = new();
        bool serializationReturned = false;
        try {
          // The callback runs only when JitLogon has a credential. It first needs a non-negative
          // Negotiate lookup status (NTSTATUS error codes turn negative as int) and then a
          // successful pack into the local buffer.
          bool serialized = jitLogon.TrySerialize(
            credential => RetrieveNegotiateAuthPackage(out uint authPackage) >= 0
              && TryPackCredential(credential.Username, credential.Password, authPackage, ref packed),
            out string logonUsername,
            out Guid logonAttemptId,
            out string failureReason);

          if (serialized) {
            pcpcs = packed;
            pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED;
            pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_SUCCESS;
            serializationReturned = true;
            // Keeps only the attempt id, so ReportResult can cancel this attempt if Windows
            // rejects the logon.
            this.submittedJitLogon = new() {
              AttemptId = logonAttemptId
            };

            // A failure to write the event log is ignored, so the credential already placed in the
            // outputs is still returned.
            try {
              this.core.EventLogging.CredentialProviderCredentialSubmitted(logonUsername);
            }
            catch (Exception) { }
            return HRESULT.S_OK;
          }

          // A failure reason is shown as an error. With no reason and no credential, the approval
          // request is started and the tile keeps waiting with the response left as not finished.
          if (failureReason != null) {
            this.SubmitError(failureReason, out ppszOptionalStatusText, out pcpsiOptionalStatusIcon);
          }
          else {
            jitLogon.Start();
            ppszOptionalStatusText = WAITING_MESSAGE;
          }
          return HRESULT.S_OK;
        }
        finally {
          // The buffer is freed on every path that did not give it to the caller, including early
          // returns and exceptions.
          if (!serializationReturned && packed.rgbSerialization != IntPtr.Zero) {
            Marshal.FreeCoTaskMem(packed.rgbSerialization);
          }
        }
      }
      catch (Exception ex) {
        // Releases any buffer already copied into the outputs, then resets them. Only the
        // exception type name is logged, and the user sees a generic message.
        if (pcpcs.rgbSerialization != IntPtr.Zero) {
          Marshal.FreeCoTaskMem(pcpcs.rgbSerialization);
        }
        pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();
        pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED;
        this.SubmitError("Just-in-Time Log In could not be completed. Please try again.", out ppszOptionalStatusText, out pcpsiOptionalStatusIcon);
        this.core.CredentialProviderLog.WriteLine($"JIT logon ended ({ex.GetType().Name}).");
        return HRESULT.S_OK;
      }
    }

    /// <summary>
    /// Serializes a credential for a credential UI prompt through the provider's
    /// TrySerializeUacElevationCredential, using the same lookup-and-pack callback as logon.
    /// Exceptions are logged and swallowed, and S_OK is always returned; on failure the response
    /// stays not finished with empty status text.
    /// </summary>
    int GetSerializationForUacElevation(
      out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr,
      out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs,
      out string ppszOptionalStatusText,
      out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon) {
      pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED;
      pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();
      ppszOptionalStatusText = "";
      pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;

      this.core.CredentialProviderLog.WriteTitleLine("GetSerialization: UAC elevation");

      _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION packed = new();
      bool serializationReturned = false;
      try {
        serializationReturned = this.view.Provider.TrySerializeUacElevationCredential(credential =>
          RetrieveNegotiateAuthPackage(out uint authPackage) >= 0
            && TryPackCredential(credential.Username, credential.Password, authPackage, ref packed));

        // serializationReturned also drives the finally block, so a successful buffer is owned by
        // pcpcs and not freed here.
        if (serializationReturned) {
          pcpcs = packed;
          pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED;
        }
      }
      catch (Exception e) {
        this.core.CredentialProviderLog.WriteLine("Could not serialize UAC credential: " + e.Message);
      }
      finally {
        if (!serializationReturned && packed.rgbSerialization != IntPtr.Zero) {
          Marshal.FreeCoTaskMem(packed.rgbSerialization);
        }
      }

      return HRESULT.S_OK;
    }

    /// <summary>
    /// Uses two calls to CredPackAuthenticationBuffer. The first passes no buffer and a zero size
    /// so the API reports the needed size, and the second fills a CoTaskMem buffer of that size.
    /// For example, if the first call reports 200 bytes, 200 bytes are allocated and
    /// cbSerialization becomes 200.
    /// </summary>
    bool TryPackCredential(string domainUsername, string password, uint authPackage, ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs) {
      this.core.CredentialProviderLog.WriteLine($"Preparing to serialize credential for \"{domainUsername}\"");
      int packageSize = 0;
      // Success here is unexpected with a zero-size buffer, so it counts as failure.
      if (NativeCode.CredPackAuthenticationBuffer(0, domainUsername, password, IntPtr.Zero, ref packageSize)) {
        return false;
      }

      // Only one particular last error together with a positive size continues; any other outcome
      // returns false without allocating.
      if (Marshal.GetLastWin32Error() != 0x7A || packageSize <= 0) {
        return false;
      }

      IntPtr packedCredential = Marshal.AllocCoTaskMem(packageSize);
      try {
        if (!NativeCode.CredPackAuthenticationBuffer(0, domainUsername, password, packedCredential, ref packageSize)) {
          return false;
        }

        // Tags the serialization with this provider's CLSID, parsed from the shared library
        // constant.
        pcpcs.clsidCredentialProvider = Guid.Parse(QuaroMex.Lib.CredentialProvider.Clsid);
        pcpcs.rgbSerialization = packedCredential;
        pcpcs.cbSerialization = (uint)packageSize;
        pcpcs.ulAuthenticationPackage = authPackage;

        // Zeroing the local pointer moves ownership to pcpcs, so the finally block does not free
        // memory the caller now holds.
        packedCredential = IntPtr.Zero;
        return true;
      }
      finally {
        if (packedCredential != IntPtr.Zero) {
          Marshal.FreeCoTaskMem(packedCredential);
        }
      }
    }

    /// <summary>
    /// Receives the outcome of a returned credential. A failed logon cancels the recorded JIT
    /// attempt, and both status codes are turned into system messages for the log and, on failure,
    /// for the event log.
    /// </summary>
    public virtual int ReportResult(int ntsStatus, int ntsSubstatus, out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon) {
      this.core.CredentialProviderLog.WriteLine("Method called: \"ReportResult\"");

      // The exchange clears the field, so each submitted attempt is handled at most once even if
      // results overlap.
      var logonAttempt = Interlocked.Exchange(ref this.submittedJitLogon, null);
      if (ntsStatus != 0 && logonAttempt != null) {
        this.view.Provider.JitLogon?.Cancel(logonAttempt.AttemptId);
      }

      // The cast keeps the bit pattern, so a negative int such as -1 becomes 0xFFFFFFFF before
      // conversion to a Win32 code.
      uint status = (uint)ntsStatus;
      uint winStatus = NativeCode.LsaNtStatusToWinError(status);
      StringBuilder msgOut = new(256);
      // The return value is ignored; if no system message exists, the buffer stays empty and an
      // empty message is logged.
      NativeCode.FormatMessage(NativeCode.FORMAT_MESSAGE.FROM_SYSTEM | NativeCode.FORMAT_MESSAGE.IGNORE_INSERTS, IntPtr.Zero, (int)winStatus, 0, msgOut, msgOut.Capacity, IntPtr.Zero);

      uint winSubstatus = NativeCode.LsaNtStatusToWinError((uint)ntsSubstatus);
      StringBuilder substatusMessage = new(256);
      NativeCode.FormatMessage(NativeCode.FORMAT_MESSAGE.FROM_SYSTEM | NativeCode.FORMAT_MESSAGE.IGNORE_INSERTS, IntPtr.Zero, (int)winSubstatus, 0, substatusMessage, substatusMessage.Capacity, IntPtr.Zero);

      this.core.CredentialProviderLog.WriteLine(string.Format("ntsStatusCode: {0}; ntsSubstatusCode: {1}; win32ErrorCode: {2}", status, ntsSubstatus, winStatus));
      this.core.CredentialProviderLog.WriteLine($"Formatted Error Message (from ntsStatusCode): {msgOut.ToString().Trim()}");
      this.core.CredentialProviderLog.WriteLine($"Formatted Error Message (from ntsSubStatusCode): {substatusMessage.ToString().Trim()}");

      if (ntsStatus != 0) {
        this.core.EventLogging.CredentialProviderCredentialSubmissionReportResultError(new string[] { $"Formatted Error Message (from ntsStatusCode): {msgOut.ToString().Trim()}", $"Formatted Error Message (from ntsSubStatusCode): {substatusMessage.ToString().Trim()}" });
      }

      // The same text and icon are returned for every status.
      ppszOptionalStatusText = "An unexpected error occurred. Please try again.";
      pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_SUCCESS;
      return HRESULT.S_OK;
    }

    public virtual int GetUserSid(out string sid) {
      // The sid is always null here, so this credential reports no specific user.
      sid = null;
      this.core.CredentialProviderLog.WriteTitleLine("Method called on Credential Provider Credential: \"GetUserSid\"");
      this.core.CredentialProviderLog.WriteLine("Credential for user sid: " + (sid ?? "null"));
      return HRESULT.S_OK;
    }

    /// <summary>
    /// Opens an untrusted LSA connection and looks up the package id for "Negotiate". It returns
    /// the NTSTATUS as an int, so any status with the high bit set comes back negative and callers
    /// testing for a value of at least zero treat it as failure. An exception gives E_FAIL.
    /// </summary>
    int RetrieveNegotiateAuthPackage(out uint authPackage) {
      authPackage = 0;

      IntPtr lsaHandle = IntPtr.Zero;
      try {
        uint ntsResult = NativeCode.LsaConnectUntrusted(out lsaHandle);
        // Statuses from 0x80000000 upward have the high bit set; the lookup is skipped and that
        // status is returned as is.
        if (ntsResult >= 0x80000000) {
          return (int)ntsResult;
        }

        using NativeCode.LsaStringWrapper name = new("Negotiate");
        ntsResult = NativeCode.LsaLookupAuthenticationPackage(lsaHandle, ref name._string, out authPackage);
        this.core.CredentialProviderLog.WriteLine(string.Format("Negotiate lookup status: 0x{0:X8}", ntsResult));
        return (int)ntsResult;
      }
      catch (Exception ex) {
        this.core.CredentialProviderLog.WriteLine("Negotiate lookup failed: " + ex.Message);
        return HRESULT.E_FAIL;
      }
      finally {
        // The handle is released whether the lookup succeeded, failed or threw.
        if (lsaHandle != IntPtr.Zero) {
          NativeCode.LsaDeregisterLogonProcess(lsaHandle);
        }
      }
    }

    #endregion

    #region Native Interop

    /// <summary>
    /// Platform calls for LSA, credential packing and message formatting, plus the string types
    /// they need.
    /// </summary>
    class NativeCode {

      /// <summary>
      /// LSA functions return NTSTATUS directly, so no last error is captured for them.
      /// </summary>
      [DllImport("secur32.dll", SetLastError = false)]
      public static extern uint LsaConnectUntrusted(out IntPtr lsaHandle);

      [DllImport("secur32.dll", SetLastError = false)]
      public static extern uint LsaLookupAuthenticationPackage([In] IntPtr lsaHandle, [In] ref LSA_STRING packageName, out uint authenticationPackage);

      [DllImport("secur32.dll", SetLastError = false)]
      public static extern uint LsaDeregisterLogonProcess([In] IntPtr lsaHandle);

      /// <summary>
      /// SetLastError is on so TryPackCredential can read the error left by the sizing call.
      /// </summary>
      [DllImport("credui", CharSet = CharSet.Unicode, SetLastError = true)]
      public static extern bool CredPackAuthenticationBuffer(
        int dwFlags,
        string pszUserName,
        string pszPassword,
        IntPtr pPackedCredentials,
        ref int pcbPackedCredentials);

      [DllImport("advapi32.dll", SetLastError = true)]
      public static extern uint LsaNtStatusToWinError(uint status);

      public enum FORMAT_MESSAGE : uint {
        ALLOCATE_BUFFER = 0x00000100,
        IGNORE_INSERTS = 0x00000200,
        FROM_SYSTEM = 0x00001000,
        ARGUMENT_ARRAY = 0x00002000,
        FROM_HMODULE = 0x00000800,
        FROM_STRING = 0x00000400,
      }
      [DllImport("kernel32.dll")]
      public static extern int FormatMessage(FORMAT_MESSAGE dwFlags, IntPtr lpSource, int dwMessageId, uint dwLanguageId, StringBuilder msgOut, int nSize, IntPtr Arguments);
      /// <summary>
      /// Sequential layout matches the native counted string: two 16-bit lengths followed by a
      /// pointer to the characters.
      /// </summary>
      [StructLayout(LayoutKind.Sequential)]
      public struct LSA_STRING {
        public UInt16 Length;
        public UInt16 MaximumLength;
        public IntPtr Buffer;
      }

      /// <summary>
      /// Owns an unmanaged ANSI copy of a string and frees it on Dispose or, failing that, in the
      /// finalizer.
      /// </summary>
      public class LsaStringWrapper : IDisposable {
        public LSA_STRING _string;

        public LsaStringWrapper(string value) {
          this._string = new LSA_STRING();
          // The length is the character count, which equals the byte count for single-byte text
          // such as "Negotiate" (9).
          _string.Length = (UInt16)value.Length;
          _string.MaximumLength = (UInt16)value.Length;
          _string.Buffer = Marshal.StringToHGlobalAnsi(value);
        }

        /// <summary>
        /// Runs only when Dispose was never called, because Dispose suppresses finalization.
        /// </summary>
        ~LsaStringWrapper() { this.Dispose(false); }

        private void Dispose(bool disposing) {
          // Zeroing the pointer after freeing makes a second Dispose, or a later finalizer, do
          // nothing.
          if (_string.Buffer != IntPtr.Zero) {
            Marshal.FreeHGlobal(this._string.Buffer);
            _string.Buffer = IntPtr.Zero;
          }
          if (disposing) {
            GC.SuppressFinalize(this);
          }
        }

        public void Dispose() {
          this.Dispose(true);
        }
      }

    }
    #endregion
  }

  /// <summary>
  /// Groups a field descriptor with its current state and a value of any type; it has no behavior
  /// of its own.
  /// </summary>
  public class CredentialDescriptor {
    public _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR Descriptor { get; set; }
    public _CREDENTIAL_PROVIDER_FIELD_STATE State { get; set; }
    public object Value { get; set; }
  }
}
