/*
 * Holds the host, port, user, password and authentication scheme for an HTTP server or proxy, and
 * keeps a Basic Authorization header in step with the credentials. Setting the user or password
 * rebuilds the header, a change of current scheme clears it, and SetProprietaryAuthorization
 * supplies it directly. Static helpers read Windows proxy settings from the user registry and test
 * a host, port or protocol against a semicolon-separated bypass list. Clone makes a memberwise
 * copy.
 */
using System;
using System.Globalization;

namespace PdfSigning
{

  internal class ProxyCredential : DocumentBase
  {
    /// <summary>
    /// Scheme codes; GetSchemeName maps each one to the name constant with the same suffix.
    /// </summary>
    public const int AuthTypeBasic = 0;
    public const int AuthTypeDigest = 1;
    public const int AuthTypeProprietary = 2;
    public const int AuthTypeNone = 3;
    public const int AuthTypeNtlm = 4;
    public const int AuthTypeNegotiate = 5;
    public const int AuthTypeAutomatic = 6;

    public const string BasicName = "Basic";
    public const string DigestName = "Digest";
    public const string ProprietaryName = "Proprietary";
    public const string NoneName = "None";
    public const string NtlmName = "NTLM";
    public const string NegotiateName = "Negotiate";
    public const string AutomaticName = "Automatic";

    /// <summary>
    /// The constructor sets only defaultScheme. currentScheme starts at 0 (Basic) and changes only
    /// through SetCurrentScheme or SetProprietaryAuthorization.
    /// </summary>
    private int defaultScheme;
    private int currentScheme;
    public string AuthorizationHeader = "";
    private string password = "";
    private int port = 80;
    private string host = "";
    private string userName = "";
    private bool isProxy;
    private string realm = "";
    private bool preAuthenticate = true;



    public ProxyCredential()
    {
    }


    public ProxyCredential(string serverName, int serverPort)
      : this(serverName, serverPort, "", "", 0, false)
    {
    }

    public ProxyCredential(string serverName, int serverPort, string server_user,
      string server_pwd)
      : this(serverName, serverPort, server_user, server_pwd, 0, false)
    {
    }

    /// <summary>
    /// Password and user go through their setters, so the Basic header is built while currentScheme
    /// is still 0. serverScheme sets only the default scheme.
    /// </summary>
    public ProxyCredential(string serverName, int serverPort, string server_user,
       string server_pwd, int serverScheme, bool bForceProxy)
    {
      SetHost(serverName); 
      SetPassword(server_pwd);
      SetPort(serverPort);
      SetDefaultScheme(serverScheme);
      SetUserName(server_user);
      SetIsProxy(bForceProxy);
    }


    public string GetCurrentSchemeName()
    {
      return GetSchemeName(currentScheme);
    }

    public int GetCurrentScheme()
    {
      return currentScheme;
    }

    public string GetAuthorizationHeader()
    {
      return AuthorizationHeader;
    }

    public string GetPassword()
    {
      return password;
    }

    public int GetPort()
    {
      return this.port;
    }

    public string GetHost()
    {
      return this.host;
    }

    public int GetDefaultScheme()
    {
      return this.defaultScheme;
    }

    /// <summary>
    /// When the default scheme is 0 and bDefaultNTLM is set, returns 3 (AuthTypeNone); otherwise
    /// returns the default scheme.
    /// </summary>
    public int ResolveScheme(bool bDefaultNTLM)
    {
      if (this.defaultScheme == 0 & bDefaultNTLM)
      {
        return 3;
      }
      return this.defaultScheme;
    }

    public string GetUserName()
    {
      return this.userName;
    }

    public bool GetIsProxy()
    {
      return this.isProxy;
    }

    /// <summary>
    /// A real change discards the current header, and a switch to 3 also clears the user and
    /// password. The header is not rebuilt here, so it stays empty until the user or password is
    /// set again.
    /// </summary>
    public void SetCurrentScheme(int val)
    {
      if (this.currentScheme != val)
      {
        this.AuthorizationHeader = "";
        if (val.Equals(3))
        {
          this.userName = this.password = "";
        }
      }
      this.currentScheme = val;
    }

