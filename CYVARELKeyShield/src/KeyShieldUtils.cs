using Org.BouncyCastle.X509;
using System;
namespace CYVAREL.KeyShield {
  public static class KeyShieldUtils {
    /// <summary>
    /// Verify third party user's certificate using  KeyShield's CA certificate and parse attributes
    /// from certificate.
    /// </summary>
    /// <param name="userAuthCert">The X509 <b>Authentication Certificate</b> of the end-user. 
    /// The authentication certificate is a certificate exposed only by the Connector to applications (such as browsers).</param>
    /// <param name="apiCert">CA certificate</param>
    /// <returns>Certificate info or error</returns>
    public static KeyShieldCertInfo Authenticate(X509Certificate userAuthCert, X509Certificate apiCert) {
      KeyShieldCertInfo retCert;
      try {
        // Its return value is ignored; failure is signalled only through VerificationException.
        BouncyCastleUtils.VerifyCertificate(userAuthCert, apiCert);
        retCert = BouncyCastleUtils.ParseCertificate(userAuthCert);

        // InvalidContent set by ParseCertificate stays, so a parse failure is not authenticated.
        if (retCert.certStatus != CertificateStatus.InvalidContent) {
          retCert.certStatus = CertificateStatus.Authenticated;
        }
      } catch (CYVAREL.KeyShield.Exceptions.VerificationException e) {
        retCert = new KeyShieldCertInfo() {
          certStatus = CertificateStatus.InvalidSignature
          , certException = e
          , certError = e.Message
        };
      } catch (Exception e) {
        retCert = new KeyShieldCertInfo() {
          certStatus = CertificateStatus.InvalidContent
          , certException = e
          , certError = e.Message
        };
      }
      return retCert;
    }

    /// <summary>
    /// Authenticate user's certificate
    /// </summary>
    /// <param name="authCertBase64">Base64 encoded x509Certificate the KeyShield client gets.</param>
    /// <param name="apiCert">CA certificate</param>
    /// <returns>Certificate info or error</returns>
    public static KeyShieldCertInfo Authenticate(string authCertBase64, X509Certificate apiCert) {
      try {
        // Bad Base64 text throws FormatException here and is reported as InvalidContent, not
        // InvalidSignature.
        var authCert = BouncyCastleUtils.ReadCertificate(authCertBase64);
        return Authenticate(authCert, apiCert);
      } catch (Exception ex) {
        return new KeyShieldCertInfo() {
          certStatus = CertificateStatus.InvalidContent
         , certException = ex
         , certError = ex.Message
        };
      }
    }
  }
}
