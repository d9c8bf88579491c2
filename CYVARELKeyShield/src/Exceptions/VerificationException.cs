using System;

namespace CYVAREL.KeyShield.Exceptions {
  /// <summary>
  /// Thrown when a certificate cannot be verified against the CA certificate.
  /// </summary>
  public class VerificationException : Exception {
    public VerificationException(string message, Exception innerException) : base(message, innerException) {
    }
  }
}