    public void SetProprietaryAuthorization(string val)
    {
      this.AuthorizationHeader = val == null ? "" : val;
      // Sets currentScheme directly rather than through SetCurrentScheme, so the header just
      // stored is not cleared.
      this.currentScheme = 2;
    }

    public void SetPassword(string val)
    {
      this.password = StringUtil.NullToEmpty(val);
      this.UpdateAuthorizationHeader();
    }

    public void SetPort(int val)
    {
      this.port = val;
    }

    public void SetHost(string val)
    {
      this.host = val != null ? val : "";
    }

    public void SetDefaultScheme(int val)
    {
      this.defaultScheme = val;
    }

    public void SetUserName(string val)
    {
      this.userName = StringUtil.NullToEmpty(val);
      this.UpdateAuthorizationHeader();
    }

    public void SetPreAuthenticate(bool val)
    {
      this.preAuthenticate = val;
    }

    public bool GetPreAuthenticate()
    {
      return this.preAuthenticate;
    }

    public void SetRealm(string val)
    {
      this.realm = val;
    }

    public string GetRealm()
    {
      return this.realm;
    }

    public void SetIsProxy(bool val)
    {
      this.isProxy = val;
    }

    
    

    static public string GetSchemeName(int type)
    {
      switch (type)
      {
        case ProxyCredential.AuthTypeBasic:
          return ProxyCredential.BasicName;
        case ProxyCredential.AuthTypeDigest:
          return ProxyCredential.DigestName;
        case ProxyCredential.AuthTypeProprietary:
          return ProxyCredential.ProprietaryName;
        case ProxyCredential.AuthTypeNone:
          return ProxyCredential.NoneName;
        case ProxyCredential.AuthTypeNtlm:
          return ProxyCredential.NtlmName;
        case ProxyCredential.AuthTypeNegotiate:
          return ProxyCredential.NegotiateName;
        case ProxyCredential.AuthTypeAutomatic:
          return ProxyCredential.AutomaticName;
      }
      // Codes outside 0–6 give an empty name.
      return "";
    }

    static public string GetSystemProxyUrl(string request, TextBuilder authInfo)
    {
      // Off Windows no system proxy is looked up, and the method returns "".
      if (SecurityProviderBase.IsWindows())
        return WinHttpNative.GetProxyForUrl( request, authInfo );
      return "";
    }

    static public bool IsProxyEnabledInRegistry(bool throwOnError)
    {
      bool flag = false;
      try
      {
        string value = RegistryHelper.ReadUserRegistryValue("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings", "ProxyEnable");
        // Only the exact value "1" counts as enabled. A read failure gives false unless
        // throwOnError is set.
        flag = value.Equals("1");
      }
      catch (Exception ex)
      {
        if (throwOnError)
        {
          throw new PdfException(0, PdfException.GetMessage(ex));
        }
      }
      return flag;
    }

    static public string ReadProxyServerFromRegistry(bool throwOnError)
    {
      try
      {
        return RegistryHelper.ReadUserRegistryValue("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings", "ProxyServer");
      }
      catch (Exception ex)
      {
        if (throwOnError)
        {
          throw new PdfException(0, PdfException.GetMessage(ex));
        }
      }
      return "";
    }

    /// <summary>
    /// Applies IsBypassedByList to the ProxyOverride value; any failure counts as not bypassed.
    /// </summary>
    static public bool IsBypassedByRegistry(string host, int port, string protocol)
    {
      try
      {
        return ProxyCredential.IsBypassedByList(RegistryHelper.ReadUserRegistryValue("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings", "ProxyOverride"), host, port, protocol);
      }
      catch (Exception)
      {
        return false;
      }
    }
    
