-- ZendeVio report views: the 15 V* DbSets of DBContext, computed from the tables of schema.sql.
-- Address types: 100 delivery, 200 takeback, 300 invoice. Stock types: 100 rental (Stock), 200 OEM (OemStock; Id negated in VRecycleQcList).

-- Helper: newest live address of each order and address type.
CREATE OR REPLACE VIEW "VOrderAddressLatest" AS
SELECT DISTINCT ON ("OrderId", "EN_Type") *
FROM "OrderAddress"
WHERE "DeleteDatetime" IS NULL
ORDER BY "OrderId", "EN_Type", "Id" DESC;

-- Helper: newest live recycle slip of each stock, per recycle type (100 rental, 200 OEM).
CREATE OR REPLACE VIEW "VStockLastRecycle" AS
SELECT DISTINCT ON (rm."EN_Type", rds."StockId")
    rm."EN_Type", rds."StockId", rm."Id" AS "RecycleMainId", rm."OrderMainId", rd."OrderDetailId",
    rm."RecycleNum", rm."ReceivedDate", rm."EN_Status"
FROM "RecycleDetailStock" rds
JOIN "RecycleDetail" rd ON rd."Id" = rds."RecycleDetailId" AND rd."DeleteDatetime" IS NULL
JOIN "RecycleMain" rm ON rm."Id" = rd."RecycleId" AND rm."DeleteDatetime" IS NULL
WHERE rds."DeleteDatetime" IS NULL
ORDER BY rm."EN_Type", rds."StockId", rm."Id" DESC;

-- OEM stock events (cleaning bills) with stock, product, seat width and the model's cleaning charge name.
CREATE OR REPLACE VIEW "VOemStockEventReport" AS
SELECT e."Id", e."CreatorId", e."CreateDatetime", e."ModifierId", e."ModifyDatetime", e."DeleteDatetime",
    e."EN_Type" AS "EN_EventType", e."EN_Verified", e."StockId", e."EventDate", e."Charge", e."Memo",
    s."PropertyNo", s."SeatWidthAttrId", pa."Name" AS "SeatWidthAttrName", s."ProductId",
    p."Name" AS "ProductName", p."ProductCode", COALESCE(p."MarketId", -1) AS "MarketId", p."ModelNo",
    (SELECT c."Name" FROM "OemCharge" c
     WHERE c."DeleteDatetime" IS NULL AND c."EN_Type" = 100 AND c."ModelNo" = p."ModelNo"
     ORDER BY (c."MarketId" = p."MarketId") DESC, c."Id" LIMIT 1) AS "ChargeName"
FROM "OemStockEventLog" e
JOIN "OemStock" s ON s."Id" = e."StockId"
LEFT JOIN "OemProductMain" p ON p."Id" = s."ProductId"
LEFT JOIN "ProductAttributes" pa ON pa."Id" = s."SeatWidthAttrId"
WHERE e."DeleteDatetime" IS NULL;

-- OEM stock repairs (repair bills) with stock and product.
CREATE OR REPLACE VIEW "VOemStockRepairingReport" AS
SELECT r."Id", r."CreatorId", r."CreateDatetime", r."ModifierId", r."ModifyDatetime", r."DeleteDatetime",
    r."StockId", r."RepaireDate", r."Items", r."Staff", r."EN_Status" AS "EN_RepairingStatus", r."Cost",
    r."EN_Verified", r."Memo", s."ProductId", s."SeatWidthAttrId", pa."Name" AS "SeatWidthAttrName",
    COALESCE(s."CoverImage", p."CoverImage") AS "CoverImage", s."PropertyNo", s."Status" AS "EN_StockStatus",
    s."CreateDatetime" AS "StockInDatetime", p."ProductCode", p."Name" AS "ProductName",
    COALESCE(p."MarketId", -1) AS "MarketId"
FROM "OemStockRepairing" r
JOIN "OemStock" s ON s."Id" = r."StockId"
LEFT JOIN "OemProductMain" p ON p."Id" = s."ProductId"
LEFT JOIN "ProductAttributes" pa ON pa."Id" = s."SeatWidthAttrId";

