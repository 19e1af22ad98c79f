using System;
using System.Collections.Generic;
namespace PdfSigning2 {
/// <summary>Parse and data model for Krb5 config file (krb5.ini or krb5.conf). http://web.mit.edu/kerberos/krb5-1.4/krb5-1.4.3/doc/krb5-admin/krb5.conf.html</summary>
internal class Krb5Config {
  public bool DnsLookupKdc;
  /// <summary>
  /// Resets first, so an empty path leaves an empty config rather than old data.
  /// </summary>
  public void Load(string path) {
    Reset();
    SourcePath=path;
    if (StringHelper.IsNullOrEmptyText(path))
      return;
    List<string> lines=ReadLines(path);
    // Only default_realm and dns_lookup_kdc are taken; other keys are ignored.
    List<string> defaults=GetSection(lines,"libdefaults");
    for (int i=0; i<defaults.Count; i++) {
      string[] pair=SplitKeyValue(defaults[i]);
      if (StringHelper.EqualsOrdinal(pair[0],"default_realm"))
        DefaultRealm=pair[1];
      else if (StringHelper.EqualsOrdinal(pair[0],"dns_lookup_kdc"))
        DnsLookupKdc=pair[1].Equals("true");
    }
    List<string> realmLines=GetSection(lines,"realms");
    RealmConfig realm=null;
    for (int i=0; i<realmLines.Count; i++) {
      string line=realmLines[i];
      // A closing brace ends the current realm block.
      if (line.Equals("}")) {
        realm=null;
        continue;
      }
      string[] kvp=SplitKeyValue(line);
      // A value of "{" opens a realm block named by the key.
      if (StringHelper.EqualsOrdinal(kvp[1],"{")) {
        realm=new RealmConfig();
        realm.Name=kvp[0];
        Realms.Add(realm);
      } else if (StringHelper.EqualsOrdinal(kvp[0],"default_domain")) {
        // Keys outside any realm block leave realm null, so such lines throw.
        realm.DefaultDomain=kvp[1];
      } else if (StringHelper.EqualsOrdinal(kvp[0],"kdc")) {
        // Repeated kdc keys add servers in file order.
        realm.KdcServers.Add(kvp[1]);
      } else if (StringHelper.EqualsOrdinal(kvp[0],"admin_server")) {
        realm.AdminServer=kvp[1];
      }
    }
    List<string> mapLines=GetSection(lines,"domain_realm");
    for (int j=0; j<mapLines.Count; j++) {
      string[] kvp2=SplitKeyValue(mapLines[j]);
      // Stored flat as pairs: even index is the domain, the next index its realm.
      DomainRealmMap.Add(kvp2[0]);
      DomainRealmMap.Add(kvp2[1]);
    }
    List<string> capathLines=GetSection(lines,"capaths");
    CapathEntry capath=null;
    for (int p=0; p<capathLines.Count; p++) {
      string s2=capathLines[p];
      // Same block layout as realms, one block per client realm.
      if (s2.Equals("}")) {
        capath=null;
        continue;
      }
      string[] kvp3=SplitKeyValue(s2);
      if (StringHelper.EqualsOrdinal(kvp3[1],"{")) {
        capath=new CapathEntry();
        capath.Name=kvp3[0];
        Capaths.Add(capath);
      } else {
        // Each line adds a key and value at the same index in the two lists, so they stay aligned.
        capath.Intermediates.Add(kvp3[0]);
        capath.Targets.Add(kvp3[1]);
      }
    }
  }
  /// <summary>
  /// Returns the live list of the first matching realm, or a new empty list when none matches.
  /// </summary>
  public List<string> GetKdcs(string realmName) {
    for (int i=0; i<Realms.Count; i++) {
      if (StringHelper.EqualsOrdinal(realmName,Realms[i].Name))
        return Realms[i].KdcServers;
    }
    return new List<string>();
  }
  /// <summary>
  /// Empty string when the realm is unknown or has no admin server.
  /// </summary>
  public string GetAdminServer(string realmName) {
    for (int i=0; i<Realms.Count; i++) {
      if (StringHelper.EqualsOrdinal(realmName,Realms[i].Name))
        return Realms[i].AdminServer;
    }
    return "";
  }
  public void Reset() {
    SourcePath="";
    DefaultRealm="";
    Realms.Clear();
    DomainRealmMap.Clear();
    Capaths.Clear();
  }
  private List<string> ReadLines(string path) {
    byte[] data=null;
    try {
      data=CertificateHelper.ReadFileBytes(path);
    } catch (Exception e) {
      // Any file read failure is rethrown as an EngineException.
      throw new EngineException(e);
    }
    // CRLF and lone CR are both turned into LF before splitting.
    string[] rawLines=StringHelper.Split(StringHelper.Latin1Text(data).Replace("\r\n","\n").Replace("\r","\n"),"\n",true,false);
    List<string> result=new List<string>();
    for (int i=0; i<rawLines.Length; i++) {
      string line=rawLines[i].Trim();
      // Lines are trimmed, and blank lines and lines starting with ';' or '#' are dropped.
      if (!line.StartsWith(";", StringComparison.Ordinal)&&!line.StartsWith("#", StringComparison.Ordinal)&&line.Length!=0)
        result.Add(line);
    }
    return result;
  }
  /// <summary>
  /// Collects lines between "[section]" and the next header; only the first matching section is
  /// used.
  /// </summary>
  private List<string> GetSection(List<string> lines, string section) {
    List<string> result=new List<string>();
    bool inSection=false;
    for (int i=0; i<lines.Count; i++) {
      if (lines[i].StartsWith("[", StringComparison.Ordinal)) {
        // Any next header ends the section, so a repeated section header is not read.
        if (inSection)
         break;
        inSection=lines[i].Equals("["+section+"]");
        if (inSection)
         continue;
      }
      if (inSection)
        result.Add(lines[i]);
    }
    return result;
  }
  private string[] SplitKeyValue(string line) {
    char[] blanks=new char[]{ ' ', '\t' };
    int eq=line.IndexOf("=", StringComparison.Ordinal);
    // A line without '=' throws, including stray lines inside a section.
    if (eq<0)
      throw new EngineException(202,"Invalid Krb5 config file: "+line);
    string[] pair=new string[2];
    pair[0]=StringHelper.TrimChars(StringHelper.SubstringBetween(line,0,eq),blanks);
    pair[1]=StringHelper.TrimChars(StringHelper.RestFrom(line,eq+1),blanks);
    // Trailing comments after '#' or ';' are cut from the value, e.g. "kdc = a ; x" gives "a".
    for (int i=0; i<pair[1].Length; i++) {
      if (pair[1][i]=='#'||pair[1][i]==';') {
        pair[1]=StringHelper.TrimChars(StringHelper.SubstringBetween(pair[1],0,i),blanks);
        break;
      }
    }
    return pair;
  }
  public string SourcePath="";
  public string DefaultRealm="";
  public List<RealmConfig> Realms=new List<RealmConfig>();
  public List<string> DomainRealmMap=new List<string>();
  public List<CapathEntry> Capaths=new List<CapathEntry>();
}
}
