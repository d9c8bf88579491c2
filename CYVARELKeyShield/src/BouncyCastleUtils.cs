/*
 * Checks that a certificate chains to a given trust anchor through BouncyCastle PKIX path
 * building, reads certificates from bytes, base64, files and P7B or PEM chain files, and copies
 * fields from the subject alternative names and two private extensions into a KeyShieldCertInfo.
 * ParseCertificate runs three parsers in a fixed order (alternative names, KeyShield extension,
 * session id) on one shared result object. Each parser wraps its decoding errors as
 * CertificateParsingException, which ParseCertificate turns into an InvalidContent status.
 * ParseCertificate never sets Authenticated; callers do that after verification.
 */
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Pkix;
using Org.BouncyCastle.Security.Certificates;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using CYVAREL.KeyShield.Exceptions;

namespace CYVAREL.KeyShield {
  public static class BouncyCastleUtils {

    //Directory String Specific DS OIDs 
    public const string DS_OID_CN = "2.5.4.3";        //Distinguished name: CN: (Real name/internal identifier)
    /// <summary>
    /// The CN, FDN, UID and UUID OIDs are matched against otherName entries in ParseGeneralName;
    /// DS_SESSION_ID and the KS extension OID name whole certificate extensions.
    /// </summary>
    public const string DS_OID_FDN = "2.5.4.49";       //Distinguished name: FDN
    public const string DS_OID_UID = "2.5.4.45";       //Distinguished name: UID (external Mail id)
    public const string DS_OID_UUID = "1.3.6.1.1.16.1"; //DS_OID_UUID
    public const string DS_SESSION_ID = "1.3.6.1.4.1.46993.2.2"; //DS_SESSION_ID
    public const string DS_OID_ROLE = "2.5.4.72";      //for CYVAREL; as string; inkl brackets; currently unused!

                                                       //Non-Directory String  Specific DS OIDs
    public const string PRIVATE_ENTERPRISE_CYVAREL_OID_KS_EXTENSION = "1.3.6.1.4.1.46993.2.1";

    /// <summary>
    /// Verify certificate using root certificate.
    /// </summary>
    /// <exception cref="VerificationException">if verification fails.</exception>
    public static bool VerifyCertificate(X509Certificate certToVerify, X509Certificate apiCert) {
      // Null arguments are rejected before the try block, so they surface as ArgumentNullException
      // rather than VerificationException.
      if (certToVerify == null) {
        throw new ArgumentNullException(nameof(certToVerify));
      }

      if (apiCert == null) {
        throw new ArgumentNullException(nameof(apiCert));
      }

      try {
        PkixCertPathBuilder builder = new PkixCertPathBuilder();

        /* Trust anchors */
        var trust = new Org.BouncyCastle.Utilities.Collections.HashSet();
        // apiCert is the only trust anchor.
        trust.Add(new TrustAnchor(apiCert, null));

        /* random cert which to verify */
        X509CertStoreSelector targetConstraints = new X509CertStoreSelector();
        targetConstraints.Certificate = certToVerify;

        List<X509Certificate> store = new List<X509Certificate>();
        // The store holds only the target, with no intermediates, so a path forms only when
        // apiCert directly issued certToVerify.
        store.Add(targetConstraints.Certificate);

        PkixBuilderParameters param = new PkixBuilderParameters(trust, targetConstraints);
        // Revocation is not checked, so no CRLs are needed.
        param.IsRevocationEnabled = false;
        param.AddStore(X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(store)));

        // The built path is discarded; success is signalled only by Build not throwing.
        builder.Build(param);

      } catch (Exception ex) {
        // Every failure, including one from Build, is reported as VerificationException, so the
        // method either returns true or throws.
        throw new VerificationException(BouncyCastleUtils.RootExceptionMessage(ex), ex);
      }

      return true;
    }