-- Operating report: one row per live rental line; revenue month is the line's verified month.
CREATE OR REPLACE VIEW "VOperatingRentalReport" AS
SELECT d."Id", d."CreatorId", d."CreateDatetime", d."ModifierId", d."ModifyDatetime", d."DeleteDatetime",
    m."OrderNum", m."EN_Type", m."TenantName", da."Receiver" AS "DeliveryReceiver", m."EN_Source",
    m."EN_PayMethod", m."EN_ShippingMethod", m."OwnerStoreId", os."Name" AS "OwnerStoreName",
    os."ShortName" AS "OwnerStoreShortName", COALESCE(os."MarketId", -1) AS "OwnerMarketId",
    m."EN_PaymentStatus", m."PaymentDatetime", m."Remark", m."Memo", d."Id" AS "DetailId", d."OrderId",
    d."ProductId", p."ModelNo", pa."Name" AS "SeatWidthAttrName", d."ProductCode", d."EN_PeriodType",
    d."UnitPrice", d."Qty", d."StartDate", d."EndDate", d."Cost", d."DeliveryFreightage",
    d."TakebackFreightage", d."EN_BuyType", d."EN_Status", d."EN_Verified", d."EN_FreightVerified",
    d."FreightVerifiedMonth", to_char(d."VerifiedMonth", 'YYYY-MM') AS "RevenueMonth",
    d."VerifiedMonth" AS "RevenueDate"
FROM "OrderDetail" d
JOIN "OrderMain" m ON m."Id" = d."OrderId" AND m."DeleteDatetime" IS NULL
LEFT JOIN "VOrderAddressLatest" da ON da."OrderId" = m."Id" AND da."EN_Type" = 100
LEFT JOIN "Store" os ON os."Id" = m."OwnerStoreId"
LEFT JOIN "ProductMain" p ON p."Id" = d."ProductId"
LEFT JOIN "ProductAttributes" pa ON pa."Id" = d."SeatWidthAttrId"
WHERE d."DeleteDatetime" IS NULL;

-- Rental lines with their live stock links (one row per stock; a line without stock has one row, Id = -line Id).
CREATE OR REPLACE VIEW "VOrderDetailWithStock" AS
SELECT COALESCE(ods."Id", -d."Id") AS "Id", d."CreatorId", d."CreateDatetime", d."ModifierId",
    d."ModifyDatetime", d."DeleteDatetime", d."Id" AS "OrderDetailId", d."ProductId",
    COALESCE(s."SeatWidthAttrId", d."SeatWidthAttrId") AS "SeatWidthAttrId", d."ProductName", d."ProductCode",
    ods."StockId", s."PropertyNo"
FROM "OrderDetail" d
LEFT JOIN "OrderDetailStock" ods ON ods."OrderDetailId" = d."Id" AND ods."DeleteDatetime" IS NULL
LEFT JOIN "Stock" s ON s."Id" = ods."StockId";

-- Other charges (freight, repair, consumables) of live orders with order, delivery receiver and owner store.
CREATE OR REPLACE VIEW "VOrderOtherReport" AS
SELECT o."Id", o."CreatorId", o."CreateDatetime", o."ModifierId", o."ModifyDatetime", o."DeleteDatetime",
    m."OrderNum", m."EN_Type" AS "EN_OrderType", m."EN_Source", m."TenantName",
    da."Receiver" AS "DeliveryReceiver", o."Id" AS "OtherId", o."OrderId", o."Description", o."Fee",
    o."EN_PaymentStatus", o."PaymentDatetime", o."EN_Type", o."RepaireDate", o."EN_Verified",
    o."VerifiedMonth", o."Memo", m."OwnerStoreId", os."Name" AS "OwnerStoreName",
    os."ShortName" AS "OwnerStoreShortName", os."MarketId" AS "OwnerMarketId"
FROM "OrderOther" o
JOIN "OrderMain" m ON m."Id" = o."OrderId" AND m."DeleteDatetime" IS NULL
LEFT JOIN "VOrderAddressLatest" da ON da."OrderId" = m."Id" AND da."EN_Type" = 100
LEFT JOIN "Store" os ON os."Id" = m."OwnerStoreId"
WHERE o."DeleteDatetime" IS NULL;

