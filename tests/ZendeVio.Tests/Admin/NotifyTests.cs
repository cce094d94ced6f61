/*
 * Checks payment notices sent on request through the Notify endpoints, and SMS notices sent by the
 * Schedule endpoints, by reading back what the outgoing mail and SMS gateways recorded. NewOrder
 * writes orders and their lines straight into the database, so each test sets statuses, end dates
 * and creation times exactly. Expected texts are rebuilt from the live SysConfig templates with
 * the same placeholders filled in, so the tests follow whatever wording is configured. The
 * Schedule endpoints are called on an anonymous client, so they must run without a sign-in.
 */
using Microsoft.EntityFrameworkCore;
using Xunit;
using ZendeVio.Core.Entities;
using ZendeVio.Infrastructure.Data.Repositories;
using ZendeVio.Tests.Web;

namespace ZendeVio.Tests.Admin;

/// <summary> Payment notices by mail and SMS (Notify), and the scheduled SMS notices (Schedule), through the stand-ins. </summary>
public class NotifyTests : IClassFixture<AdminFactory>
{
    private readonly AdminFactory _admin;
    public NotifyTests(AdminFactory admin) => _admin = admin;

    /// <summary>
    /// Reads one live SysConfig value; SingleAsync throws when the key has no live row, or more
    /// than one.
    /// </summary>
    private static async Task<string> Config(string key)
    {
        using var db = TestDb.Context();
        return (await db.SysConfig.SingleAsync(c => c.Key == key && c.DeleteDatetime == null)).Value;
    }

    /// <summary> An order of the user with one line a product (rental, returned after use) per end date given. </summary>
    private static async Task<OrderMain> NewOrder(User user, int status, int paymentStatus, int detailStatus, int buyType, params DateTime[] endDates)
    {
        // Each order gets its own product, category and freight type, so lines from different
        // tests never share a product.
        var product = await TestData.NewProduct((await TestData.NewCategory()).Id, (await TestData.NewFreightType()).Id);
        using var db = TestDb.Context();
        (await db.ProductMain.SingleAsync(p => p.Id == product.Id)).EN_Recovery = 1;
        await db.SaveChangesAsync();
        // TenantMobile is "09" followed by eight random digits, ten digits in all, which lets the
        // agent test find the tenant's own SMS by that number.
        var main = await new EFRepository<OrderMain>(db).AddAsync(new OrderMain
        {
            UserId = user.Id, OrderNum = TestData.Unique("O"), TenantName = "Tenant " + user.Id, TenantMobile = "09" + Random.Shared.Next(10000000, 99999999),
            EN_Status = status, EN_PaymentStatus = paymentStatus, EN_Source = 100, EN_PayMethod = 100, EN_ShippingMethod = 200, OwnerStoreId = -1, Remark = "Ring twice",
        }, 1);
        // Adds one line per end date. Each line starts the day after the same day one month
        // earlier, so an end on day 20 starts on day 21 of the month before. Every line costs 1000
        // for a quantity of 1.
        foreach (var end in endDates)
            await new EFRepository<OrderDetail>(db).AddAsync(new OrderDetail
            {
                OrderId = main.Id, ProductId = product.Id, ProductName = product.Name, ProductCode = product.ProductCode, FreightTypeId = product.FreightTypeId,
                EN_PeriodType = 200, UnitPrice = 1000, Qty = 1, StartDate = end.AddMonths(-1).AddDays(1), EndDate = end, EN_BuyType = buyType, EN_Status = detailStatus,
            }, 1);
        return main;
    }

    /// <summary> Every SMS the gateway stand-in kept for the number (the agent account gets one list a run, so there may be several). </summary>
    private static IEnumerable<string> AgentSms(string mobile, [System.Runtime.CompilerServices.CallerFilePath] string here = "")
    {
        // Messages are read from ZV_SMS_OUT when it is set. Otherwise they come from
        // stubs/.run/sms, three levels above the calling source file, whose path CallerFilePath
        // fills in at compile time.
        var dir = Environment.GetEnvironmentVariable("ZV_SMS_OUT");
        dir = string.IsNullOrEmpty(dir) ? Path.Combine(Path.GetDirectoryName(here)!, "../../../stubs/.run/sms") : dir;
        // Every JSON file is parsed, and a message is kept when dstaddr equals the number; ToList
        // reads them all at once.
        return Directory.GetFiles(dir, "*.json").Select(f => System.Text.Json.JsonDocument.Parse(File.ReadAllText(f)).RootElement)
            .Where(m => m.GetProperty("dstaddr").GetString() == mobile).Select(m => m.GetProperty("smbody").GetString()).ToList();
    }

