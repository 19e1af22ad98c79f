namespace nsoftware.@async.SecurePDF{
  /// <summary>
  /// Proxy authentication schemes.
  /// </summary>
  public enum ProxyAuthSchemes {
    /// <summary>
    /// Zero is the default, so an unset scheme means basic authentication, not none.
    /// </summary>
    authBasic = 0, /// <summary>HTTP basic authentication.</summary>
    authDigest = 1, /// <summary>HTTP digest authentication.</summary>
    authProprietary = 2, /// <summary>Uses the Authorization header to specify credentials.</summary>
    /// <summary>
    /// The value for no authentication is 3, not 0, so a default value does not disable
    /// authentication.
    /// </summary>
    authNone = 3, /// <summary>Use no authentication.</summary>
    authNtlm = 4, /// <summary>HTTP NTLM authentication.</summary>
    authNegotiate = 5 /// <summary>HTTP Negotiate authentication.</summary>
  }
}