-- Rental report: one row per live rental line with order, three addresses, stores, market and category.
CREATE OR REPLACE VIEW "VOrderRentalReport" AS
SELECT d."Id", d."CreatorId", m."CreateDatetime", d."ModifierId", d."ModifyDatetime", d."DeleteDatetime",
    m."Id" AS "OrderMainId", d."Id" AS "OrderDetailId", d."OriginalId" AS "OrderDetailOriginalId",
    m."OrderNum", m."EN_Type", m."TenantName", m."TenantPhone", m."TenantMobile", m."Email",
    m."EN_RentedFor", m."EN_PayMethod", m."EN_ShippingMethod", m."EN_Source", m."Remark",
    da."Receiver" AS "DeliveryReceiver", da."Mobile" AS "DeliveryMobile", da."ZipCode" AS "DeliveryZipCode",
    da."County" AS "DeliveryCounty", da."City" AS "DeliveryCity", da."Address" AS "DeliveryAddress",
    da."StoreId" AS "DeliveryStoreId", ds."Name" AS "DeliveryStoreName",
    ta."Receiver" AS "TakebackReceiver", ta."Mobile" AS "TakebackMobile", ta."ZipCode" AS "TakebackZipCode",
    ta."County" AS "TakebackCounty", ta."City" AS "TakebackCity", ta."Address" AS "TakebackAddress",
    ta."StoreId" AS "TakebackStoreId", ts."Name" AS "TakebackStoreName",
    COALESCE(os."MarketId", -1) AS "OwnerMarketId", mk."Name" AS "OwnerMarketName", m."OwnerStoreId",
    os."Name" AS "OwnerStoreName", os."ShortName" AS "OwnerShortName", m."EN_BillType", m."EN_InvoiceType",
    m."MobileBarcode", m."InvoiceTaxNo", m."InvoiceTitle", m."EN_PaymentStatus",
    ia."Receiver" AS "InvoiceReceiver", ia."Mobile" AS "InvoiceMobile", ia."ZipCode" AS "InvoiceZipCode",
    ia."County" AS "InvoiceCounty", ia."City" AS "InvoiceCity", ia."Address" AS "InvoiceAddress",
    d."EN_BuyType", d."ProductId",
    CASE WHEN COALESCE(c."ParentId", 0) > 0 THEN c."ParentId" ELSE COALESCE(c."Id", -1) END AS "ParentCategoryId",
    CASE WHEN COALESCE(c."ParentId", 0) > 0 THEN pc."Name" ELSE c."Name" END AS "ParentCategoryName",
    COALESCE(c."Id", -1) AS "CategoryId", c."Name" AS "CategoryName", d."ProductCode",
    COALESCE(d."SeatWidthAttrId", -1) AS "SeatWidthAttrId", pa."Name" AS "SeatWidthAttrName",
    d."StartDate", d."EndDate", d."EN_PeriodType", d."UnitPrice", d."Qty", d."ConsumableFee", d."Deposit",
    d."DeliveryFreightage", d."TakebackFreightage", d."DeliveryFreightage" + d."TakebackFreightage" AS "Freightage",
    d."EN_Status" AS "EN_DetailStatus", d."EN_ShipPlace", d."EN_Verified", d."VerifiedMonth",
    d."EN_FreightVerified", d."FreightVerifiedMonth"
FROM "OrderDetail" d
JOIN "OrderMain" m ON m."Id" = d."OrderId" AND m."DeleteDatetime" IS NULL
LEFT JOIN "VOrderAddressLatest" da ON da."OrderId" = m."Id" AND da."EN_Type" = 100
LEFT JOIN "VOrderAddressLatest" ta ON ta."OrderId" = m."Id" AND ta."EN_Type" = 200
LEFT JOIN "VOrderAddressLatest" ia ON ia."OrderId" = m."Id" AND ia."EN_Type" = 300
LEFT JOIN "Store" ds ON ds."Id" = da."StoreId"
LEFT JOIN "Store" ts ON ts."Id" = ta."StoreId"
LEFT JOIN "Store" os ON os."Id" = m."OwnerStoreId"
LEFT JOIN "Market" mk ON mk."Id" = os."MarketId"
LEFT JOIN "ProductMain" p ON p."Id" = d."ProductId"
LEFT JOIN "ProductCategory" c ON c."Id" = p."CategoryId"
LEFT JOIN "ProductCategory" pc ON pc."Id" = c."ParentId"
LEFT JOIN "ProductAttributes" pa ON pa."Id" = d."SeatWidthAttrId"
WHERE d."DeleteDatetime" IS NULL;

-- Live rental stock (type 100) and OEM stock (type 200; the OemController reads Id as the OEM stock id) with last OEM event and last recycle slip.
CREATE OR REPLACE VIEW "VPendingStock" AS
SELECT s."Id", s."CreateDatetime", s."CreatorId", s."DeleteDatetime", s."ModifierId", s."ModifyDatetime",
    100 AS "EN_StockType", s."Id" AS "StockId", s."PropertyNo", s."Status" AS "EN_StockStatus",
    NULL::integer AS "EN_LastEventType", NULL::text AS "EventLogMemo",
    NULL::timestamp without time zone AS "LastEventDatetime", s."ProductId", p."Name" AS "ProductName",
    p."ProductCode", COALESCE(s."CoverImage", p."CoverImage") AS "CoverImage",
    COALESCE(st."MarketId", -1) AS "MarketId", s."SeatWidthAttrId", pa."Name" AS "SeatWidthAttrName",
    lr."RecycleMainId" AS "LastRecycleId", lr."ReceivedDate" AS "LastRecycleReceivedDate"
