namespace nsoftware.@async.SecurePDF{
  /// <summary>
  /// Firewall types.
  /// </summary>
  public enum FirewallTypes {
    /// <summary>
    /// The values are not contiguous: SOCKS4A is 10 rather than 4, so code must not treat these as
    /// a dense range.
    /// </summary>
    fwNone = 0, /// <summary>No firewall.</summary>
    fwTunnel = 1, /// <summary>Connect via a proxy using the CONNECT method.</summary>
    fwSOCKS4 = 2, /// <summary>Connect via a proxy using SOCKS version 4 protocol.</summary>
    fwSOCKS5 = 3, /// <summary>Connect via a proxy using SOCKS version 5 protocol.</summary>
    /// <summary>
    /// This member keeps the numeric value 10; renumbering it would change any stored or passed
    /// value.
    /// </summary>
    fwSOCKS4A = 10 /// <summary>Connect via a proxy using SOCKS version 4A protocol.</summary>
  }
}
