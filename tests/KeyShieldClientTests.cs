/*
 * Checks how KeyShieldClient finds the station's client and reads the user's certificate, running
 * against Mono certificate stores built in a temporary config directory. The test first trusts the
 * test CA and publishes a CRL that revokes one user certificate. It then hides and restores the
 * client library to check discovery, and feeds the client one certificate after another through
 * the KSHIELD_CERT file. The status and logging callbacks record into static lists that are
 * checked at the end.
 */
using CYVAREL.KeyShield;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.X509;
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Tests {
  /// <summary>
  /// Runs KeyShieldClient on the stand-ins of kernel32 and of the station's native client API:
  /// the tests run through stubs/with-keyshield.sh, which installs them.
  /// </summary>
  public class KeyShieldClientTests {
    /// <summary>
    /// Every status value the client reports through onStatus, in order of arrival.
    /// </summary>
    static readonly List<int> statuses = new List<int>();
    static readonly List<string> logged = new List<string>();
    /// <summary>
    /// Kept in static fields so the same delegate instances are handed to the client and stay
    /// referenced for the whole test.
    /// </summary>
    static readonly KeyShieldClient.KeyShieldStatusCallbackFn onStatus = status => statuses.Add(status);
    static readonly KeyShieldClient.KeyShieldLoggingCallbackFn onLog = (level, message) => logged.Add(message);

    [Fact]
    public void GetsTheUsersCertificateFromTheStationsClient() {
      // Receives the DER bytes of whichever certificate the client should read next.
      string certFile = Path.GetTempFileName();
      // Mono's user certificate stores, here with the test CA trusted and its CRL published.
      string config = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
      string stores = Path.Combine(config, ".mono/certs");
      // The path of the client library, read from the registry so the test can move that very file
      // aside.
      string api = (string)Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\CYVAREL\KeyShield SSO Client").GetValue("api");
      try {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        // Starts with no certificate file, so the client has nothing to read until certInfo sets
        // one.
        Environment.SetEnvironmentVariable("KSHIELD_CERT", null);
        var revoked = TestCertificates.User();
        var crl = new X509V2CrlGenerator();
        crl.SetIssuerDN(TestCertificates.Ca.SubjectDN);
        crl.SetThisUpdate(DateTime.UtcNow.AddDays(-1));
        crl.SetNextUpdate(DateTime.UtcNow.AddDays(30));
        // Lists the serial of revoked, so only that certificate fails as revoked while later
        // User() certificates do not.
        crl.AddCrlEntry(revoked.SerialNumber, DateTime.UtcNow.AddDays(-1), CrlReason.KeyCompromise);
        Directory.CreateDirectory(Path.Combine(stores, "Trust"));
        Directory.CreateDirectory(Path.Combine(stores, "CA"));
        File.WriteAllBytes(Path.Combine(stores, "Trust/ca.cer"), TestCertificates.Ca.GetEncoded());
        File.WriteAllBytes(Path.Combine(stores, "CA/ca.crl"), crl.Generate(new Asn1SignatureFactory("SHA256WithRSA", TestCertificates.CaKey.Private)).GetEncoded());

        // Not installed yet: not found, and found once installed.
        File.Move(api, api + ".off");
        Exception notFound = null;
        Assert.False(KeyShieldClient.IfFound(client => { }, ex => notFound = ex));
        Assert.NotNull(notFound);
        File.Move(api + ".off", api);
        KeyShieldClient found = null;
        Assert.True(KeyShieldClient.IfFound(client => found = client, ex => Assert.Fail("no client: " + ex.Message)));
        found.SetStatusCallback(onStatus);
        found.SetLoggingCallback(onLog);
        Assert.Equal(KeyShieldClient.KSHIELD_STATUS_DISCONNECTED, found.GetStatus());
        Assert.Same(KeyShieldCertInfo.UNAUTHENTICATED, found.GetCertInfo());
        byte[] buf;
        // While unauthenticated, GetCertificate returns the unauthenticated code and leaves the
        // buffer null.
        Assert.Equal(KeyShieldClient.KSHIELD_UNAUTHENTICATED, found.GetCertificate("session-42", out buf));
        Assert.Null(buf);

        // Each call writes a certificate to certFile and points KSHIELD_CERT at it before asking
        // the client, so one client instance sees each certificate in turn.
        Func<X509Certificate, KeyShieldCertInfo> certInfo = cert => {
          File.WriteAllBytes(certFile, cert.GetEncoded());
          Environment.SetEnvironmentVariable("KSHIELD_CERT", certFile);
          return found.GetCertInfo();
        };
        var user = TestCertificates.User();
        var info = certInfo(user);
        KeyShieldTests.AssertIdentity(info);
        Assert.Equal(user.GetEncoded(), info.certData);
        Assert.Equal(KeyShieldClient.KSHIELD_STATUS_AUTHENTICATED, found.GetStatus());
        Assert.Equal(CertificateStatus.InvalidContent, certInfo(TestCertificates.User(json: "{}")).certStatus);
        // The error text is a fixed prefix followed by the revocation reason found through the
        // CRL.
        Assert.Equal("Invalid Certificate!\n Revoked", certInfo(revoked).certError);
        var foreign = TestCertificates.User(TestCertificates.OtherCaKey);
        info = certInfo(foreign);
        Assert.Equal(CertificateStatus.InvalidSignature, info.certStatus);
        Assert.StartsWith("Invalid Certificate!\n ", info.certError);
        // A certificate that fails verification still has its raw bytes returned.
        Assert.Equal(foreign.GetEncoded(), info.certData);

        // Across all the steps above, the status callback fired exactly once, with DISCONNECTED.
        Assert.Equal(new[] { KeyShieldClient.KSHIELD_STATUS_DISCONNECTED }, statuses);
        Assert.NotEmpty(logged);
      } finally {
        // Clears both variables so no later test inherits this test's stores or certificate file.
        Environment.SetEnvironmentVariable("KSHIELD_CERT", null);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        File.Delete(certFile);
        Directory.Delete(config, true);
      }
    }
  }
}