FROM "Stock" s
LEFT JOIN "Store" st ON st."Id" = s."StoreId"
LEFT JOIN "ProductMain" p ON p."Id" = s."ProductId"
LEFT JOIN "ProductAttributes" pa ON pa."Id" = s."SeatWidthAttrId"
LEFT JOIN "VStockLastRecycle" lr ON lr."EN_Type" = 100 AND lr."StockId" = s."Id"
WHERE s."DeleteDatetime" IS NULL
UNION ALL
SELECT o."Id", o."CreateDatetime", o."CreatorId", o."DeleteDatetime", o."ModifierId", o."ModifyDatetime",
    200, o."Id", o."PropertyNo", o."Status", le."EN_Type", le."Memo", le."EventDate", o."ProductId",
    p."Name", p."ProductCode", COALESCE(o."CoverImage", p."CoverImage"), COALESCE(p."MarketId", -1),
    o."SeatWidthAttrId", pa."Name", lr."RecycleMainId", lr."ReceivedDate"
FROM "OemStock" o
LEFT JOIN "OemProductMain" p ON p."Id" = o."ProductId"
LEFT JOIN "ProductAttributes" pa ON pa."Id" = o."SeatWidthAttrId"
LEFT JOIN LATERAL (SELECT e."EN_Type", e."Memo", e."EventDate" FROM "OemStockEventLog" e
                   WHERE e."StockId" = o."Id" AND e."DeleteDatetime" IS NULL
                   ORDER BY e."Id" DESC LIMIT 1) le ON true
LEFT JOIN "VStockLastRecycle" lr ON lr."EN_Type" = 200 AND lr."StockId" = o."Id"
WHERE o."DeleteDatetime" IS NULL;

-- Recycle (takeback) slips with their rental or OEM order, takeback address and the order's other fees.
CREATE OR REPLACE VIEW "VRecycleMainList" AS
SELECT rm."Id", rm."CreatorId", rm."CreateDatetime", rm."ModifierId", rm."ModifyDatetime", rm."DeleteDatetime",
    rm."EN_Type" AS "EN_RecycleType", rm."OrderMainId", rm."RecycleNum", rm."ApplyDate", rm."ScheduleDate",
    rm."QcDate", rm."Is_Refund", rm."RefundDate", rm."EN_Status", rm."Is_CarryBed", rm."Receipts",
    rm."ReceivedDate", rm."Is_BeginClean", rm."BeginCleanDate", rm."EN_Verified", rm."Memo",
    rm."CancelApplyMarketId", rm."CancelApplyDatetime", rm."CancelConfirmMarketId", rm."CancelConfirmDatetime",
    m."OwnerStoreId", oo."OemMarketId", rm."FreightTypeId", rm."FreightAreaId", rm."Freightage",
    m."OriginalId", m."OrderNum", m."TenantName", m."TenantMobile",
    COALESCE(ta."Receiver", oa."Receiver", oo."Receiver") AS "Receiver",
    COALESCE(ta."Mobile", oa."Mobile", oo."Mobile") AS "Mobile",
    COALESCE(ta."Phone", oa."Phone", oo."Phone") AS "Phone",
    COALESCE(ta."ZipCode", oa."ZipCode") AS "ZipCode", COALESCE(ta."County", oa."County") AS "County",
    COALESCE(ta."City", oa."City") AS "City", COALESCE(ta."Address", oa."Address") AS "Address",
    m."Email", ta."StoreId" AS "RecycleStoreId", COALESCE(m."EN_ShippingMethod", 0) AS "EN_ShippingMethod",
    COALESCE((SELECT sum(x."Fee") FROM "OrderOther" x
              WHERE x."OrderId" = m."Id" AND x."DeleteDatetime" IS NULL), 0) AS "OtherFee",
    COALESCE(m."EN_PayMethod", 0) AS "EN_PayMethod", COALESCE(m."EN_RentedFor", 0) AS "EN_RentedFor",
    COALESCE(m."EN_Source", 0) AS "EN_Source", m."Remark",
    COALESCE(ta."EN_Elevator", -1) AS "EN_Elevator", COALESCE(ta."Floor", -1) AS "Floor"
FROM "RecycleMain" rm
LEFT JOIN "OrderMain" m ON rm."EN_Type" = 100 AND m."Id" = rm."OrderMainId"
LEFT JOIN "OemOrderMain" oo ON rm."EN_Type" = 200 AND oo."Id" = rm."OrderMainId"
LEFT JOIN "VOrderAddressLatest" ta ON ta."OrderId" = m."Id" AND ta."EN_Type" = 200
LEFT JOIN LATERAL (SELECT a.* FROM "OemOrderAddress" a
                   WHERE a."OrderId" = oo."Id" AND a."DeleteDatetime" IS NULL
                   ORDER BY (a."EN_Type" = 200) DESC, a."Id" DESC LIMIT 1) oa ON true