    [Fact]
    public async Task PaymentNoticeGoesByMailAndSms()
    {
        var (_, store, _) = await TestData.NewShop();
        var user = await TestData.NewUser(100, store.Id);
        // The single line at 1000 is what makes the mail's total due read 1,000.
        var order = await NewOrder(user, 200, 100, 200, 100, DateTime.Today.AddMonths(1));
        await TestData.Add(new OrderAddress { OrderId = order.Id, EN_Type = 100, Receiver = "Receiver R", Mobile = "0911222333", ZipCode = "100", County = "臺北市", City = "中正區", Address = "Home Rd 9" });
        var client = await _admin.SignedIn();
        var email = TestData.Unique("pay") + "@example.test";
        await client.Send(HttpMethod.Post, "/api/Notify/SendPaymentMail", new { receiver = email, orderId = order.Id });

        var mail = await StandIns.LastMail(email);
        Assert.Equal(await Config("SYSTEM_NAME") + "付款通知信", mail.Subject);
        var webRoot = await Config("UrlZendeVio");
        // Each part must appear in the HTML body: order number, tenant, receiver, shipping label,
        // the zip, county, city and street joined as one address, remark, ATM payment, the total,
        // and the link made of UrlZendeVio followed directly by order/{id}.
        foreach (var part in new[] { order.OrderNum, order.TenantName, "Receiver R", "到府收送", "100 臺北市中正區Home Rd 9", "Ring twice", "ATM", "應付總額：1,000", $"{webRoot}order/{order.Id}" })
            Assert.Contains(part, mail.HtmlBody);
        // With no "{" left, every template placeholder was filled; the pickup wording must be
        // absent for a home delivery.
        Assert.DoesNotContain("{", mail.HtmlBody);
        Assert.DoesNotContain("自取", mail.HtmlBody);

        // picked up at a store: the store's block instead of the home address
        var (market, shop, _) = await TestData.NewShop();
        var pickUp = await NewOrder(user, 200, 100, 200, 100, DateTime.Today.AddMonths(1));
        await TestData.Add(new OrderAddress { OrderId = pickUp.Id, EN_Type = 100, StoreId = shop.Id, Receiver = "Receiver S", Mobile = "0911222333" });
        using (var db = TestDb.Context())
        {
            (await db.OrderMain.SingleAsync(o => o.Id == pickUp.Id)).EN_ShippingMethod = 100;
            await db.SaveChangesAsync();
        }
        await client.Send(HttpMethod.Post, "/api/Notify/SendPaymentMail", new { receiver = "s" + email, orderId = pickUp.Id });
        var storeMail = (await StandIns.LastMail("s" + email)).HtmlBody;
        // The store block joins the market and shop names with a space, then gives the shop's
        // county, city and street; no address label appears.
        Assert.Contains($"{market.Name} {shop.Name}，{shop.County}{shop.City}{shop.Address}", storeMail);
        Assert.DoesNotContain("地址", storeMail);

        await client.Send(HttpMethod.Post, "/api/Notify/SendPaymentSMS", new { receiver = user.Username, orderId = order.Id });
        // The user's username serves as the number here; the expected text is the configured
        // template with {webRoot} and {orderId} replaced.
        Assert.Equal((await Config("簡訊範本_付款通知")).Replace("{webRoot}", webRoot).Replace("{orderId}", order.Id.ToString()), await StandIns.LastSms(user.Username));

        // A negative order id matches no order and is refused with 611; a member created with
        // right 5100 is refused the SMS with 401.
        Assert.Equal(611, await client.Refused(HttpMethod.Post, "/api/Notify/SendPaymentMail", new { receiver = email, orderId = -order.Id }));
        var member = await _admin.MemberWith(client, 5100);
        Assert.Equal(401, await member.Refused(HttpMethod.Post, "/api/Notify/SendPaymentSMS", new { receiver = user.Username, orderId = order.Id }));
    }

