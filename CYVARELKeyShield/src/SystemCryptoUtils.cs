using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace CYVAREL.KeyShield {
  //https://docs.microsoft.com/en-us/dotnet/api/system.security.cryptography.asn1.derencodedcmssigneddata?view=netframework-4.5.2

  //BC alternative:
  //https://github.com/bcgit/bc-csharp/blob/master/crypto/src/cms/SignedData.cs
  //https://github.com/bcgit/bc-csharp/blob/master/crypto/src/examples/CertInfo.cs
  public static class SystemCryptoUtils {
    /// <summary>
    /// Verifies X509 certificate
    /// </summary>
    /// <param name="cert">Certificate to verify</param>
    /// <returns>true if verification succeeded</returns>
    public static bool VerifyCertificate(X509Certificate2 cert, out X509Chain ch) {
      ch = new X509Chain();
      // Revocation is checked against the CA's CRL. Trust comes from the machine's certificate
      // stores, not from a given CA as in BouncyCastleUtils.
      ch.ChainPolicy.RevocationMode = X509RevocationMode.Online;
      ch.Build(cert);
      // Any other chain status entry, even a non-fatal one, counts as failure; revocation that
      // could not be checked (no CRL to be had) does not.
      return Array.TrueForAll(ch.ChainStatus, s => (s.Status & ~(X509ChainStatusFlags.RevocationStatusUnknown | X509ChainStatusFlags.OfflineRevocation)) == 0);
    }

    /// <summary>
    /// Parse X509 cerificate from DER encoded file.
    /// </summary>
    public static KeyShieldCertInfo ParseCertificate(X509Certificate2 cert) {
      return BouncyCastleUtils.ParseCertificate(BouncyCastleUtils.ReadCertificate(cert.GetRawCertData()));
    }

    /// <summary>
    /// Decodes and prints out DER encoded X509 certificate validity info.
    /// </summary>
    /// <param name="certData">Raw X509 certificate</param>
    /// <returns>Message about certificate's validity</returns>
    public static string FormatDiagnosticCertificateInfo(byte[] certData) {
      var sb = new StringBuilder(1000);
      sb.Append("\r\n -- Authentication Certificate Info -- \r\n");
      try {
        var cert = new X509Certificate2(certData);
        sb.Append("Issuer:      " + cert.Issuer + "\r\n");

        var now = System.DateTime.Now;
        // The current time is printed before, between or after the validity bounds, so its
        // position shows where now falls. At exactly NotBefore it comes first.
        if (now.CompareTo(cert.NotBefore) <= 0) {
          sb.Append("Current time:" + now.ToString("G") + "\r\n");
        }

        sb.Append("Not before:  " + cert.NotBefore.ToString("G") + " " + cert.NotBefore.Subtract(now).ToString() + "\r\n");

        if (now.CompareTo(cert.NotBefore) > 0 && now.CompareTo(cert.NotAfter) < 0) {
          sb.Append("Current time:" + now.ToString("G") + "\r\n");
        }

        var remainingTime = cert.NotAfter.Subtract(now);
        sb.Append(
          "Not after:   " + cert.NotAfter.ToString("G") + " "
        + (remainingTime.TotalSeconds > 0 ? "+" : "")
        + remainingTime.ToString()
        + "\r\n");

        if (now.CompareTo(cert.NotAfter) >= 0) {
          sb.Append("Current time:" + now.ToString("G") + "\r\n");
        }
      } catch (System.Security.Cryptography.CryptographicException exc) {
        sb.Append("Error! Failed to parse X509 certificate:\n");
        sb.Append(exc.ToString() + "\n");
      }

      return sb.ToString();
    }
  }
}
