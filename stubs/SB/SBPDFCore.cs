// Stand-in for the SBPDFCore namespace that 001 imports: plain PDF objects (dictionary, name,
// string, number, stream) that belong to a file.
namespace SBPDFCore;

/// <summary>The file that PDF objects belong to.</summary>
public partial class TElPDFFile
{
}

public partial class TElPDFObject
{
    protected internal TElPDFFile FFile;

    public TElPDFObject(TElPDFFile Owner)
    {
        FFile = Owner;
    }
}

public partial class TElPDFDictionary : TElPDFObject
{
    private readonly Dictionary<string, TElPDFObject> items = new();

    /// <summary>Supplies an entry that was not set here (a dictionary read from a document).</summary>
    internal Func<string, TElPDFObject> Source;

    public TElPDFDictionary(TElPDFFile Owner) : base(Owner)
    {
    }

    /// <summary>Sets the entry under the name (without the leading slash); a null value removes it.</summary>
    public void SetItemByName(string Name, TElPDFObject Value)
    {
        Name = Name.TrimStart('/');
        if (Value == null)
            items.Remove(Name);
        else
            items[Name] = Value;
    }

    /// <summary>The entry under the name, or null when there is none.</summary>
    public TElPDFObject GetItemByName(string Name)
    {
        Name = Name.TrimStart('/');
        if (items.TryGetValue(Name, out TElPDFObject value))
            return value;
        value = Source?.Invoke(Name);
        if (value != null)
            items[Name] = value;
        return value;
    }

    internal IEnumerable<KeyValuePair<string, TElPDFObject>> Items => items;
}

public partial class TElPDFArray : TElPDFObject
{
    internal readonly List<TElPDFObject> Items = new();

    public TElPDFArray(TElPDFFile Owner) : base(Owner)
    {
    }
}

public partial class TElPDFName : TElPDFObject
{
    public TElPDFName(TElPDFFile Owner) : base(Owner)
    {
    }

    public string Name { get; set; }
}

public partial class TElPDFString : TElPDFObject
{
    public TElPDFString(TElPDFFile Owner) : base(Owner)
    {
    }

    public string Str { get; set; }
}

/// <summary>A number; integers are held as reals too.</summary>
public partial class TElPDFReal : TElPDFObject
{
    public TElPDFReal(TElPDFFile Owner) : base(Owner)
    {
    }

    public double RealValue { get; set; }

    public int IntValue
    {
        get => (int)Math.Round(RealValue);
        set => RealValue = value;
    }
}

/// <summary>A stream: its dictionary and its (encoded) data.</summary>
public partial class TElPDFStream : TElPDFObject
{
    public TElPDFStream(TElPDFFile Owner) : base(Owner)
    {
        Dict = new TElPDFDictionary(Owner);
    }

    public byte[] Stream { get; set; }

    public TElPDFDictionary Dict { get; set; }
}
