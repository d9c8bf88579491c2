/*
 * Builds RSA test certificates with BouncyCastle and checks the KeyShield library against them.
 * TestCertificates creates one self-signed CA and user certificates that carry the identity in a
 * subject alternative name, a JSON private extension and a session id extension. KeyShieldTests
 * runs KeyShieldUtils.Authenticate on these certificates, with good and bad signatures and
 * content. It also checks the result's actions and ToString output, loading certificates from DER,
 * PEM and PKCS#7 files, and the diagnostic text for raw bytes. AssertIdentity holds the identity
 * every valid user certificate must yield and is shared with KeyShieldClientTests.
 */
using CYVAREL.KeyShield;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using System;
using System.IO;
using System.Text;
using Xunit;

namespace Tests {
  /// <summary>
  /// Certificates made with BouncyCastle as the tests need them: a CA, another CA and the users
  /// they issue, with the identity that KeyShield puts in an authentication certificate.
  /// </summary>
  public static class TestCertificates {
    /// <summary>
    /// AssertIdentity expects these fields as stationKey "ST-9", hwTokenPresent true and userId2
    /// "bob.m". userId1 stays null because the JSON has no such field.
    /// </summary>
    public const string Json = "{\"stationKey\":\"ST-9\",\"hwTokenPresent\":\"true\",\"userId2\":\"bob.m\"}";
    /// <summary>
    /// Both key pairs are generated once, when the class is first used, and are shared by every
    /// certificate issued in the test run.
    /// </summary>
    public static readonly AsymmetricCipherKeyPair CaKey = NewKey(), OtherCaKey = NewKey();
    /// <summary>
    /// Subject and issuer are the same and CaKey both holds and signs it, so the certificate is
    /// self-signed. The null JSON makes Issue mark it as a CA instead of adding user identity
    /// extensions.
    /// </summary>
    public static readonly X509Certificate Ca = Issue("CN=Test CA", CaKey, "CN=Test CA", CaKey, null);

    static AsymmetricCipherKeyPair NewKey() {
      var generator = new RsaKeyPairGenerator();
      generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
      return generator.GenerateKeyPair();
    }

    /// <summary>
    /// Encodes an otherName entry as a sequence of the OID and an explicitly tagged [0] UTF-8
    /// string.
    /// </summary>
    static GeneralName OtherName(string oid, string value) {
      return new GeneralName(GeneralName.OtherName, new DerSequence(new DerObjectIdentifier(oid), new DerTaggedObject(true, 0, new DerUtf8String(value))));
    }

    /// <summary>
    /// The signer picks the issuer name. User() gets "CN=Test CA" and is signed with CaKey.
    /// User(OtherCaKey) gets "CN=Other CA" and is signed with OtherCaKey, so it fails verification
    /// against Ca. Passing json replaces only the private extension's content.
    /// </summary>
    public static X509Certificate User(AsymmetricCipherKeyPair issuerKey = null, string json = Json) {
      return Issue("CN=bob", OtherCaKey, issuerKey == OtherCaKey ? "CN=Other CA" : "CN=Test CA", issuerKey ?? CaKey, json);
    }