WHERE rm."DeleteDatetime" IS NULL;

-- Stock back from takeback and waiting for cleaning/QC (status 600), with its last recycle slip and order.
CREATE OR REPLACE VIEW "VRecycleQcList" AS
SELECT s."Id", s."CreateDatetime", s."CreatorId", s."DeleteDatetime", s."ModifierId", s."ModifyDatetime",
    s."Id" AS "StockId", 100 AS "EN_RecycleType", s."ProductId", s."PropertyNo", s."SeatWidthAttrId",
    pa."Name" AS "SeatWidthAttrName", s."Status" AS "EN_StockStatus", s."StoreId", lr."OrderMainId",
    lr."OrderDetailId", lr."RecycleMainId", lr."RecycleNum", p."Name" AS "ProductName", p."ProductCode",
    COALESCE(s."CoverImage", p."CoverImage") AS "CoverImage", COALESCE(m."EN_Source", 0) AS "EN_Source",
    m."OrderNum", COALESCE(m."OwnerStoreId", -1) AS "OwnerStoreId", os."Name" AS "OwnerStoreName"
FROM "Stock" s
LEFT JOIN "ProductMain" p ON p."Id" = s."ProductId"
LEFT JOIN "ProductAttributes" pa ON pa."Id" = s."SeatWidthAttrId"
LEFT JOIN "VStockLastRecycle" lr ON lr."EN_Type" = 100 AND lr."StockId" = s."Id"
LEFT JOIN "OrderMain" m ON m."Id" = lr."OrderMainId"
LEFT JOIN "Store" os ON os."Id" = m."OwnerStoreId"
WHERE s."DeleteDatetime" IS NULL AND s."Status" = 600
UNION ALL
SELECT -o."Id", o."CreateDatetime", o."CreatorId", o."DeleteDatetime", o."ModifierId", o."ModifyDatetime",
    o."Id", 200, o."ProductId", o."PropertyNo", o."SeatWidthAttrId", pa."Name", o."Status", -1::bigint,
    lr."OrderMainId", lr."OrderDetailId", lr."RecycleMainId", lr."RecycleNum", p."Name", p."ProductCode",
    COALESCE(o."CoverImage", p."CoverImage"), 0, NULL::text, -1::bigint, NULL::text
FROM "OemStock" o
LEFT JOIN "OemProductMain" p ON p."Id" = o."ProductId"
LEFT JOIN "ProductAttributes" pa ON pa."Id" = o."SeatWidthAttrId"
LEFT JOIN "VStockLastRecycle" lr ON lr."EN_Type" = 200 AND lr."StockId" = o."Id"
WHERE o."DeleteDatetime" IS NULL AND o."Status" = 600;

-- Sale report: one row per live sale line with its sale order, latest sale packing (type 300) and delivery address.
CREATE OR REPLACE VIEW "VSaleOrdersReport" AS
SELECT sd."Id", sd."CreatorId", sd."CreateDatetime", sd."ModifierId", sd."ModifyDatetime", sd."DeleteDatetime",
    pk."PackingNum", COALESCE(pk."ShippingDate", sm."ShippingDate") AS "ShippingDate", pk."ScheduleDate",
    sm."EN_PayMethod", sm."EN_PaymentStatus", sm."PaymentDatetime", sm."EN_Verified", sm."Memo",
    sa."Receiver" AS "DeliveryReceiver", sa."Mobile" AS "DeliveryMobile", sa."ZipCode" AS "DeliveryZipCode",
    sa."County" AS "DeliveryCounty", sa."City" AS "DeliveryCity", sa."Address" AS "DeliveryAddress",
    sd."Id" AS "OrderDetailId", sd."OrderId" AS "OrderMainId", sd."ProductId", sd."SeatWidthAttrId",
    sd."ProductName", sd."ProductCode", sd."CoverImage", pa."Name" AS "SeatWidthAttrName", sd."UnitPrice", sd."Qty"
FROM "SaleOrderDetail" sd
JOIN "SaleOrderMain" sm ON sm."Id" = sd."OrderId" AND sm."DeleteDatetime" IS NULL
LEFT JOIN LATERAL (SELECT x.* FROM "PackingMain" x
                   WHERE x."EN_Type" = 300 AND x."OrderMainId" = sm."Id" AND x."DeleteDatetime" IS NULL
                   ORDER BY x."Id" DESC LIMIT 1) pk ON true
LEFT JOIN LATERAL (SELECT a.* FROM "SaleOrderAddress" a
                   WHERE a."EN_Type" = 100 AND a."OrderId" = sm."Id" AND a."DeleteDatetime" IS NULL
                   ORDER BY a."Id" DESC LIMIT 1) sa ON true
