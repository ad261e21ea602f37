/*
 * Builds a customer lookup link by putting the escaped caller number in place of {phone} in the
 * template, or by appending it when there is no placeholder. It returns null unless both the
 * template and the result are absolute HTTPS URIs without user info, and the result keeps the
 * template's host and port. For example, "+1 555" is inserted as "%2B1%20555".
 */
namespace HelixPhone.Services;

internal static class CrmLookup
{
    public static Uri? Build(string? template, string number)
    {
        if (string.IsNullOrWhiteSpace(template) || string.IsNullOrWhiteSpace(number) ||
            !Uri.TryCreate(template, UriKind.Absolute, out var prefix) ||
            prefix.Scheme != Uri.UriSchemeHttps || prefix.UserInfo.Length != 0)
            return null;
        var escapedNumber = Uri.EscapeDataString(number);
        var urlText = template.Contains("{phone}", StringComparison.Ordinal)
            ? template.Replace("{phone}", escapedNumber, StringComparison.Ordinal)
            : template + escapedNumber;
        return Uri.TryCreate(urlText, UriKind.Absolute, out var url) &&
            url.Scheme == Uri.UriSchemeHttps && url.UserInfo.Length == 0 &&
            url.Port == prefix.Port && url.IdnHost.Equals(prefix.IdnHost, StringComparison.OrdinalIgnoreCase)
            ? url : null;
    }
}