    static public bool IsBypassedByList(string strProxyOverride, string host, int port, string protocol)
    {
    
      try {
      if ( strProxyOverride == null || strProxyOverride.Trim().Length == 0 )
          return false; 
    
      string [] arr = strProxyOverride.Split( new char[]{';'}, StringSplitOptions.RemoveEmptyEntries );
    
      for ( int i = 0; i < arr.Length; i++ )
        arr[i] = arr[i].Trim().ToLower(CultureInfo.InvariantCulture);
    
      if ( arr.Length == 0 )
        return false;  
      
      if ( protocol != null && protocol.Trim().Length > 0 )
      {
        protocol = protocol.Trim().ToLower(CultureInfo.InvariantCulture);
        if ( !protocol.EndsWith( "://", StringComparison.Ordinal ) )
          protocol += "://";
        for ( int i = 0; i < arr.Length; i++ )
          if ( arr[i].Equals(protocol) )
            return true;
      } 
      
      // check by port
      if ( port > 0 )
        for ( int i = 0; i < arr.Length; i++ )
          if ( arr[i].Equals(port.ToString()) )
            return true;
      
      
      if ( host != null && host.Trim().Length > 0 )
      {
        host = host.Trim().ToLower(CultureInfo.InvariantCulture);
    
        for ( int i = 0; i < arr.Length; i++ )
        {
          if ( arr[i].ToLower(CultureInfo.InvariantCulture).Equals(host) )
            return true;
          if ( arr[i].Contains( "*" ) )
          {
    
            bool allMatch = false;
            string h = host;
            string v = arr[i];
    
            for ( ; h.Length>0 && v.Length>0; )
            {
              if ( v.Equals("*") )
              {
                allMatch=true;
                break;
              }
              
    
              if ( v[0] == '*' )
              {
                for ( ; v.Length>0 && v[0] == '*'; v = StringUtil.SubstringFrom(v, 1) );
                if ( v.Length == 0 )
                {
                  allMatch = true;
                  break;
                }
    
                int ind = v.IndexOf( "*", StringComparison.Ordinal );
                string tv = ind < 0 ? v : StringUtil.Substring(v, 0, ind );  // just a substring without '*'
    
                int ind2 = h.IndexOf( tv, StringComparison.Ordinal );   // look substring in host
    
                if ( ind2<0 )
                  break; // substring is not exists in host
                
                // h now starts at the found text, which the next pass compares as a literal prefix
                // of v.
                h = StringUtil.SubstringFrom( h, ind2);
              }
              else
              { 
                int ind = v.IndexOf( "*", StringComparison.Ordinal );
                if ( ind<0 )
                {
                  // No '*' remains, so the rest of the host must equal the rest of the entry
                  // exactly.
                  allMatch = v.Equals(h);
                  break;
                }
    
                if ( !StringUtil.Substring(h, 0, ind).Equals( StringUtil.Substring(v, 0, ind) ) )
                  break; // prefixes  is not the same
                
                h = StringUtil.SubstringFrom(h, ind );
                v = StringUtil.SubstringFrom(v, ind );
    
                
              }
              
              
            } 
    
            if ( allMatch )
              return true;
            
          } // if contains '*'
        } // for array
      
      }
      
      return false;
    } catch (Exception) { return false; }
  
  }
      


    /// <summary>
    /// Only scheme 0 (Basic) builds a header: "Basic " followed by StringUtil.EncodeBase64 of
    /// "user:password". For other schemes the header is left as the check above set it.
    /// </summary>
    private void UpdateAuthorizationHeader()
    {
      if (string.IsNullOrEmpty(this.userName) || string.IsNullOrEmpty(this.password))
      {
        this.AuthorizationHeader = "";
      }
      switch (this.currentScheme)
      {
        case 0:
          this.AuthorizationHeader = "Basic " + StringUtil.EncodeBase64(1, this.userName + ":" + this.password);
          return;
        default:
          return;
      }
    }


    /// <summary>
    /// MemberwiseClone gives a shallow copy of every field of this instance.
    /// </summary>
    public override object Clone()
    {
      return base.MemberwiseClone();
    }




  }

}