LEFT JOIN "ProductAttributes" pa ON pa."Id" = sd."SeatWidthAttrId"
WHERE sd."DeleteDatetime" IS NULL;

-- Packing (shipment) slips with their rental or OEM order, delivery address and counts of shipped and recycled stock.
CREATE OR REPLACE VIEW "VShipMainList" AS
SELECT pk."Id", pk."CreatorId", pk."CreateDatetime", pk."ModifierId", pk."ModifyDatetime", pk."DeleteDatetime",
    pk."EN_Type" AS "EN_PackingType", pk."OrderMainId", pk."PackingNum", pk."ScheduleDate", pk."QcDate",
    pk."ShippingDate", pk."Receipts", pk."ReceivedDate", pk."EN_Status", pk."Is_CarryBed", pk."EN_Verified",
    pk."Memo", pk."CancelApplyMarketId", pk."CancelApplyDatetime", pk."CancelConfirmMarketId",
    pk."CancelConfirmDatetime", m."OwnerStoreId", oo."OemMarketId",
    COALESCE(oo."FreightTypeId", -1) AS "OemFreightTypeId", COALESCE(oo."FreightAreaId", -1) AS "OemFreightAreaId",
    COALESCE(oo."Freightage", 0) AS "OemFreightage", COALESCE(m."EN_Type", 0) AS "EN_OrderMainType",
    m."OrderNum", m."TenantName", m."TenantMobile",
    COALESCE(da."Receiver", oa."Receiver", oo."Receiver") AS "Receiver",
    COALESCE(da."Mobile", oa."Mobile", oo."Mobile") AS "Mobile",
    COALESCE(da."Phone", oa."Phone", oo."Phone") AS "Phone", m."Email", m."TenantRelation",
    COALESCE(m."EN_ShippingMethod", 0) AS "EN_ShippingMethod", da."StoreId" AS "DeliveryStoreId",
    COALESCE(da."ZipCode", oa."ZipCode") AS "ZipCode", COALESCE(da."County", oa."County") AS "County",
    COALESCE(da."City", oa."City") AS "City", COALESCE(da."Address", oa."Address") AS "Address",
    COALESCE(m."EN_PayMethod", 0) AS "EN_PayMethod", COALESCE(m."EN_RentedFor", 0) AS "EN_RentedFor",
    COALESCE(m."EN_Source", 0) AS "EN_Source", m."Remark",
    COALESCE(sc."PackingStock", 0) AS "PackingStock", COALESCE(sc."RecycledStock", 0) AS "RecycledStock",
    COALESCE(da."EN_Elevator", -1) AS "EN_Elevator", COALESCE(da."Floor", -1) AS "Floor"
FROM "PackingMain" pk
LEFT JOIN "OrderMain" m ON pk."EN_Type" = 100 AND m."Id" = pk."OrderMainId"
LEFT JOIN "OemOrderMain" oo ON pk."EN_Type" = 200 AND oo."Id" = pk."OrderMainId"
LEFT JOIN "VOrderAddressLatest" da ON da."OrderId" = m."Id" AND da."EN_Type" = 100
LEFT JOIN LATERAL (SELECT a.* FROM "OemOrderAddress" a
                   WHERE a."OrderId" = oo."Id" AND a."DeleteDatetime" IS NULL
                   ORDER BY (a."EN_Type" = 100) DESC, a."Id" DESC LIMIT 1) oa ON true
LEFT JOIN LATERAL (
    SELECT count(DISTINCT x."StockId") AS "PackingStock",
           count(DISTINCT x."StockId") FILTER (WHERE lr."EN_Status" = 300) AS "RecycledStock"
    FROM (SELECT ods."StockId" FROM "PackingDetail" pd
          JOIN "OrderDetailStock" ods ON ods."OrderDetailId" = pd."OrderDetailId" AND ods."DeleteDatetime" IS NULL
          WHERE pk."EN_Type" <> 200 AND pd."PackingId" = pk."Id" AND pd."DeleteDatetime" IS NULL
          UNION ALL
          SELECT ods."StockId" FROM "PackingDetail" pd
          JOIN "OemOrderDetailStock" ods ON ods."OrderDetailId" = pd."OrderDetailId" AND ods."DeleteDatetime" IS NULL
          WHERE pk."EN_Type" = 200 AND pd."PackingId" = pk."Id" AND pd."DeleteDatetime" IS NULL) x
    LEFT JOIN "VStockLastRecycle" lr ON lr."EN_Type" = CASE WHEN pk."EN_Type" = 200 THEN 200 ELSE 100 END
                                    AND lr."StockId" = x."StockId") sc ON true
