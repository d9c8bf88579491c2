using System;
using CYVAREL.KeyShield;

namespace KeyShieldExample {
  /// <summary>
  /// KeyShieldExample CA_CERT USER_CERT: authenticates the user's certificate against the CA.
  /// KeyShieldExample: asks the station's KeyShield client for the user's certificate.
  /// </summary>
  internal static class Program {
    static void Main(string[] args) {
      if (args.Length == 2) {
        var caCert = BouncyCastleUtils.LoadCertificate(args[0]);
        var userCert = BouncyCastleUtils.LoadCertificate(args[1]);
        Console.Write(KeyShieldUtils.Authenticate(userCert, caCert).ToString());
        return;
      }
      KeyShieldClient.IfFound(
        client => {
          Console.WriteLine("station status: " + client.GetStatus());
          Console.Write(client.GetCertInfo().ToString());
        }
        , ex => Console.WriteLine("No KeyShield client found: " + ex.Message)
      );
    }
  }
}
