using ZendeVio.Core.Entities;
using ZendeVio.Core.Helpers;
using Store = ZendeVio.Core.Entities.Store;
using ZendeVio.Infrastructure.Data.Repositories;

namespace ZendeVio.Tests;

/// <summary>
/// Rows the storefront jobs read (market, store and its staff, category, products, prices, stock, freight, floor fees,
/// post codes), inserted through the program's own EFRepository over the test database. Names are unique per call.
/// </summary>
public static class TestData
{
    private static readonly SemaphoreSlim ConfigLock = new(1, 1);

    public static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..10];

    /// <summary> Inserts the row as EFRepository.AddAsync does (creator 1) and returns it with its Id. </summary>
    public static async Task<T> Add<T>(T entity) where T : class, IBaseEntity
    {
        using var db = TestDb.Context();
        return await new EFRepository<T>(db).AddAsync(entity, 1);
    }

    public static async Task AddRange<T>(params T[] entities) where T : class, IBaseEntity
    {
        using var db = TestDb.Context();
        await new EFRepository<T>(db).AddRangeAsync(entities, 1);
    }

    public static Task<Market> NewMarket(short isCodFreight = 0) => Add(new Market
    {
        Name = Unique("Market"), Title = "Market Co.", TaxNo = "12345678", Phone = "02-1234-5678", County = "臺北市", City = "中正區",
        ZipCode = "100", Address = "Test Rd 1", Status = 1, Is_CodFreight = isCodFreight,
    });

    public static Task<Store> NewStore(long marketId) => Add(new Store
    {
        MarketId = marketId, Name = Unique("Store"), ShortName = "S", Status = 1, Phone = "02-2222-3333", ZipCode = "100", County = "臺北市",
        City = "中正區", Address = "Shop Rd 2", ReferrerCode = Unique("R"),
    });

    /// <summary>
    /// A user whose password is hashed as AuthService.Signup does. Type 200 is store staff (signs in with an e-mail address,
    /// where MailModelService sends its mails), 100 a customer (signs in with a mobile number, where SMS go).
    /// </summary>
    public static Task<User> NewUser(short type, long storeId, string password = "abc123", string email = null)
    {
        var salt = CryptographicHelper.GetRandomNumber(6);
        var username = type == 200 ? Unique("staff") + "@example.test" : "09" + Random.Shared.Next(10000000, 99999999);
        return Add(new User
        {
            Username = username, Name = "Test " + username, Mobile = type == 200 ? "0911000000" : username, Email = email ?? (type == 200 ? username : username + "@example.test"),
            Type = type, Status = 1, StoreId = storeId, Salt = salt, Hash = CryptographicHelper.GetSHA256Hash(salt + password.ToLower().Trim()),
            County = "臺北市", City = "中正區", ZipCode = "100", Address = "Home Rd 3",
        });
    }

    /// <summary> A market, a store of it with a ReferrerCode, and a signed-up staff user (type 200) of that store. </summary>
    public static async Task<(Market market, Store store, User staff)> NewShop(string password = "abc123")
    {
        var market = await NewMarket();
        var store = await NewStore(market.Id);
        var staff = await NewUser(200, store.Id, password);
        return (market, store, staff);
    }

    public static Task<ProductCategory> NewCategory(long? parentId = null, short status = 1) =>
        Add(new ProductCategory { ParentId = parentId, Name = Unique("Cat"), Status = status, Sort = 1 });

    /// <summary> A product on the shelf (status 1); type 100 單品 counts its own stock, 200 組合 only that of its bundled parts. </summary>
    public static Task<ProductMain> NewProduct(long categoryId, long freightTypeId, int monthly = 1000, int weekly = 300, short status = 1, string name = null, int type = 100) =>
        Add(new ProductMain
        {
            EN_ProductType = type, CategoryId = categoryId, FreightTypeId = freightTypeId, Name = name ?? Unique("Product"), ProductCode = Unique("P"), ModelNo = Unique("M"),
            SalePrice = monthly * 10, MonthlyCharge = monthly, WeeklyCharge = weekly, SalePriceCost = monthly * 5, MonthlyCost = monthly / 2,
            WeeklyCost = weekly / 2, Deposit = 0, ConsumableFee = 0, CoverImage = "cover.jpg", Pictures = "[]", Brief = "brief", Content = "content", Status = status,
        });

    /// <summary> mainId offers productId as a 贈品(100), 組合品(150), 耗材(200) or 加購(300). </summary>
    public static Task<ProductRelation> Relate(long mainId, long productId, int relationType, int bundleQty = 1) =>
        Add(new ProductRelation { MainProductId = mainId, ProductId = productId, EN_RelationType = relationType, BundleQty = bundleQty });

    public static Task<MarketProductPrice> MarketPrice(long marketId, long productId, int monthly, int weekly) => Add(new MarketProductPrice
    {
        MarketId = marketId, ProductId = productId, MonthlyCharge = monthly, WeeklyCharge = weekly, SalePrice = monthly * 10,
        MonthlyCost = monthly / 2, WeeklyCost = weekly / 2, SalePriceCost = monthly * 5,
    });

    public static Task<StoreProductPrice> StorePrice(long storeId, long productId, int monthly, int weekly) => Add(new StoreProductPrice
    {
        StoreId = storeId, ProductId = productId, MonthlyCharge = monthly, WeeklyCharge = weekly, SalePrice = monthly * 10,
        MonthlyCost = monthly / 2, WeeklyCost = weekly / 2, SalePriceCost = monthly * 5,
    });

    /// <summary> count stock rows of the product; status 100 可租用 (in the warehouse, StoreId -1), 900 展示中 at a store. </summary>
    public static async Task<List<Stock>> NewStocks(long productId, int count, short status = 100, long storeId = -1, long? seatWidthAttrId = null)
    {
        var stocks = Enumerable.Range(0, count).Select(_ => new Stock
        {
            ProductId = productId, PropertyNo = Unique("PN"), AblNo = Unique("A"), CoverImage = "", Status = status, StoreId = storeId,
            SeatWidthAttrId = seatWidthAttrId,
        }).ToArray();
        await AddRange(stocks);
        return stocks.ToList();
    }

    public static Task<ProductAttributes> NewSeatWidth(int sort = 1) =>
        Add(new ProductAttributes { EN_Type = 100, Name = Unique("W"), EN_Status = 1, Sort = sort });

    public static Task<FreightType> NewFreightType() => Add(new FreightType { Name = Unique("FT"), Status = 1 });

    /// <summary> A freight area holding the zip codes, and the base rate of the type in it. </summary>
    public static async Task<FreightArea> NewFreightArea(long typeId, decimal freightage, params string[] zips)
    {
        var area = await Add(new FreightArea
        {
            Name = Unique("Area"), ModelNo = "", Status = 1,
            ZipCodes = zips.Select(z => new ZendeVio.Core.Models.PostCode { Zip = z, Name = "Zip " + z }).ToList().ToJson(),
        });
        await Add(new Freight { TypeId = typeId, AreaId = area.Id, Freightage = freightage });
        return area;
    }

    public static Task<MarketFreight> MarketFreight(long marketId, long typeId, long areaId, decimal freightage) =>
        Add(new MarketFreight { MarketId = marketId, TypeId = typeId, AreaId = areaId, Freightage = freightage });

    public static Task<StoreFreight> StoreFreight(long storeId, long typeId, long areaId, decimal freightage) =>
        Add(new StoreFreight { StoreId = storeId, TypeId = typeId, AreaId = areaId, Freightage = freightage });

    public static Task MarketFloorFees(long marketId, params (int floor, decimal fee)[] fees) =>
        AddRange(fees.Select(f => new MarketFloorFee { MarketId = marketId, Floor = f.floor, Fee = f.fee }).ToArray());

    public static Task StoreFloorFees(long storeId, params (int floor, decimal fee)[] fees) =>
        AddRange(fees.Select(f => new StoreFloorFee { StoreId = storeId, Floor = f.floor, Fee = f.fee }).ToArray());

    public static Task<PostCode> NewPostCode(string zip, string name) => Add(new PostCode { Zip = zip, Name = name });

    /// <summary> A zip code no other test uses ("9" + five digits). </summary>
    public static string NewZip() => "9" + Random.Shared.Next(10000, 99999);

    /// <summary>
    /// The id a SysConfig key names (輔具分類編號_輪椅, 運費類型編號_居家照顧床, ...). When the key is unset (-1), create() makes the row and the key is pointed at it,
    /// once for the whole test run.
    /// </summary>
    public static async Task<long> ConfiguredId(string key, Func<Task<long>> create)
    {
        await ConfigLock.WaitAsync();
        try
        {
            using var db = TestDb.Context();
            var repo = new EFRepository<SysConfig>(db);
            var config = await repo.FirstOrDefaultAsync(c => c.Key == key && c.DeleteDatetime == null);
            if (config != null && long.TryParse(config.Value, out var id) && id > 0)
                return id;
            id = await create();
            if (config == null)
                await repo.AddAsync(new SysConfig { Key = key, Value = id.ToString(), Modiable = true }, 1);
            else
            {
                config.Value = id.ToString();
                await repo.UpdateAsync(config, 1);
            }
            return id;
        }
        finally { ConfigLock.Release(); }
    }

    /// <summary> The wheelchair category (輔具分類編號_輪椅): products in it are offered by seat width. </summary>
    public static Task<long> WheelchairCategoryId() => ConfiguredId("輔具分類編號_輪椅", async () => (await NewCategory()).Id);

    /// <summary> The care-bed freight type (運費類型編號_居家照顧床): items of it pay floor fees. </summary>
    public static Task<long> BedFreightTypeId() => ConfiguredId("運費類型編號_居家照顧床", async () => (await NewFreightType()).Id);
}