    /// <summary>
    /// Returns deepest exception's message.
    /// </summary>
    /// <param name="e">Exception to evaluate</param>
    /// <returns>Root exception's message</returns>
    public static string RootExceptionMessage(Exception e) {
      // Follows InnerException to the innermost one; for a VerificationException wrapping A
      // wrapping B, B's message is returned. A null e throws NullReferenceException.
      for (; e.InnerException != null; ) { e = e.InnerException; }
      return e.Message;
    }

    /// <summary>
    /// Parse X509 cerificate from DER encoded OR PEM encoded file.
    /// </summary>
    public static X509Certificate ReadCertificate(byte[] certData) {
      return new X509CertificateParser().ReadCertificate(certData);
    }

    public static X509Certificate ReadCertificate(string certBase64) {
      // Convert.FromBase64String throws FormatException on malformed input before any parsing.
      return ReadCertificate(Convert.FromBase64String(certBase64));
    }

    public static X509Certificate LoadCertificate(string certFile) {
      return ReadCertificate(File.ReadAllBytes(certFile));
    }

    /// <summary>
    /// Extracts public key, CN, FDN, UUID, mail and KeyShield specific extentions from the given X509 certificate. 
    /// </summary>
    /// <exception cref="CertificateParsingException">if error</exception>
    public static KeyShieldCertInfo ParseCertificate(X509Certificate cert) {
      KeyShieldCertInfo retVal = new KeyShieldCertInfo();

      try {
        // A failure in one parser skips the ones after it, but fields already set stay on the
        // result.
        ParseSubjectAlternativeNames(cert, retVal);
        ParseKSPrivateExtension(cert, retVal);
        ParseSessionId(cert, retVal);
      } catch (CertificateParsingException e) {
        retVal.certStatus = CertificateStatus.InvalidContent;
        retVal.certError = e.Message;
        retVal.certException = e;
      }
      return retVal;
    }

    /// <summary>
    /// Extract certificate chain from .p7b (if exists) OR .pem file
    /// </summary>
    /// <param name="file">file to load</param>
    public static X509CertificateEntry[] LoadCertificateChain(string file) {
      // Any P7B parse failure, not only a format mismatch, falls back to PEM; an error there
      // propagates to the caller.
      try {
        return ParseP7BChain(file);
      } catch (Exception) {
        return ParsePemChain(file);
      }
    }

    private static X509CertificateEntry[] ParseP7BChain(string file) {
      List<X509CertificateEntry> certList = new List<X509CertificateEntry>();
      CmsSignedData cs = new CmsSignedData(File.ReadAllBytes(file));

      X509CertificateParser parser = new X509CertificateParser();
      // Certificates are read from the re-encoded signed-data ContentInfo; other entries are
      // skipped.
      var entities = parser.ReadCertificates(cs.ContentInfo.GetDerEncoded());
      foreach (var e in entities) {
        if (e is X509Certificate) {
          certList.Add(new X509CertificateEntry((X509Certificate)e));
        }
      }
      return certList.ToArray();
    }

    private static X509CertificateEntry[] ParsePemChain(string file) {
      List<X509CertificateEntry> certList = new List<X509CertificateEntry>();
      using (StreamReader reader = File.OpenText(file)) {
        PemReader pr = new PemReader(reader);
        object e;
        // ReadObject returns null at end of input; keys and other PEM objects are skipped, so a
        // file with no certificates yields an empty array.
        while ((e = pr.ReadObject()) != null) {
          if (e is X509Certificate) {
            certList.Add(new X509CertificateEntry((X509Certificate)e));
          }
        }
      }
      return certList.ToArray();
    }