WHERE pk."DeleteDatetime" IS NULL;

-- Store (channel, source 200) rental report: one row per live rental line with addresses, freight areas and product.
CREATE OR REPLACE VIEW "VStoreRentalReport" AS
SELECT d."Id", d."CreatorId", d."CreateDatetime", d."ModifierId", d."ModifyDatetime", d."DeleteDatetime",
    m."OrderNum", m."OriginalId" AS "OriginalMainId", m."EN_Type", m."TenantName", m."TenantPhone",
    m."TenantMobile", m."Email", m."EN_RentedFor", m."EN_PayMethod", m."EN_ShippingMethod",
    da."Receiver" AS "DeliveryReceiver", da."Mobile" AS "DeliveryMobile",
    COALESCE(da."StoreId", -1) AS "DeliveryStoreId", da."ZipCode" AS "DeliveryZipCode",
    da."County" AS "DeliveryCounty", da."City" AS "DeliveryCity", da."Address" AS "DeliveryAddress",
    da."FreightAreaId" AS "DeliveryFreightAreaId", dfa."Name" AS "DeliveryFreightageAreaName",
    dfa."ModelNo" AS "DeliveryFreightageModelNo",
    ta."Receiver" AS "TakebackReceiver", ta."Mobile" AS "TakebackMobile",
    COALESCE(ta."StoreId", -1) AS "TakebackStoreId", ta."ZipCode" AS "TakebackZipCode",
    ta."County" AS "TakebackCounty", ta."City" AS "TakebackCity", ta."Address" AS "TakebackAddress",
    ta."FreightAreaId" AS "TakebackFreightAreaId", tfa."Name" AS "TakebackFreightageAreaName",
    tfa."ModelNo" AS "TakebackFreightageModelNo",
    m."OwnerStoreId", os."Name" AS "OwnerStoreName", COALESCE(os."MarketId", -1) AS "OwnerMarketId",
    m."EN_PaymentStatus", m."PaymentDatetime", m."Remark", m."Memo", d."Id" AS "DetailId", d."OrderId",
    d."OriginalId" AS "OriginalDetailId", d."ParentProductId", d."ProductId",
    COALESCE(p."EN_Recovery", 0) AS "EN_Recovery", p."ModelNo", d."SeatWidthAttrId",
    pa."Name" AS "SeatWidthAttrName", d."ProductName", d."ProductCode", d."CoverImage", d."FreightTypeId",
    d."EN_PeriodType", d."UnitPrice", d."Qty", d."StartDate", d."EndDate", d."ConsumableFee", d."Deposit",
    d."DepositRefund", d."Cost", d."DeliveryFreightage", d."TakebackFreightage", d."EN_ShipPlace",
    d."EN_BuyType", d."EN_Status", d."EN_RenewStatus", d."EN_Verified", d."VerifiedMonth",
    d."EN_FreightVerified", d."FreightVerifiedMonth", d."EN_ConsumableFeeVerified",
    d."ConsumableFeeVerifiedMonth", d."DeliveryFloorFee", d."TakebackFloorFee"
FROM "OrderDetail" d
JOIN "OrderMain" m ON m."Id" = d."OrderId" AND m."DeleteDatetime" IS NULL
LEFT JOIN "VOrderAddressLatest" da ON da."OrderId" = m."Id" AND da."EN_Type" = 100
LEFT JOIN "VOrderAddressLatest" ta ON ta."OrderId" = m."Id" AND ta."EN_Type" = 200
LEFT JOIN "FreightArea" dfa ON dfa."Id" = da."FreightAreaId"
LEFT JOIN "FreightArea" tfa ON tfa."Id" = ta."FreightAreaId"
LEFT JOIN "Store" os ON os."Id" = m."OwnerStoreId"
LEFT JOIN "ProductMain" p ON p."Id" = d."ProductId"
LEFT JOIN "ProductAttributes" pa ON pa."Id" = d."SeatWidthAttrId"
WHERE d."DeleteDatetime" IS NULL AND m."EN_Source" = 200;

-- Store repair report: live repair charges (other fee type 200) on store-owned orders.
CREATE OR REPLACE VIEW "VStoreRepairingReport" AS
SELECT * FROM "VOrderOtherReport"
WHERE "EN_Type" = 200 AND "OwnerStoreId" > 0;

