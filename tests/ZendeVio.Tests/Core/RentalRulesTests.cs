/*
 * Pins the rental period arithmetic in OrderHelper and the password rule in WU with table-driven
 * cases.
 */
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Su;
using Xunit;

namespace ZendeVio.Tests.Core;

public class RentalRulesTests
{
    /// <summary>
    /// Period type values as they are passed to OrderHelper.
    /// </summary>
    private const int Week = 100, Month = 200;

    /// <summary>
    /// A partial period counts as whole. 1 to 8 January is 8 days, so 2 weeks. 15 January to 20
    /// March is two full months to 14 March plus six days, so 3. 31 January to 28 February is one
    /// month, and a missing start gives 0.
    /// </summary>
    [Theory]
    [InlineData(Week, "2026-01-01", "2026-01-07", 1)]
    [InlineData(Week, "2026-01-01", "2026-01-08", 2)]
    [InlineData(Month, "2026-01-15", "2026-02-14", 1)]
    [InlineData(Month, "2026-01-15", "2026-03-20", 3)]
    [InlineData(Month, "2026-01-31", "2026-02-28", 1)]
    [InlineData(Week, null, "2026-01-08", 0)]
    public void PeriodQtyCountsWholePeriodsBothEndsIncluded(int type, string start, string end, int qty)
    {
        Assert.Equal(qty, OrderHelper.PeriodQty(type, start == null ? null : DateTime.Parse(start), DateTime.Parse(end)));
    }

    /// <summary>
    /// Two weeks from 1 January end on 14 January. A month from 31 March ends on 30 April, and a
    /// quantity of 0 ends like one month.
    /// </summary>
    [Theory]
    [InlineData(Week, "2026-01-01", 2, "2026-01-14")]
    [InlineData(Month, "2026-01-31", 2, "2026-03-31")]
    [InlineData(Month, "2026-03-31", 1, "2026-04-30")]
    [InlineData(Month, "2026-01-15", 0, "2026-02-14")]
    public void GetEndDateEndsTheLastPeriodTheDayBeforeTheNextStarts(int type, string start, int qty, string end)
    {
        Assert.Equal(DateTime.Parse(end), OrderHelper.GetEndDate(DateTime.Parse(start), type, qty));
    }

    [Fact]
    public void AnEndedFirstPeriodIsExtendedToCoverToday()
    {
        // Starting nine days ago, the first week ended three days ago. The end therefore moves to
        // the close of the second week: -9 + 14 - 1 = 4 days from today.
        var end = OrderHelper.GetEndDate(DateTime.Today.AddDays(-9), Week);
        Assert.Equal(DateTime.Today.AddDays(4), end);
    }

    /// <summary>
    /// Space-padded input passes. 4 and 16 characters fail, as do letters only and digits only.
    /// </summary>
    [Theory]
    [InlineData("abc123", true)]
    [InlineData(" Abc123 ", true)]
    [InlineData("abcdef", false)]
    [InlineData("123456", false)]
    [InlineData("ab12", false)]
    [InlineData("abcdefgh12345678", false)]
    public void PasswordsNeedSixToFifteenCharactersWithLettersAndDigits(string password, bool ok)
    {
        Assert.Equal(ok, WU.VerifyComplexity(password));
    }
}