    private static void ParseKSPrivateExtension(X509Certificate cert, KeyShieldCertInfo certInfo) {
      Asn1OctetString obj = cert.GetExtensionValue(new DerObjectIdentifier(PRIVATE_ENTERPRISE_CYVAREL_OID_KS_EXTENSION));

      if (obj != null) {
        try {
          // The extension value is itself a DER OCTET STRING holding the JSON bytes, hence the
          // second unwrap; the bytes are decoded with the process default encoding.
          string json = Encoding.Default.GetString(Asn1OctetString.GetInstance(Asn1Object.FromByteArray(obj.GetOctets())).GetOctets());

          var ob = Newtonsoft.Json.JsonConvert.DeserializeObject<IDictionary<string, string>>(json);

          // json is stored before the required fields are read, so it stays set even if they fail.
          certInfo.json = json;
          // stationKey and hwTokenPresent are required; a missing key throws and is wrapped.
          // bool.Parse accepts only true or false, in any case, so "1" fails.
          certInfo.stationKey = ob["stationKey"].ToString();
          certInfo.hwTokenPresent = bool.Parse(ob["hwTokenPresent"].ToString());
          certInfo.userId1 = GetOptionalString(ob, "userId1");
          certInfo.userId2 = GetOptionalString(ob, "userId2");
          certInfo.userId3 = GetOptionalString(ob, "userId3");
        } catch (Exception e) {
          throw new CertificateParsingException("Error parsing certificate KeyShield Private Extension: " + e.Message);
        }
      }
    }

    private static void ParseSessionId(X509Certificate cert, KeyShieldCertInfo certInfo) {
      Asn1OctetString obj = cert.GetExtensionValue(new DerObjectIdentifier(DS_SESSION_ID));

      if (obj != null) {
        try {
          // The value must be a DER UTF8String; any other string type throws and is wrapped.
          certInfo.sessionId =
          DerUtf8String.GetInstance(
            Asn1Object.FromByteArray(obj.GetOctets())).GetString();
        } catch (Exception e) {
          throw new CertificateParsingException("Error parsing certificate Session ID: " + e.Message);
        }
      }
    }

    private static string GetOptionalString(IDictionary<string, string> obj, string key) {
      string objFound;
      // Both an absent key and an explicit null value give null.
      if (obj.TryGetValue(key, out objFound) && objFound != null) {
        return objFound;
      } else {
        return null;
      }
    }

    private static void ParseSubjectAlternativeNames(X509Certificate cert, KeyShieldCertInfo ret) {
      Asn1OctetString obj = cert.GetExtensionValue(X509Extensions.SubjectAlternativeName);
      if (obj != null) {
        try {
          // Each entry is cast to DerTaggedObject; an element of another type throws
          // InvalidCastException, which is wrapped.
          foreach (DerTaggedObject dtag in Asn1Sequence.GetInstance(Asn1Object.FromByteArray(obj.GetOctets()))) {
            ParseGeneralName(ret, dtag);
          }
        } catch (Exception e) {
          // Only the message is kept; the original exception is not attached.
          throw new CertificateParsingException(e.Message);
        }
      }
    }

    private static void ParseGeneralName(KeyShieldCertInfo ret, DerTaggedObject dtag) {
      GeneralName genName = GeneralName.GetInstance(dtag);

      // Other general-name kinds, such as DNS names or URIs, are ignored.
      switch (genName.TagNo) {
        case GeneralName.OtherName:
          // An otherName entry: a two-element sequence of an OID and a [0]-tagged UTF8String.
          // Unknown OIDs are ignored.
          Asn1Sequence sq = (Asn1Sequence)genName.Name;
          string objId = sq[0].ToString();
          string value = DerUtf8String.GetInstance(Asn1TaggedObject.GetInstance(sq[1]), false).GetString();

          // When several entries carry the same OID, the last one overwrites the earlier values.
          switch (objId) {
            case BouncyCastleUtils.DS_OID_CN:
              ret.cn = value;
              break;

            case BouncyCastleUtils.DS_OID_FDN:
              ret.fdn = value;
              break;

            case BouncyCastleUtils.DS_OID_UID:
              ret.connectorId = value;
              break;

            case BouncyCastleUtils.DS_OID_UUID:
              ret.guid = value;
              break;
          }

          break;

        case GeneralName.Rfc822Name:
          // Only the last rfc822Name entry is kept.
          ret.mail = DerIA5String.GetInstance(dtag, false).GetString();
          break;

        case GeneralName.IPAddress:
          ret.ipAddress = new IPAddress(Asn1OctetString.GetInstance(genName.Name).GetOctets()).ToString();
          break;
      }
    }
  }
}
