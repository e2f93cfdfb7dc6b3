using System.Text;

namespace CloudServer.Helpers;

/// <summary>
/// Canonical phone numbers. <see cref="Normalize"/> is also mapped to the database function
/// cloud.cgym_canonical_phone (migration ConsentPhoneBinding) and must give the same result.
/// </summary>
public static class PhoneNumbers
{
    public static string? Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var sb = new StringBuilder(value.Length);
        foreach (var c in value)
        {
            if (c is >= '٠' and <= '٩') sb.Append((char)('0' + (c - '٠')));
            else if (c is >= '۰' and <= '۹') sb.Append((char)('0' + (c - '۰')));
            else if (c is not ('-' or '(' or ')') && !char.IsWhiteSpace(c)) sb.Append(c);
        }
        var v = sb.ToString();
        if (v.StartsWith("00964")) return "+964" + v[5..];
        if (v.StartsWith("07")) return "+964" + v[1..];
        if (v.StartsWith("964")) return "+" + v;
        return v;
    }

    /// <summary>True when the canonical number can receive messages: + and 8 to 15 digits.</summary>
    public static bool MessagingNumber(string? value)
    {
        var v = Normalize(value);
        return v is { Length: >= 9 and <= 16 } && v[0] == '+' && v.Skip(1).All(char.IsAsciiDigit);
    }
}
