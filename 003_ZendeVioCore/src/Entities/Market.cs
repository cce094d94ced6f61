/*
 * Describes one store or agent: company title, tax number, contact and address fields, invoice and
 * bill type codes, warehouse data, three 0/1 flags and a status. Members, prices, freight rows and
 * OEM records carry a MarketId that points back here.
 */
namespace ZendeVio.Core.Entities
{
    public class Market : IBaseEntity
    {
        public long Id { get; set; }

        /// <summary>
        /// 門市名稱
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 公司抬頭
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// 統編
        /// </summary>
        public string TaxNo { get; set; }

        public string Phone { get; set; }

        public string Fax { get; set; }

        public string County { get; set; }

        public string City { get; set; }

        public string ZipCode { get; set; }

        public string Address { get; set; }

        public int EN_InvoiceType { get; set; }

        public string DocType { get; set; }

        public string AddressNo { get; set; }

        public string Warehouse { get; set; }

        public int EN_BillType { get; set; }

        /// <summary>
        /// 是否計代收貨款 0=否（預設值）, 1=是
        /// </summary>
        public short Is_CodConsumableFee { get; set; }

        /// <summary>
        /// 是否計代收貨款 0=否（預設值）, 1=是
        /// </summary>
        public short Is_CodFreight { get; set; }

        /// <summary>
        /// 是否OEM代工 0=否（預設值）, 1=是
        /// </summary>
        public short Is_OemAgency { get; set; }

        /// <summary>
        /// Status is a short with no documented values here; the three flags above are also shorts,
        /// not bool, so nothing in the type holds them to the documented 0 or 1.
        /// </summary>
        public short Status { get; set; }

        /// <summary>
        /// 備註
        /// </summary>
        public string Memo { get; set; }

        public long CreatorId { get; set; }

        public DateTime CreateDatetime { get; set; }

        public long? ModifierId { get; set; }

        public DateTime? ModifyDatetime { get; set; }

        public DateTime? DeleteDatetime { get; set; }
    }
}
