/*
 * Holds a snapshot of one network adapter's settings, copied field by field from a library
 * AdapterInfo when the object is built, and exposes them through getters along with DHCP release
 * and renew calls. NetworkNativeApi.LoadAdapterInfos creates one instance for each adapter the
 * library reports. The fields are public and mutable, so any later assignment changes what the
 * matching getter returns. The DHCP methods identify the adapter only by AdapterName, so that
 * field must keep the library's value for them to reach the right adapter.
 */
using System;

namespace PdfSigning2 {
  internal class AdapterDetails
  {
    public int ComboIndex;
    public int Index;
    public bool DhcpEnabled;
    public bool UsesWins;
    public int ZoneId;
    public string AdapterName="";
    public string Description="";
    public string PhysicalAddress="";
    public string AdapterType="";
    public string IpAddress="";
    public string IpV6Address="";
    public string IpV6LinkLocalAddress="";
    public string SubnetMask="";
    public string OtherIpAddresses="";
    public string Gateways="";
    public string DhcpServers="";
    public string DnsServers="";
    public string PrimaryWinsServer="";
    public string SecondaryWinsServer="";
    /// <summary>
    /// Both lease strings start as a fixed DateTime formatted with the current culture's ToString.
    /// The constructor then overwrites them with the library's strings, so this default is only
    /// seen on an object whose fields are reset by hand.
    /// </summary>
    public string LeaseObtained=new DateTime(621355968000000000L).ToString();
    public string LeaseExpires=new DateTime(621355968000000000L).ToString();
    public string DadState="";
    public string IpV6DadState="";
    public string OtherDadStates="";
    public string OperStatus="";
    public AdapterDetails(nsoftware.Sys.Internal.Public.AdapterInfo info)
    {
      OperStatus=info.OperStatus;
      AdapterName=info.AdapterName;
      ComboIndex=info.ComboIndex;
      AdapterType=info.AdapterType;
      Description=info.Description;
      PhysicalAddress=info.PhysicalAddress;
      Index=info.Index;
      DhcpEnabled=info.DhcpEnabled;
      IpAddress=info.IpAddress;
      IpV6Address=info.IpV6Address;
      IpV6LinkLocalAddress=info.IpV6LinkLocalAddress;
      SubnetMask=info.SubnetMask;
      OtherIpAddresses=info.OtherIPAddresses;
      Gateways=info.Gateways;
      DhcpServers=info.DhcpServers;
      DnsServers=info.DnsServers;
      UsesWins=info.UsesWINS;
      // The WINS server strings are kept only when UsesWins is true. Otherwise both are forced to
      // empty, whatever the library reported for them.
      PrimaryWinsServer=UsesWins? info.PrimaryWINSServer : "";
      SecondaryWinsServer=UsesWins? info.SecondaryWINSServer : "";
      LeaseObtained=info.LeaseObtained;
      LeaseExpires=info.LeaseExpires;
      ZoneId=info.ZoneId;
      DadState=info.DadState;
      IpV6DadState=info.IpV6DadState;
      OtherDadStates=info.OtherDadStates;
    }
    /// <summary>
    /// Returns AdapterType. The interface type and the adapter type are one value here.
    /// </summary>
    public string GetInterfaceType() {
      return AdapterType;
    }
    public string GetAdapterName() {
      return AdapterName;
    }
    public string GetDescription() {
      return Description;
    }
    public string GetPhysicalAddress() {
      return PhysicalAddress;
    }
    public int GetIndex() {
      return Index;
    }
    public bool IsDhcpEnabled() {
      return DhcpEnabled;
    }
    public string GetDhcpServers() {
      return DhcpServers;
    }
    public string GetIpAddress() {
      return IpAddress;
    }
    public string GetSubnetMask() {
      return SubnetMask;
    }
    public string GetOtherIpAddresses() {
      return OtherIpAddresses;
    }
    public string GetGateways() {
      return Gateways;
    }
    public string GetDnsServers() {
      return DnsServers;
    }
    public bool UsesWinsServers() {
      return UsesWins;
    }
    public string GetPrimaryWinsServer() {
      return PrimaryWinsServer;
    }
    public string GetSecondaryWinsServer() {
      return SecondaryWinsServer;
    }
    public string GetLeaseObtained() {
      return LeaseObtained;
    }
    public string GetLeaseExpires() {
      return LeaseExpires;
    }
    public int GetZoneId() {
      return ZoneId;
    }
    public string GetDadState() {
      return DadState;
    }
    public string GetIpV6DadState() {
      return IpV6DadState;
    }
    public string GetOtherDadStates() {
      return OtherDadStates;
    }
    public string GetOperStatus() {
      return OperStatus;
    }
    /// <summary>
    /// RenewDhcpLease passes true and ReleaseDhcpLease passes false.
    /// NetworkNativeApi.DhcpReleaseRenew inverts that flag before calling the library.
    /// </summary>
    public void RenewDhcpLease() {
      NetworkNativeApi.DhcpReleaseRenew(AdapterName,true);
    }
    public void ReleaseDhcpLease() {
      NetworkNativeApi.DhcpReleaseRenew(AdapterName,false);
    }
  }
}
