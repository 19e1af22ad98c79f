/*
 * Names integer error codes; 222 is the code OtherPrimeInfoList.Encode throws for a child that is
 * not an OtherPrimeInfo.
 */
namespace PdfSigning {
	internal class ErrorCodes2 {
public const int ErrorCode143=143;
public const int ErrorCode144=144;
public const int ErrorCode221=221;
public const int TypeValidationFailed=222;
public const int ErrorCode270=270;
public const int ErrorCode271=271;
public const int ErrorCode272=272;
public const int ErrorCode273=273;
public const int ErrorCode274=274;
public const int ErrorCode275=275;
public const int ErrorCode276=276;
public const int ErrorCode279=279;
/// <summary>
/// ErrorCode280A and ErrorCode280B share the value 280, as do ErrorCode283A and ErrorCode283B, so a
/// caught code alone cannot tell either pair apart.
/// </summary>
public const int ErrorCode280A=280;
public const int ErrorCode280B=280;
public const int ErrorCode281=281;
public const int ErrorCode282=282;
public const int ErrorCode283A=283;
public const int ErrorCode283B=283;
public const int ErrorCode284=284;
public const int ErrorCode285=285;
public const int ErrorCode286=286;
public const int ErrorCode287=287;
public const int ErrorCode288=288;
public const int ErrorCode289=289;
public const int ErrorCode290=290;
public const int ErrorCode291=291;
public const int ErrorCode292=292;
public const int ErrorCode293=293;
public const int ErrorCode500=500;
	}
}
