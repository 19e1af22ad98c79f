/*
 * Turns CryptoAPI error codes into exceptions with readable text. The named constants list 33
 * consecutive negative codes, from BadUid to BaseError. GetMessage maps each of those values to a
 * fixed English sentence. The code-only constructor looks its text up through GetMessage, while
 * the two-argument constructor keeps the caller's message; both hand code and message unchanged to
 * EngineException.
 */
namespace PdfSigning2
{
  internal class CryptoApiException : EngineException
  {
    /// <summary>
    /// Each constant is exactly one more than the one above it, so BaseError equals BadUid plus 32;
    /// a code added to this run also needs its own case in GetMessage.
    /// </summary>
    public const int BadUid = -2146893823;
    public const int BadHash = -2146893822;
    public const int BadKey = -2146893821;
    public const int BadLength = -2146893820;
    public const int BadData = -2146893819;
    public const int InvalidSignature = -2146893818;
    public const int BadProviderVersion = -2146893817;
    public const int InvalidAlgorithm = -2146893816;
    public const int InvalidFlags = -2146893815;
    public const int InvalidType = -2146893814;
    public const int KeyInvalidForState = -2146893813;
    public const int HashInvalidForState = -2146893812;
    public const int KeyDoesNotExist = -2146893811;
    public const int OutOfMemory = -2146893810;
    public const int ObjectAlreadyExists = -2146893809;
    public const int AccessDenied = -2146893808;
    public const int ObjectNotFound = -2146893807;
    public const int DataAlreadyEncrypted = -2146893806;
    public const int InvalidProvider = -2146893805;
    public const int InvalidProviderType = -2146893804;
    public const int InvalidProviderPublicKey = -2146893803;
    public const int KeysetDoesNotExist = -2146893802;
    public const int ProviderTypeNotDefined = -2146893801;
    public const int ProviderTypeRegisteredInvalid = -2146893800;
    public const int KeysetNotDefined = -2146893799;
    public const int KeysetRegisteredInvalid = -2146893798;
    public const int ProviderTypeMismatch = -2146893797;
    public const int SignatureFileCorrupt = -2146893796;
    public const int ProviderInitFailed = -2146893795;
    public const int ProviderDllNotFound = -2146893794;
    public const int KeysetParameterInvalid = -2146893793;
    public const int InternalError = -2146893792;
    public const int BaseError = -2146893791;

    /// <summary>
    /// GetMessage is not consulted here, and the code is not checked against the constants, so any
    /// integer and text pair is accepted as given.
    /// </summary>
    public CryptoApiException(int code, string message)
      : base(code, message)
    {
    }

    /// <summary>
    /// A code outside the 33 known values still builds an exception; it carries the generic
    /// unknown-error text that GetMessage falls back to.
    /// </summary>
    public CryptoApiException(int code)
      : base(code, CryptoApiException.GetMessage(code))
    {
    }

    /// <summary>
    /// The cases repeat the constants' numbers as literals instead of naming them, so changing a
    /// constant's value leaves its message on the old number and sends the new number to the
    /// default text. Example: passing BadKey returns "Bad key.", while 0 or any positive value
    /// falls through to "Unknown CryptoAPI error.".
    /// </summary>
    public static string GetMessage(int code)
    {
      switch (code)
      {
        case -2146893823:
          return "Bad UID.";
        case -2146893822:
          return "Bad hash.";
        case -2146893821:
          return "Bad key.";
        case -2146893820:
          return "Bad length.";
        case -2146893819:
          return "Bad data.";
        case -2146893818:
          return "Invalid signature.";
        case -2146893817:
          return "Bad version of provider.";
        case -2146893816:
          return "Invalid algorithm specified.";
        case -2146893815:
          return "Invalid flags specified.";
        case -2146893814:
          return "Invalid type specified.";
        case -2146893813:
          return "Key not valid for use in specified state.";
        case -2146893812:
          return "Hash not valid for use in specified state.";
        case -2146893811:
          return "Key does not exist.";
        case -2146893810:
          return "Insufficient memory available for the operation.";
        case -2146893809:
          return "Object already exists.";
        case -2146893808:
          return "Access denied.";
        case -2146893807:
          return "Object was not found.";
        case -2146893806:
          return "Data already encrypted.";
        case -2146893805:
          return "Invalid provider specified.";
        case -2146893804:
          return "Invalid provider type specified.";
        case -2146893803:
          return "Provider's public key is invalid.";
        case -2146893802:
          return "Keyset does not exist";
        case -2146893801:
          return "Provider type not defined.";
        case -2146893800:
          return "Provider type as registered is invalid.";
        case -2146893799:
          return "The keyset is not defined.";
        case -2146893798:
          return "Keyset as registered is invalid.";
        case -2146893797:
          return "Provider type does not match registered value.";
        case -2146893796:
          return "The digital signature file is corrupt.";
        case -2146893795:
          return "Provider DLL failed to initialize correctly.";
        case -2146893794:
          return "Provider DLL could not be found.";
        case -2146893793:
          return "The keyset parameter is invalid.";
        case -2146893792:
          return "An internal error occurred.";
        case -2146893791:
          return "A base error occurred.";
        default:
          return "Unknown CryptoAPI error.";
      }
    }
  }
}
