namespace CYVAREL.KeyShield {
  /// <summary>
  /// Enumerable of possible CertInfo status
  /// </summary>
  public enum CertificateStatus {
    Authenticated     // Certificate is valid
    , InvalidSignature // Certificate contains invalid signature
    , InvalidContent   // Certificate content is invalid
    , Unauthenticated  // Cannot get certificate
  }

  /// <summary>
  /// KeyShield result class
  /// </summary>
  public class KeyShieldCertInfo {
    /// <summary>
    /// Unauthenticated connection
    /// </summary>
    public static readonly KeyShieldCertInfo UNAUTHENTICATED = new KeyShieldCertInfo();

    /// <summary>
    /// Authentication status
    /// </summary>
    public CertificateStatus certStatus = CertificateStatus.Unauthenticated;

    /// <summary>
    /// Error
    /// </summary>
    public string certError = null;

    /// <summary>
    /// Exception if invalid content or parsing error
    /// </summary>
    public System.Exception certException = null;

    /// <summary>
    /// Whether a hardware token is present, from the KeyShield Private Extension
    /// </summary>
    public bool hwTokenPresent = false;

    /// <summary>
    /// CN component from the ALT.Subject Name
    /// </summary>
    public string cn = null;

    /// <summary>
    /// FDN component from the ALT.Subject Name
    /// </summary>
    public string fdn = null;

    /// <summary>
    /// LDAP protocol 'mail' field from the ALT.Subject Name
    /// </summary>
    public string mail = null;

    /// <summary>
    /// The certificate ALT.subjectName in guid form [UUID:]
    /// </summary>
    public string guid = null;

    /// <summary>
    /// IP Address as returned by the KeyShield
    /// </summary>
    public string ipAddress = null;

    /// <summary>
    ///   The connector number of the KeyShield station
    /// </summary>
    public string connectorId = null;

    /// <summary>
    /// The station authentication (c) containing the certificate information such as Encryption Key, Token Type, etc.
    /// </summary>
    public string stationKey = null;

    /// <summary>
    /// OS username of KeyShield active session
    /// </summary>
    public string userId1 = null;

    /// <summary>
    /// AD/LDAP username of KeyShield active session
    /// </summary>
    public string userId2 = null;

    /// <summary>
    /// Generic value of KeyShield active session
    /// </summary>
    public string userId3 = null;

    /// <summary>
    /// Generic JSON value from KeyShield PrivateExtension
    /// <p>
    /// Track1: "1110=ePassport" <br/>
    /// Track2: "2017=ePassport" <br/>
    /// Bio1: "15=..." <br/>
    /// CertBio1: "15=..." <br/>
    /// MC1-ID: "MC-ID,o=GOV.CYVAREL" <br/>
    /// MC1-Attribute: "150=member_of_groupC" <br/>
    /// </p>
    /// </summary>
    public string json = null;

    /// <summary>
    /// SessionId from KeyShield OID to link with on-prem MC data
    /// </summary>
    public string sessionId = null;

    /// <summary>
    /// Raw DER encoded certificate bytes if and only if certStatus is CertificateStatus.Authenticated. Otherwise null.
    /// </summary>
    public byte[] certData;

    /// <summary>
    /// Invoke action if user has been authenticated
    /// </summary>
    public KeyShieldCertInfo Authenticated(System.Action<KeyShieldCertInfo> onAuthenticated) {
      // Runs the callback synchronously and returns this instance, so a call can be chained
      // straight into Else.
      if (certStatus == CertificateStatus.Authenticated) {
        onAuthenticated(this);
      }
      return this;
    }

    /// <summary>
    /// Invoke action if user has not been authenticated
    /// </summary>
    public void Else(System.Action<KeyShieldCertInfo> onNotAuthenticated) {
      // Runs for InvalidSignature and InvalidContent as well as Unauthenticated; any status other
      // than Authenticated counts as not authenticated.
      if (certStatus != CertificateStatus.Authenticated) {
        onNotAuthenticated(this);
      }
    }

    /// <summary>
    /// Return diagnostic string of the object.
    /// </summary>
    public override string ToString() {
      System.Text.StringBuilder sb = new System.Text.StringBuilder();

      // The status line is always written, even for the shared UNAUTHENTICATED instance.
      sb.Append("status: " + certStatus.ToString() + "\r\n");

      // Identity fields are printed only on success. For a failed certificate they may be partly
      // filled or null, so they are left out.
      if (certStatus == CertificateStatus.Authenticated) {// Success!
        sb.Append("cn: " + cn + "\r\n");
        sb.Append("fdn: " + fdn + "\r\n");
        sb.Append("mail: " + mail + "\r\n");
        sb.Append("guid: " + guid + "\r\n");
        sb.Append("ipAddress: " + ipAddress + "\r\n");
        sb.Append("connectorId: " + connectorId + "\r\n");
        sb.Append("stationKey: " + stationKey + "\r\n");
        sb.Append("hwTokenPresent: " + hwTokenPresent.ToString() + "\r\n");
        // The optional session values are added only when present. Null means the key was missing
        // from the extension JSON, which is different from an empty value.
        if (userId1 != null) sb.Append("userId1: " + userId1 + "\r\n");
        if (userId2 != null) sb.Append("userId2: " + userId2 + "\r\n");
        if (userId3 != null) sb.Append("userId3: " + userId3 + "\r\n");
        if (json != null) sb.Append("json: " + json + "\r\n");
      } else if (certStatus != CertificateStatus.Unauthenticated) {
        sb.Append("error: " + certError + "\r\n");
      }
      return sb.ToString();
    }
  }//end of KeyShieldCertInfo
}
