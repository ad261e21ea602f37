/*
 * Checks how a caller number is placed into a CRM lookup URL template, and which templates or
 * numbers produce no link.
 */
using HelixPhone.Services;

namespace HelixPhone.Tests;

public class CrmLookupTests
{
    [Fact]
    public void CallerNumberIsEscapedIntoTheTemplate()
    {
        // The {phone} placeholder is replaced by the escaped number, so "+1 555" becomes
        // %2B1%20555 and the rest of the query string is kept.
        Assert.Equal("https://crm.example.com/find?phone=%2B1%20555&src=phone",
            CrmLookup.Build("https://crm.example.com/find?phone={phone}&src=phone", "+1 555")!.AbsoluteUri);
        // With no placeholder in the template, the number is appended to its end.
        Assert.Equal("https://crm.example.com/find?phone=555",
            CrmLookup.Build("https://crm.example.com/find?phone=", "555")!.AbsoluteUri);
    }

    [Theory]
    [InlineData("http://crm.example.com/find?phone={phone}", "555")]
    [InlineData("https://user@crm.example.com/find?phone={phone}", "555")]
    [InlineData("https://crm.example.com:44", "3")]
    [InlineData("", "555")]
    [InlineData("https://crm.example.com/find?phone={phone}", " ")]
    public void UnsafeOrMissingTemplatesGiveNoLink(string template, string number)
    {
        Assert.Null(CrmLookup.Build(template, number));
    }
}
