/*
 * Exercises an order's payment receipts and contracts over HTTP. Upload posts a fixed image as a
 * multipart form. The tests then read the receipt and contract lists, reply payment and delete a
 * receipt. The first test follows an order forced to main and payment status 200 along the whole
 * path and checks the resulting database rows. The second shows that another customer gets error
 * code 404 on every endpoint, and that a reply on a fresh order changes only the payment status.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static ZendeVio.Tests.Web.OrderFlow;

namespace ZendeVio.Tests.Web;

/// <summary> Payment receipts and contracts (UploadImage, GetReceiptList, GetContractList, DeleteReceipt, ReceiptReply). </summary>
public class OrderReceiptTests : IClassFixture<WebFactory>
{
    private readonly WebFactory _web;
    public OrderReceiptTests(WebFactory web) => _web = web;

    /// <summary>
    /// Fixed image bytes, sent as the file in every upload.
    /// </summary>
    private static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");

    /// <summary>
    /// Internal so the renewal tests can upload against a negated order id; the content type stays
    /// image/png whatever fileName is, so only the name changes between uploads.
    /// </summary>
    internal static Task<HttpResponseMessage> Upload(HttpClient c, long orderId, string type, string fileName = "receipt.png")
    {
        var form = new MultipartFormDataContent { { new StringContent(orderId.ToString()), "orderId" }, { new StringContent(type), "type" } };
        var file = new ByteArrayContent(Png);
        file.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        form.Add(file, "file", fileName);
        return c.PostAsync("/api/Order/UploadImage", form);
    }

    [Fact]
    public async Task CustomerUploadsReceiptAndContractThenRepliesPayment()
    {
        var (productId, zip, _) = await NewRentable();
        var (client, _) = await _web.NewCustomer();
        var id = (await PlaceOrder(client, productId, zip))["id"]!.GetValue<long>();
        await SetState(id, 200, 200); // 待付款: the back-office has turned the inquiry into an order

        var r = await Upload(client, id, "receipt");
        // The response body is the stored path: it is checked to sit under /upload/ and is later
        // compared with quotes trimmed.
        var path = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode, path);
        Assert.StartsWith("/upload/", path);
        // A contract upload goes to its own list, so each list below holds exactly one entry.
        Assert.Equal(HttpStatusCode.OK, (await Upload(client, id, "contract")).StatusCode);

        var receipts = JsonNode.Parse(await client.GetStringAsync("/api/Order/GetReceiptList?id=" + id))!.AsArray();
        Assert.Equal(path.Trim('"'), receipts.Single()!["imgSrc"]!.GetValue<string>());
        Assert.Single(JsonNode.Parse(await client.GetStringAsync("/api/Order/GetContractList?id=" + id))!.AsArray());

        // The reply takes no body; on an order at status 200 it moves the main status to 210 and
        // the payment status to 200, and stamps PaymentDatetime.
        Assert.Equal(HttpStatusCode.OK, (await client.PatchAsync("/api/Order/ReceiptReply?id=" + id, null)).StatusCode);
        using (var db = TestDb.Context())
        {
            var main = await db.OrderMain.SingleAsync(o => o.Id == id);
            Assert.Equal((210, 200), (main.EN_Status, main.EN_PaymentStatus));
            Assert.NotNull(main.PaymentDatetime);
        }

        var receiptId = receipts.Single()!["id"]!.GetValue<long>();
        // Deleting by the receipt's own id empties the list, because GetReceiptList leaves out the
        // deleted row.
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync("/api/Order/DeleteReceipt?id=" + receiptId)).StatusCode);
        Assert.Empty(JsonNode.Parse(await client.GetStringAsync("/api/Order/GetReceiptList?id=" + id))!.AsArray());
    }

    [Fact]
    public async Task OnlyTheOrdersOwnerHandlesItsReceipts()
    {
        var (productId, zip, _) = await NewRentable();
        var (client, _) = await _web.NewCustomer();
        var (other, _) = await _web.NewCustomer();
        var id = (await PlaceOrder(client, productId, zip))["id"]!.GetValue<long>();
        Assert.Equal(HttpStatusCode.OK, (await Upload(client, id, "receipt")).StatusCode);
        var receiptId = JsonNode.Parse(await client.GetStringAsync("/api/Order/GetReceiptList?id=" + id))!.AsArray().Single()!["id"]!.GetValue<long>();

        // Every endpoint answers another customer with error code 404, whether addressed by order
        // id or by receipt id.
        Assert.Equal(404, await ErrorCode(await Upload(other, id, "receipt")));
        Assert.Equal(404, await ErrorCode(await other.GetAsync("/api/Order/GetReceiptList?id=" + id)));
        Assert.Equal(404, await ErrorCode(await other.GetAsync("/api/Order/GetContractList?id=" + id)));
        Assert.Equal(404, await ErrorCode(await other.DeleteAsync("/api/Order/DeleteReceipt?id=" + receiptId)));
        Assert.Equal(404, await ErrorCode(await other.PatchAsync("/api/Order/ReceiptReply?id=" + id, null)));
        // This request differs from the accepted ones only by its .pdf name, so the refusal with
        // 999 rests on the file name.
        Assert.Equal(999, await ErrorCode(await Upload(client, id, "receipt", "receipt.pdf"))); // only images are taken
        // Neither the other customer's upload nor the .pdf upload added a row.
        Assert.Single(JsonNode.Parse(await client.GetStringAsync("/api/Order/GetReceiptList?id=" + id))!.AsArray());

        // A reply on an order not yet awaiting payment marks the payment only.
        Assert.Equal(HttpStatusCode.OK, (await client.PatchAsync("/api/Order/ReceiptReply?id=" + id, null)).StatusCode);
        using var db = TestDb.Context();
        var main = await db.OrderMain.SingleAsync(o => o.Id == id);
        // Main status stays at 100 from placement while payment moves to 200, unlike the 210
        // reached from status 200 in the first test.
        Assert.Equal((100, 200), (main.EN_Status, main.EN_PaymentStatus));
    }
}