    static X509Certificate Issue(string subject, AsymmetricCipherKeyPair key, string issuer, AsymmetricCipherKeyPair issuerKey, string json) {
      var g = new X509V3CertificateGenerator();
      // The serial comes from the local clock's ticks, so certificates issued at different moments
      // get different serials, which is what the CRL in KeyShieldClientTests relies on.
      g.SetSerialNumber(BigInteger.ValueOf(DateTime.Now.Ticks));
      g.SetSubjectDN(new X509Name(subject));
      g.SetIssuerDN(new X509Name(issuer));
      // Valid from a day ago to thirty days ahead, so the certificates are valid whenever the
      // tests run.
      g.SetNotBefore(DateTime.UtcNow.AddDays(-1));
      g.SetNotAfter(DateTime.UtcNow.AddDays(30));
      g.SetPublicKey(key.Public);
      // Only the CA takes this branch. Its basic constraints are marked critical and allow it to
      // act as a CA.
      if (json == null) {
        g.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
      } else {
        // Non-critical SAN whose entries AssertIdentity expects as cn, fdn, connectorId, guid,
        // mail and ipAddress, in that order.
        g.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(new[] {
          OtherName("2.5.4.3", "bob")
          , OtherName("2.5.4.49", "cn=bob,ou=users,o=example")
          , OtherName("2.5.4.45", "connector-7")
          , OtherName("1.3.6.1.1.16.1", "6f1c1a2e-3b4d-4e5f-8a9b-0c1d2e3f4a5b")
          , new GeneralName(GeneralName.Rfc822Name, "bob@example.com")
          , new GeneralName(GeneralName.IPAddress, "192.0.2.10")
        }));
        // The JSON is stored as raw UTF-8 bytes inside an octet string. Authentication turns it
        // into the station and user id fields and keeps the text as info.json.
        g.AddExtension(BouncyCastleUtils.PRIVATE_ENTERPRISE_CYVAREL_OID_KS_EXTENSION, false, new DerOctetString(Encoding.UTF8.GetBytes(json)));
        // Becomes info.sessionId, and is also the session id KeyShieldClientTests passes to
        // GetCertificate.
        g.AddExtension(BouncyCastleUtils.DS_SESSION_ID, false, new DerUtf8String("session-42"));
      }
      // The issuer's private key signs with SHA-256 and RSA, and that signature is what
      // verification against Ca decides on.
      return g.Generate(new Asn1SignatureFactory("SHA256WithRSA", issuerKey.Private));
    }
  }

  public class KeyShieldTests {
    /// <summary>
    /// The full identity of an authenticated User() certificate with the default JSON, with no
    /// error set.
    /// </summary>
    internal static void AssertIdentity(KeyShieldCertInfo info) {
      Assert.Equal(CertificateStatus.Authenticated, info.certStatus);
      Assert.Null(info.certError);
      Assert.Equal("bob", info.cn);
      Assert.Equal("cn=bob,ou=users,o=example", info.fdn);
      Assert.Equal("connector-7", info.connectorId);
      Assert.Equal("6f1c1a2e-3b4d-4e5f-8a9b-0c1d2e3f4a5b", info.guid);
      Assert.Equal("bob@example.com", info.mail);
      Assert.Equal("192.0.2.10", info.ipAddress);
      Assert.Equal("ST-9", info.stationKey);
      Assert.True(info.hwTokenPresent);
      Assert.Null(info.userId1);
      Assert.Equal("bob.m", info.userId2);
      Assert.Equal(TestCertificates.Json, info.json);
      Assert.Equal("session-42", info.sessionId);
    }

    [Fact]
    public void AuthenticatesAUserOfTheCaAndReadsTheIdentity() {
      var user = TestCertificates.User();
      AssertIdentity(KeyShieldUtils.Authenticate(user, TestCertificates.Ca));
      // The string overload takes the Base64 of the DER bytes and gives the same result as the
      // certificate overload.
      AssertIdentity(KeyShieldUtils.Authenticate(Convert.ToBase64String(user.GetEncoded()), TestCertificates.Ca));
    }

    [Fact]
    public void ReportsWhyAUserIsNotAuthenticated() {
      // A certificate signed by the other CA is reported as an invalid signature with an error
      // that mentions the issuer, not thrown.
      var foreign = KeyShieldUtils.Authenticate(TestCertificates.User(TestCertificates.OtherCaKey), TestCertificates.Ca);
      Assert.Equal(CertificateStatus.InvalidSignature, foreign.certStatus);
      Assert.Contains("issuer", foreign.certError);

      // Input that is not Base64 comes back as invalid content with an error message, not as an
      // exception.
      var garbled = KeyShieldUtils.Authenticate("not base64!", TestCertificates.Ca);
      Assert.Equal(CertificateStatus.InvalidContent, garbled.certStatus);
      Assert.NotNull(garbled.certError);

      // JSON without stationKey fails as invalid content naming the private extension. The SAN
      // identity is still read, so cn stays "bob".
      var noStationKey = KeyShieldUtils.Authenticate(TestCertificates.User(json: "{\"hwTokenPresent\":\"false\"}"), TestCertificates.Ca);
      Assert.Equal(CertificateStatus.InvalidContent, noStationKey.certStatus);
      Assert.Contains("KeyShield Private Extension", noStationKey.certError);
      Assert.Equal("bob", noStationKey.cn);
    }

    [Fact]
    public void RunsTheActionThatFitsTheResultAndDescribesIt() {
      string seen = "";
      var user = KeyShieldUtils.Authenticate(TestCertificates.User(), TestCertificates.Ca);
      // Authenticated runs only for an authenticated result and Else only for the rest. Here
      // "authenticated " is appended, and the Else action does not run.
      user.Authenticated(info => seen += "authenticated ").Else(info => seen += "else ");
      var foreign = KeyShieldUtils.Authenticate(TestCertificates.User(TestCertificates.OtherCaKey), TestCertificates.Ca);
      foreign.Authenticated(info => seen += "authenticated ").Else(info => seen += "else");
      // The two calls add exactly one piece each, proving that neither result ran both actions.
      Assert.Equal("authenticated else", seen);
      // A failed result prints only its status and error lines, each ended by CRLF.
      Assert.Equal("status: InvalidSignature\r\nerror: " + foreign.certError + "\r\n", foreign.ToString());
      Assert.Contains("\r\nconnectorId: connector-7\r\n", user.ToString());
    }

    /// <summary>
    /// Writes each certificate as its own PEM block, in the order given, into one string.
    /// </summary>
    static string Pem(params X509Certificate[] certs) {
      var text = new StringWriter();
      var writer = new PemWriter(text);
      foreach (var cert in certs) {
        writer.WriteObject(cert);
      }
      return text.ToString();
    }

    [Fact]
    public void LoadsCertificatesAndChainsFromFiles() {
      var user = TestCertificates.User();
      string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
      Directory.CreateDirectory(dir);
      try {
        File.WriteAllBytes(Path.Combine(dir, "user.cer"), user.GetEncoded());
        File.WriteAllText(Path.Combine(dir, "user.pem"), Pem(user));
        File.WriteAllText(Path.Combine(dir, "chain.pem"), Pem(user, TestCertificates.Ca));
        // A certs-only PKCS#7 file: CMS signed data with no signers, empty content and the two
        // certificates.
        var certsOnly = new CmsSignedDataGenerator();
        certsOnly.AddCertificates(X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(new[] { user, TestCertificates.Ca })));
        File.WriteAllBytes(Path.Combine(dir, "chain.p7b"), certsOnly.Generate(new CmsProcessableByteArray(new byte[0])).GetEncoded());

        Assert.Equal(user, BouncyCastleUtils.LoadCertificate(Path.Combine(dir, "user.cer")));
        Assert.Equal(user, BouncyCastleUtils.LoadCertificate(Path.Combine(dir, "user.pem")));
        // Both chain formats must give the entries in file order, user first and CA second.
        foreach (var chain in new[] { "chain.p7b", "chain.pem" }) {
          var entries = BouncyCastleUtils.LoadCertificateChain(Path.Combine(dir, chain));
          Assert.Equal(new[] { user, TestCertificates.Ca }, Array.ConvertAll(entries, entry => entry.Certificate));
        }
      } finally {
        Directory.Delete(dir, true);
      }
    }

    [Fact]
    public void DiagnosesTheValidityOfCertificateBytes() {
      // The diagnostic text for valid DER lists the issuer, the validity bounds and the current
      // time. The pattern requires the "Not after" value to be followed by a space and a plus
      // sign.
      string info = SystemCryptoUtils.FormatDiagnosticCertificateInfo(TestCertificates.User().GetEncoded());
      Assert.Matches("Issuer: +CN=Test CA\r\nNot before: .*\r\nCurrent time:.*\r\nNot after: +.* \\+", info);
      // Bytes that are not a certificate produce an error line in the text instead of an
      // exception.
      Assert.Contains("Error! Failed to parse X509 certificate", SystemCryptoUtils.FormatDiagnosticCertificateInfo(new byte[] { 1, 2, 3 }));
    }
  }
}