-- Store referral (source 300) report: one row per live rental line with addresses, invoice data and product.
CREATE OR REPLACE VIEW "VStoreTransferReport" AS
SELECT d."Id", d."CreatorId", d."CreateDatetime", d."ModifierId", d."ModifyDatetime", d."DeleteDatetime",
    m."OrderNum", m."OriginalId" AS "OriginalMainId", m."EN_Type", m."UserId", m."TenantName", m."TenantPhone",
    m."TenantMobile", m."Email", m."EN_RentedFor", m."EN_PayMethod", m."EN_ShippingMethod",
    da."Receiver" AS "DeliveryReceiver", da."Mobile" AS "DeliveryMobile",
    COALESCE(da."StoreId", -1) AS "DeliveryStoreId", da."ZipCode" AS "DeliveryZipCode",
    da."County" AS "DeliveryCounty", da."City" AS "DeliveryCity", da."Address" AS "DeliveryAddress",
    da."FreightAreaId" AS "DeliveryFreightAreaId", dfa."Name" AS "DeliveryFreightageAreaName",
    dfa."ModelNo" AS "DeliveryFreightageModelNo",
    ta."Receiver" AS "TakebackReceiver", ta."Mobile" AS "TakebackMobile",
    COALESCE(ta."StoreId", -1) AS "TakebackStoreId", ta."ZipCode" AS "TakebackZipCode",
    ta."County" AS "TakebackCounty", ta."City" AS "TakebackCity", ta."Address" AS "TakebackAddress",
    ta."FreightAreaId" AS "TakebackFreightAreaId", tfa."Name" AS "TakebackFreightageAreaName",
    tfa."ModelNo" AS "TakebackFreightageModelNo",
    m."OwnerStoreId", os."Name" AS "OwnerStoreName", COALESCE(os."MarketId", -1) AS "OwnerMarketId",
    m."EN_BillType", m."EN_InvoiceType", m."MobileBarcode", m."InvoiceTaxNo", m."InvoiceTitle",
    m."EN_PaymentStatus", m."PaymentDatetime", m."Remark", m."Memo", d."Id" AS "DetailId", d."OrderId",
    d."OriginalId" AS "OriginalDetailId", d."ParentProductId", d."ProductId",
    COALESCE(p."EN_Recovery", 0) AS "EN_Recovery", p."ModelNo", d."SeatWidthAttrId",
    pa."Name" AS "SeatWidthAttrName", d."ProductName", d."ProductCode", d."CoverImage", d."FreightTypeId",
    d."EN_PeriodType", d."UnitPrice", d."Qty", d."StartDate", d."EndDate", d."ConsumableFee", d."Deposit",
    d."DepositRefund", d."Cost", d."DeliveryFreightage", d."TakebackFreightage", d."EN_ShipPlace",
    d."EN_BuyType", d."EN_Status", d."EN_RenewStatus", d."EN_Verified", d."VerifiedMonth"
FROM "OrderDetail" d
JOIN "OrderMain" m ON m."Id" = d."OrderId" AND m."DeleteDatetime" IS NULL
LEFT JOIN "VOrderAddressLatest" da ON da."OrderId" = m."Id" AND da."EN_Type" = 100
LEFT JOIN "VOrderAddressLatest" ta ON ta."OrderId" = m."Id" AND ta."EN_Type" = 200
LEFT JOIN "FreightArea" dfa ON dfa."Id" = da."FreightAreaId"
LEFT JOIN "FreightArea" tfa ON tfa."Id" = ta."FreightAreaId"
LEFT JOIN "Store" os ON os."Id" = m."OwnerStoreId"
LEFT JOIN "ProductMain" p ON p."Id" = d."ProductId"
LEFT JOIN "ProductAttributes" pa ON pa."Id" = d."SeatWidthAttrId"
WHERE d."DeleteDatetime" IS NULL AND m."EN_Source" = 300;

-- Customer orders: one row per live order with delivery address and the number of its renewals (OrderNum#NNN).
CREATE OR REPLACE VIEW "VUserOrderReport" AS
SELECT m."Id", m."CreatorId", m."CreateDatetime", m."ModifierId", m."ModifyDatetime", m."DeleteDatetime",
    m."OrderNum", m."UserId",
    (SELECT count(*) FROM "OrderMain" r
     WHERE r."DeleteDatetime" IS NULL AND r."OrderNum" LIKE m."OrderNum" || '#%') AS "RenewOrderCount",
    m."EN_Status", m."TenantName", m."TenantPhone", m."TenantMobile", m."Email", m."EN_ShippingMethod",
    da."Receiver" AS "DeliveryReceiver", da."Mobile" AS "DeliveryMobile", da."StoreId" AS "DeliveryStoreId",
    da."ZipCode" AS "DeliveryZipCode", da."County" AS "DeliveryCounty", da."City" AS "DeliveryCity",
    da."Address" AS "DeliveryAddress"
FROM "OrderMain" m
LEFT JOIN "VOrderAddressLatest" da ON da."OrderId" = m."Id" AND da."EN_Type" = 100
WHERE m."DeleteDatetime" IS NULL;
