using Org.BouncyCastle.Asn1.X509;
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace CYVAREL.KeyShield {
  /// <summary>
  /// Class representing KeyShield DLL client api
  /// </summary>
  public class KeyShieldClient {
    // dll input constants
    public const int KSHIELD_STATUS_DISCONNECTED = 0;
    public const int KSHIELD_STATUS_CONNECTING = 1;
    public const int KSHIELD_STATUS_AUTHENTICATING = 2;
    public const int KSHIELD_STATUS_AUTHENTICATED = 3;

    public const int KSHIELD_STATUS_UNCHANGED = 0;
    public const int KSHIELD_STATUS_CHANGED = 1;

    // non-api return values
    public const int KSHIELD_OK = 0;
    public const int KSHIELD_FAIELD = 1;
    public const int KSHIELD_UNAUTHENTICATED = 1001;
    public const int KSHIELD_REQUEST_FAILED = 1002;

    // cert types
    public const int KSHIELD_CERTTYPE_USERBYIP = 0;
    public const int KSHIELD_CERTTYPE_USERAUTH = 1;
    public const int KSHIELD_CERTTYPE_PREFERIP = 2;

    // logging
    public const int KSHIELD_LOG_DEBUG = 0;
    public const int KSHIELD_LOG_INFO = 1;
    public const int KSHIELD_LOG_WARN = 2;
    public const int KSHIELD_LOG_ERROR = 3;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int kshieldGetStatusFn();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int kshieldStatusChangedFn();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int kshieldGetCertificateFn(IntPtr nonce, int timeoutSeconds, out IntPtr certData, out int certDataSize);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int kshieldRequestAuthCertificateFn(
          [MarshalAs(UnmanagedType.LPStr)] string apiKey
        , [MarshalAs(UnmanagedType.LPStr)] string sessionId
        , int certType
        , out IntPtr certData
        , out int certDataSize
    );

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void kshieldFreeMemoryFn([In] IntPtr data);

    private kshieldGetStatusFn kshieldGetStatusDelegate = null;
    private kshieldStatusChangedFn kshieldStatusChangedDelegate = null;
    private kshieldGetCertificateFn kshieldGetCertificateDelegate = null;
    private kshieldRequestAuthCertificateFn kshieldRequestAuthCertificateDelegate = null;
    private kshieldFreeMemoryFn kshieldFreeMemoryDelegate = null;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void KeyShieldStatusCallbackFn(int value);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void KeyShieldLoggingCallbackFn(int logLevel, string message);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void KeyShieldSetStatusCallbackFn([MarshalAs(UnmanagedType.FunctionPtr)] KeyShieldStatusCallbackFn statusCallback);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void KeyShieldSetLoggingCallbackFn([MarshalAs(UnmanagedType.FunctionPtr)] KeyShieldLoggingCallbackFn loggingCallback);

    private KeyShieldSetStatusCallbackFn KeyShieldSetStatusCallbackDelegate = null;
    private KeyShieldSetLoggingCallbackFn KeyShieldSetLoggingCallbackDelegate = null;

    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern IntPtr LoadLibrary(string libname);


    [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
    private static extern bool FreeLibrary(IntPtr hModule);

    [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
    private static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

    /// <summary>
    /// Throws if the library cannot be loaded. A missing export does not throw here; GetProcAddress
    /// gives zero for it, and the check is left to Initialized.
    /// </summary>
    public void init() {
      // The 32-bit registry view is always read, whatever the bitness of the current process.
      IntPtr libraryHandle = LoadKeyShieldDll(Microsoft.Win32.RegistryKey.OpenBaseKey(
            Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32
      ));
      if (libraryHandle == IntPtr.Zero) {
        // This is valid only because LoadLibrary is declared with SetLastError. It must run before
        // any other interop call that could overwrite the error code.
        int errorCode = Marshal.GetLastWin32Error();
        throw new Exception(String.Format("Failed to load library (ErrorCode: {0})", errorCode));
      }

      IntPtr getStatusAddress = GetProcAddress(libraryHandle, "kshieldGetStatus");
      IntPtr statusChangedAddress = GetProcAddress(libraryHandle, "kshieldStatusChanged");
      IntPtr getCertificateAddress = GetProcAddress(libraryHandle, "kshieldGetCertificate");
      IntPtr requestAuthCertificateAddress = GetProcAddress(libraryHandle, "kshieldRequestAuthCertificate");
      IntPtr freeMemoryAddress = GetProcAddress(libraryHandle, "kshieldFreeMemory");
      IntPtr setStatusCallbackAddress = GetProcAddress(libraryHandle, "kshieldSetStatusCallback");
      IntPtr setLoggingCallbackAddress = GetProcAddress(libraryHandle, "kshieldSetLoggingCallback");
      // Each delegate keeps its function pointer for the life of the process. The library handle
      // is never released, so these pointers stay valid.
      kshieldGetStatusDelegate = ToDelegate<kshieldGetStatusFn>(getStatusAddress);
      kshieldStatusChangedDelegate = ToDelegate<kshieldStatusChangedFn>(statusChangedAddress);
      kshieldGetCertificateDelegate = ToDelegate<kshieldGetCertificateFn>(getCertificateAddress);
      kshieldRequestAuthCertificateDelegate = ToDelegate<kshieldRequestAuthCertificateFn>(requestAuthCertificateAddress);
      kshieldFreeMemoryDelegate = ToDelegate<kshieldFreeMemoryFn>(freeMemoryAddress);
      KeyShieldSetStatusCallbackDelegate = ToDelegate<KeyShieldSetStatusCallbackFn>(setStatusCallbackAddress);
      KeyShieldSetLoggingCallbackDelegate = ToDelegate<KeyShieldSetLoggingCallbackFn>(setLoggingCallbackAddress);
    }

    /// <summary>
    /// A missing export gives a zero address; its delegate stays null, for Initialized to see.
    /// </summary>
    private static T ToDelegate<T>(IntPtr procAddress) where T : class {
      return procAddress == IntPtr.Zero ? null : Marshal.GetDelegateForFunctionPointer<T>(procAddress);
    }

    /// <summary>
    /// Returns IntPtr.Zero when the registry key is absent. A missing "api" value ends up in
    /// LoadLibrary as a null name.
    /// </summary>
    private static IntPtr LoadKeyShieldDll(Microsoft.Win32.RegistryKey localMachine) {
      Microsoft.Win32.RegistryKey key = localMachine.OpenSubKey(
            @"Software\CYVAREL\KeyShield SSO Client"
          , Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree
      );

      IntPtr retVal = IntPtr.Zero;
      if (key != null) {
        retVal = LoadLibrary((string)key.GetValue("api", null));
        key.Dispose();
      }
      localMachine.Dispose();

      return retVal;
    }

    /// <summary>
    /// Determines if KeyShield DLL is installed and can be invoked.
    /// </summary>
    public bool Initialized {
      get {
        // All seven exports must resolve. A partial load counts as not installed, so IfFound skips
        // the action.
        return kshieldGetStatusDelegate != null
            && kshieldStatusChangedDelegate != null
            && kshieldGetCertificateDelegate != null
            && kshieldRequestAuthCertificateDelegate != null
            && kshieldFreeMemoryDelegate != null
            && KeyShieldSetStatusCallbackDelegate != null
            && KeyShieldSetLoggingCallbackDelegate != null
        ;
      }
    }
    /// <summary>
    /// Returns the station status.
    /// Corresponds to status event codes.
    /// <p>Native signature:
    /// <br><em>int kshieldGetStatus ( ) </em></p>
    /// </summary>
    /// <returns>one of KSHIELD_STATUS_* constants</returns>
    public int GetStatus() {
      return kshieldGetStatusDelegate();
    }
    /// <summary>
    /// Returns 1 if the station status is changed since last use.
    /// <p>Native signature:
    /// <br><em>int kshieldStatusChanged ( ) </em></p>
    /// </summary>
    /// <returns>one of KSHIELD_STATUS_* constants</returns>
    public int StatusChanged() {
      return kshieldStatusChangedDelegate();
    }
    /// <summary>
    /// Get the user authentication certificate from the connector.
    /// <p>Native signature:
    /// <br><em>uint32 kshieldRequestAuthCertificate ( const Byte * apiKey , const Byte * sessionId , uint32 certType , Byte ** certData , uint32 * certDataSize ) </em></p>
    /// </summary>
    /// <param name="cert">user's KeyShield certificate</param>
    /// <returns>0 (KSHIELD_OK) for success, otherwise 1 (KSHIELD_FAIELD)</returns>
    public int GetCertificate(out X509Certificate2 cert) {
      // The native buffer is copied but never passed to kshieldFreeMemory here. Ownership of the
      // native memory is decided by the native side.
      IntPtr bufPtr = IntPtr.Zero;
      int bufSize = 0;
      // Sends an empty apiKey and "-" as the session id, so this overload never asks for a
      // specific session.
      int retVal  = kshieldRequestAuthCertificateDelegate (
          ""
        , "-"
        , KSHIELD_CERTTYPE_USERAUTH
        , out bufPtr
        , out bufSize
      );

      cert = null;
      if (retVal == KSHIELD_OK) {
        // bufSize comes from the native call; the copy trusts that it matches the buffer length.
        byte[] array = new byte[bufSize];

        Marshal.Copy(bufPtr, array, 0, bufSize);
        // A malformed buffer makes the X509Certificate2 constructor throw instead of returning a
        // non-OK code.
        cert = new X509Certificate2(array);
      }

      return retVal;
    }

    /// <summary>
    /// Get the user authentication certificate from the connector.
    /// <p> Native signature:
    /// <br><em>Return type: uint32<br>kshieldRequestAuthCertificate(
    ///    const Byte * apiKey,<br>const Byte * sessionId,<br>uint32 certType,<br>Byte ** certData,<br>
    ///    uint32 * certDataSize) </em></p>
    /// </summary>
    /// <param name="sessionId">Optional session id in base64 format. If null or empty field is not populated.</param>
    /// <param name="certBuf">Raw DER encoded certificate bytes on success, otherwise null.</param>
    /// <returns>0 (KSHIELD_OK) for success, otherwise 1 (KSHIELD_FAIELD) for errors 
    ///  and 1001 (KSHIELD_UNAUTHENTICATED) for unauthenticated.</returns>
    public int GetCertificate(string sessionId,out byte[] certBuf) {
      IntPtr bufPtr = IntPtr.Zero;
      int bufSize = 0;
      // sessionId is sent as given, so a null value is marshalled as a null pointer.
      int retVal = kshieldRequestAuthCertificateDelegate(
          ""
        , sessionId
        , KSHIELD_CERTTYPE_USERAUTH
        , out bufPtr
        , out bufSize
      );

      // certBuf stays null on any non-OK code, so callers can test either certBuf or the return
      // value.
      certBuf = null;
      if (retVal == KSHIELD_OK) {
        certBuf = new byte[bufSize];
        Marshal.Copy(bufPtr, certBuf, 0, bufSize);
      }

      return retVal;
    }

    public KeyShieldCertInfo GetCertInfo() {
      X509Certificate2 cert = null;

      // Any non-OK native result, KSHIELD_UNAUTHENTICATED included, collapses to the shared
      // UNAUTHENTICATED instance.
      if (GetCertificate(out cert) == KSHIELD_OK) {
        X509Chain ch = null;

        if (SystemCryptoUtils.VerifyCertificate(cert, out ch)) {
          // A parse failure inside ParseCertificate sets InvalidContent, and that status stays.
          KeyShieldCertInfo retCert = SystemCryptoUtils.ParseCertificate(cert);
          if (retCert.certStatus != CertificateStatus.InvalidContent) {
            retCert.certStatus = CertificateStatus.Authenticated;
          }
          retCert.certData = cert.GetRawCertData();

          return retCert;
        } else {
          string certError = "Invalid Certificate!";

          // Builds one line per chain problem. For example, an untrusted root plus an expired leaf
          // gives "Invalid Certificate!" followed by two indented lines.
          foreach (var certStatus in ch.ChainStatus) {
            certError += "\n " + certStatus.StatusInformation;
          }

          KeyShieldCertInfo retCert = new KeyShieldCertInfo() {
            certStatus = CertificateStatus.InvalidSignature
            , certError = certError
            , certData = cert.GetRawCertData()
          };
          return retCert;
        }
      } else {
        // A shared static instance is returned here; callers must not change its fields, because
        // every later unauthenticated result would show the change.
        return KeyShieldCertInfo.UNAUTHENTICATED;
      }
    }


    /// <summary>
    /// Set function to be called when a status event arrives.
    /// <p> Native signature:
    ///<br><em>Return type: Void<br/>kshieldSetStatusCallback(uint32 statusCode)</em></p>
    /// </summary>
    /// <param name="statusCallback">callback for a status event, where parameter is status code</param> 
    public void SetStatusCallback(KeyShieldStatusCallbackFn statusCallback) {
      // The native side keeps only the function pointer. The caller must keep the delegate object
      // alive, or the garbage collector may collect it while native code can still call it.
      KeyShieldSetStatusCallbackDelegate(statusCallback);
    }

    /// <summary>
    /// Set function to be called when a logging event arrives.
    /// <p> Native signature:
    ///<br><em>Return type: Void
    ///<br> kshieldSetLoggingCallback(String logLevel,uint32 logText)</em></p>
    /// </summary>
    /// <param name="loggingCallback">callback for a logging event, where parameter is logging message</param>
    public void SetLoggingCallback(KeyShieldLoggingCallbackFn loggingCallback) {
      // The same lifetime rule applies: the managed delegate must stay referenced for as long as
      // logging callbacks may arrive.
      KeyShieldSetLoggingCallbackDelegate(loggingCallback);
    }

    /// <summary>
    /// Instatiation is hidden. Use <see cref="Instance"/> to get singleton instance.
    /// Use <see cref="IfFound"/> or <see cref="IfFoundAsync"/> for safe invocation.
    /// </summary>
    private KeyShieldClient() {
    }

    private static object syncRoot = new object();

    private static volatile KeyShieldClient instance;

    /// <summary>
    /// Designed for safe invokation.<br/>
    /// Calls provided function if KeyShield client is installed and initialized. 
    /// </summary>
    /// <param name="perform">
    /// If set it is invoked for Instance if Initialize is true.
    /// </param>
    /// <param name="onError">If set it is invoked on any error.</param>
    /// <returns>if KeyShield is installed</returns>
    public static bool IfFound(System.Action<KeyShieldClient> perform, System.Action<System.Exception> onError = null) {
      // The singleton getter can throw when the DLL is not installed. That exception, along with
      // any thrown by perform, goes to onError and the method returns false.
      try {
        KeyShieldClient client = Instance;
        if (client.Initialized) {
          perform(client);
          return true;
        }
      } catch (Exception ex) {
        if (onError != null) {
          onError(ex);
        }
      }
      return false;
    }

    /// <summary>
    /// Designed for safe invokation.<br/>
    /// Calls provided function if KeyShield client is installed and initialized. 
    /// </summary>
    /// <param name="perform">
    /// If set it is invoked for Instance if Initialize is true.
    /// </param>
    /// <param name="onError">If set it is invoked on any error.</param>
    /// <returns>if KeyShield is installed</returns>
    public static async Task<bool> IfFoundAsync(System.Func<KeyShieldClient, Task> perform, System.Action<System.Exception> onError = null) {
      // An exception thrown by the awaited task is also caught, so a failure inside perform
      // reports false even though the client was found.
      try {
        KeyShieldClient client = Instance;
        if (client.Initialized) {
          await perform(client);
          return true;
        }
      } catch (Exception ex) {
        if (onError != null) {
          onError(ex);
        }
      }
      return false;
    }

    /// <summary>
    /// Safe method to retreive KeyShield client instance.
    /// </summary>
    /// <returns>KeyShield client instance if installed, otherwise null</returns>
    public static KeyShieldClient TryGetInstance() {
      try {
        return Instance;
      } catch (Exception) {
        return null;
      }
    }

    /// <summary>
    /// KeyShield client instance.
    /// Is simpilified version of double-checked lock singleton.
    /// https://csharpindepth.com/Articles/Singleton
    /// 
    /// </summary>
    public static KeyShieldClient Instance {
      get {
        // instance is assigned only once init has returned, so no thread sees a half-initialized
        // object, and a failed init throws again on the next call.
        if (instance == null) {
          lock (syncRoot) {
            if (instance == null) {
              KeyShieldClient client = new KeyShieldClient();
              client.init();
              instance = client;
            }
          }
        }
        return instance;
      }
    }
  };
};