    [Fact]
    public async Task ScheduleTextsRentalsEndingInTwoDaysTodayAndOrdersUnpaidSinceYesterday()
    {
        var (_, store, _) = await TestData.NewShop();
        var (soon, today, unpaid) = (await TestData.NewUser(100, store.Id), await TestData.NewUser(100, store.Id), await TestData.NewUser(100, store.Id));
        // counted: rented lines in use, ending on the day; not counted: another end day, a line already renewed, a bought line (加購)
        await NewOrder(soon, 700, 300, 700, 100, DateTime.Today.AddDays(2), DateTime.Today.AddDays(2), DateTime.Today.AddDays(3));
        var renewed = await NewOrder(soon, 700, 300, 700, 100, DateTime.Today.AddDays(2));
        await NewOrder(soon, 700, 300, 700, 500, DateTime.Today.AddDays(2));
        await NewOrder(today, 700, 300, 700, 100, DateTime.Today);
        // Created three hours before today's midnight, so late yesterday, and still at status 200
        // with payment status 100.
        var late = await NewOrder(unpaid, 200, 100, 200, 100, DateTime.Today.AddMonths(1));
        using (var db = TestDb.Context())
        {
            (await db.OrderDetail.SingleAsync(d => d.OrderId == renewed.Id)).EN_RenewStatus = 100;
            (await db.OrderMain.SingleAsync(o => o.Id == late.Id)).CreateDatetime = DateTime.Today.AddHours(-3);
            await db.SaveChangesAsync();
        }
        // an order placed by the agent account texts its tenant, and the agent gets one list
        var agentName = await Config("佳醫代客下單帳號");
        User agent;
        // The agent account is the user named in config. It is reused if it exists; otherwise it
        // is created with that name as its mobile, so SMS to it are found by the same string.
        using (var db = TestDb.Context())
            agent = await db.User.FirstOrDefaultAsync(u => u.Username == agentName && u.DeleteDatetime == null)
                ?? await new EFRepository<User>(db).AddAsync(new User { Username = agentName, Name = "Agent", Mobile = agentName, Type = 100, Status = 1, StoreId = -1 }, 1);
        var byAgent = await NewOrder(agent, 700, 300, 700, 100, DateTime.Today.AddDays(2));

        var anon = await _admin.SignedIn(null);
        var webRoot = await Config("UrlZendeVio");
        await anon.Send(HttpMethod.Get, "/api/Schedule/SmsNotifyUpcomingExpiry");
        Assert.Equal((await Config("簡訊範本_即將到期通知")).Replace("{webRoot}", webRoot).Replace("{DetailCount}", "2"), await StandIns.LastSms(soon.Username));
        // The tenant of the agent's order gets the agent template with a count of 1, and one of
        // the agent's lists holds the order number and tenant name separated by a space.
        Assert.Equal((await Config("簡訊範本_即將到期通知_佳醫代客下單")).Replace("{webRoot}", webRoot).Replace("{DetailCount}", "1"), await StandIns.LastSms(byAgent.TenantMobile));
        Assert.Contains(AgentSms(agentName), m => m.Contains(byAgent.OrderNum + " " + byAgent.TenantName));

        await anon.Send(HttpMethod.Get, "/api/Schedule/SmsNotifyExpiry");
        // Only the line ending today counts here, which gives 1.
        Assert.Equal((await Config("簡訊範本_到期通知")).Replace("{webRoot}", webRoot).Replace("{DetailCount}", "1"), await StandIns.LastSms(today.Username));

        await anon.Send(HttpMethod.Get, "/api/Schedule/SmsNotifyUnpaid");
        // The unpaid notice reuses the payment template, filled with the late order's id.
        Assert.Equal((await Config("簡訊範本_付款通知")).Replace("{webRoot}", webRoot).Replace("{orderId}", late.Id.ToString()), await StandIns.LastSms(unpaid.Username));
    }
}
