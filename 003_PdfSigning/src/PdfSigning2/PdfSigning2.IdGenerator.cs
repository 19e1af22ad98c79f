/*
 * Builds short identifiers from a seed of time and hash codes, and adds the domain part of a mail
 * address to a user name. Both methods are static.
 */
namespace PdfSigning2 {
using System;
using App.CertificateStorage;
internal class IdGenerator {
  public static string GenerateId(PdfConstants owner) {
    return GenerateIdWithLength(owner, 6);
  }

  public static string GenerateIdWithLength(PdfConstants owner, int length) {
    // The seed adds the current time in milliseconds to the owner's hash code and a new object's
    // hash code. The owner's hash code is also put in front of the seed text before both Transform
    // passes and the encoding.
    long seed = ArrayUtil.CurrentTimeMillis() + owner.GetHashCode() + new object().GetHashCode(); 
    byte[] data = StringHelper.StringToBytes(owner.GetHashCode().ToString() + seed.ToString());

    return StringHelper.EncodeBytes(StringHelper.Transform(8, StringHelper.Transform(length, data)));
  }

  //user -> username to check
  //address -> email address header to check
  public static string AddUniqueAddress(string user, string address) {
    // Only when '<' appears after the first character is the address replaced by the text between
    // '<' and the next '>', or by the rest of the string when no '>' follows. For example, 'N
    // <u@h>' gives 'u@h'.
    if (address.IndexOf("<", StringComparison.Ordinal) > 0) {
      int start = address.IndexOf("<", StringComparison.Ordinal) + 1;
      if (start > 0) {
        int end = address.IndexOf(">", start, StringComparison.Ordinal);
        if (end > start) {
          address = StringHelper.SubstringRange(address, start, end);
        } else {
          address = StringHelper.SubstringFrom(address, start);
        }
      }
    }

    // A user without '@' gains the address's '@domain' part, or '@' plus the whole address when it
    // has no '@' after its first character, unless the user already contains it. For example, 'u'
    // with 'u@h' gives 'u@h'. A user that already contains '@' is returned unchanged.
    if (user.IndexOf("@", StringComparison.Ordinal) < 0) {
      int atIndex = address.IndexOf("@", StringComparison.Ordinal);
      if (atIndex > 0) {
        address = StringHelper.SubstringFrom(address, atIndex);
      } else {
        address = "@" + address;
      }

      if (user.IndexOf(address, StringComparison.Ordinal) < 0) {
        user += address;
      }
    }

    return user;
  }

  public IdGenerator() {
  }
}
}
