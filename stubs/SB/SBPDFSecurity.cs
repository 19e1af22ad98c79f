// Stand-in for the SBPDFSecurity namespace that 001 imports: the password security handler (user and
// owner password, algorithm, permissions) and the public-key handler class that is registered.
using SBPDF;

namespace SBPDFSecurity;

public static class __Global
{
    /// <summary>Registers the password security handler, which opening or encrypting with passwords needs.</summary>
    public static void Initialize()
    {
        SBPDF.__Global.Initialize();
        SBPDF.__Global.EnsureRegistered(TElPDFPasswordSecurityHandler.MetaClass.Instance);
    }
}

/// <summary>What a user who holds only the user password may do.</summary>
public partial class TElPDFPermissions
{
    public bool Modify { get; set; } = true;
    public bool Extract { get; set; } = true;
    public bool Annotations { get; set; } = true;
    public bool FillInForms { get; set; } = true;
    public bool ExtractAcc { get; set; } = true;
    public bool Assemble { get; set; } = true;
    public bool HighQualityPrint { get; set; } = true;
    public bool LowQualityPrint { get; set; } = true;

    public void EnableAll() => SetAll(true);

    public void DisableAll() => SetAll(false);

    private void SetAll(bool value)
    {
        Modify = Extract = Annotations = FillInForms = ExtractAcc = Assemble = HighQualityPrint = LowQualityPrint = value;
    }

    /// <summary>Reads the permissions from a P value of the standard security handler.</summary>
    internal void FromP(int p)
    {
        LowQualityPrint = (p & 0x4) != 0;
        Modify = (p & 0x8) != 0;
        Extract = (p & 0x10) != 0;
        Annotations = (p & 0x20) != 0;
        FillInForms = (p & 0x100) != 0;
        ExtractAcc = (p & 0x200) != 0;
        Assemble = (p & 0x400) != 0;
        HighQualityPrint = (p & 0x800) != 0;
    }
}

public partial class TElPDFPasswordSecurityHandler : TElPDFSecurityHandler
{
    public class MetaClass : TElPDFSecurityHandlerClass
    {
        public static readonly MetaClass Instance = new();

        private MetaClass() : base(typeof(TElPDFPasswordSecurityHandler))
        {
        }
    }

    public string OwnerPassword { get; set; }

    public string UserPassword { get; set; }

    /// <summary>Algorithm id (28677 / 28678 / 28679 = AES-128 / AES-192 / AES-256).</summary>
    public int StreamEncryptionAlgorithm { get; set; } = AlgorithmAes128;

    public int StringEncryptionAlgorithm { get; set; } = AlgorithmAes128;

    /// <summary>Key size in bits; 0 takes the algorithm's own size.</summary>
    public int StreamEncryptionKeyBits { get; set; }

    public int StringEncryptionKeyBits { get; set; }

    public TElPDFPermissions Permissions { get; } = new();

    internal const int AlgorithmAes128 = 28677;
    internal const int AlgorithmAes192 = 28678;
    internal const int AlgorithmAes256 = 28679;

    /// <summary>The key size, in bits, of an algorithm id.</summary>
    internal static int KeyBitsOf(int algorithm) => algorithm switch
    {
        AlgorithmAes128 => 128,
        AlgorithmAes192 => 192,
        AlgorithmAes256 => 256,
        _ => throw new NotSupportedException($"Encryption algorithm {algorithm} is not supported.")
    };
}

/// <summary>The public-key (certificate) security handler class that signatures are made with.</summary>
public partial class TElPDFPublicKeySecurityHandler : TElPDFSecurityHandler
{
    public class MetaClass : TElPDFSecurityHandlerClass
    {
        public static readonly MetaClass Instance = new();

        private MetaClass() : base(typeof(TElPDFPublicKeySecurityHandler))
        {
        }
    }
}
