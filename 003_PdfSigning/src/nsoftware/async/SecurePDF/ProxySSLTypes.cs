namespace nsoftware.@async.SecurePDF{
  /// <summary>
  /// Proxy SSL options.
  /// </summary>
  public enum ProxySSLTypes {
    /// <summary>
    /// Zero, the default, selects SSL by protocol and connection kind rather than a fixed choice.
    /// </summary>
    psAutomatic = 0, /// <summary>Use SSL for HTTPS URLs, use explicit SSL for FTP URLs, use SSL for tunnels when using a protocol that has an implicit encryption mode, otherwise use TLS for tunnels.</summary>
    psAlways = 1, /// <summary>Use SSL when connecting to the proxy.</summary>
    psNever = 2, /// <summary>Do not use SSL when connecting to the proxy.</summary>
    /// <summary>
    /// The tunnel must already be open before this mode is used.
    /// </summary>
    psTunnel = 3 /// <summary>Use TLS on top of an existing tunnel connection when connecting to the proxy. The caller must open the tunnel first.</summary>
  }
}
