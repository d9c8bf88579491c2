using CYVAREL.KeyShield;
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
    static readonly List<int> statuses = new List<int>();
    static readonly List<string> logged = new List<string>();
    static readonly KeyShieldClient.KeyShieldStatusCallbackFn onStatus = status => statuses.Add(status);
    static readonly KeyShieldClient.KeyShieldLoggingCallbackFn onLog = (level, message) => logged.Add(message);

    [Fact]
    public void GetsTheUsersCertificateFromTheStationsClient() {
      string certFile = Path.GetTempFileName();
      try {
        Environment.SetEnvironmentVariable("KSHIELD_CERT", null);
        KeyShieldClient found = null;
        Assert.True(KeyShieldClient.IfFound(client => found = client, ex => Assert.Fail("no client: " + ex.Message)));
        found.SetStatusCallback(onStatus);
        found.SetLoggingCallback(onLog);
        Assert.Equal(KeyShieldClient.KSHIELD_STATUS_DISCONNECTED, found.GetStatus());
        Assert.Same(KeyShieldCertInfo.UNAUTHENTICATED, found.GetCertInfo());
        byte[] buf;
        Assert.Equal(KeyShieldClient.KSHIELD_UNAUTHENTICATED, found.GetCertificate("session-42", out buf));
        Assert.Null(buf);

        byte[] der = TestCertificates.User().GetEncoded();
        File.WriteAllBytes(certFile, der);
        Environment.SetEnvironmentVariable("KSHIELD_CERT", certFile);
        Assert.Equal(KeyShieldClient.KSHIELD_STATUS_AUTHENTICATED, found.GetStatus());
        var info = found.GetCertInfo();
        Assert.Equal(CertificateStatus.InvalidSignature, info.certStatus);
        Assert.StartsWith("Invalid Certificate!\n ", info.certError);
        Assert.Equal(der, info.certData);

        Assert.Equal(new[] { KeyShieldClient.KSHIELD_STATUS_DISCONNECTED }, statuses);
        Assert.NotEmpty(logged);
      } finally {
        Environment.SetEnvironmentVariable("KSHIELD_CERT", null);
        File.Delete(certFile);
      }
    }
  }
}
