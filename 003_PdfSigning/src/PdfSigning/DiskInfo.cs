/*
 * Holds one disk's description in public fields set by the constructor, with value equality over
 * every field except Capacity. ToString renders, for example, "0: Name(Model, s/n: SN, Location)".
 */
using System;

namespace PdfSigning {
  internal class DiskInfo {
    public int Index;
    public string Identifier;
    public string Location;
    public bool IsEnabled;
    public string Name;
    public string Model;
    public string SerialNumber;
    public long Capacity;

    public DiskInfo(int index, string identifier, string location, bool isEnabled, string name, string model, string serialNumber, long capacity) {
      Index = index;
      Identifier = identifier;
      Location = location;
      IsEnabled = isEnabled;
      Name = name;
      Model = model;
      SerialNumber = serialNumber;
      Capacity = capacity;
    }

    public override string ToString() {
      return ((((((((Index.ToString() + ": ") + Name) + "(") + Model) + ", s/n: ") + SerialNumber) + ", ") + Location) + ")";
    }

    /// <summary>
    /// Two instances that differ only in Capacity compare equal; GetHashCode XORs the same seven
    /// fields, so equal objects hash alike.
    /// </summary>
    public override bool Equals(object obj) {
      DiskInfo other = obj as DiskInfo;
      if (other == null)
        return false;
      return (Index == other.Index && Identifier == other.Identifier && Location == other.Location && IsEnabled == other.IsEnabled && Name == other.Name && Model == other.Model) && SerialNumber == other.SerialNumber;
    }

    /// <summary>
    /// Requires Identifier, Location, Name, Model and SerialNumber to be non-null, since
    /// GetHashCode is called on each of them.
    /// </summary>
    public override int GetHashCode() {
      return ((((((this.Index.GetHashCode() ^ this.Identifier.GetHashCode()) ^ this.Location.GetHashCode()) ^ this.IsEnabled.GetHashCode()) ^ this.Name.GetHashCode()) ^ this.Model.GetHashCode()) ^ this.SerialNumber.GetHashCode());
    }
  }
}
