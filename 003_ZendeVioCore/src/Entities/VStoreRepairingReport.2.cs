/*
 * Store-side repair summary row, implementing IBaseEntity, that pairs order fields with one repair
 * entry's description, fee, type, repair date and verification month. Fee is decimal and
 * OwnerMarketId is nullable here, unlike in the rental and transfer rows.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ZendeVio.Core.Enums;
namespace ZendeVio.Core.Entities
{
    // 維修總表:門市端 (未開始/進行中/已完成) + (正式單/暫存單)
	public class VStoreRepairingReport : IBaseEntity
    {
	    public long Id {get;set;}

        public long CreatorId {get;set;}
        public DateTime CreateDatetime {get;set;}
        public long? ModifierId {get;set;}
        public DateTime? ModifyDatetime {get;set;}
        public DateTime? DeleteDatetime {get;set;}

        public string OrderNum {get;set;}
        public int EN_OrderType {get;set;}
        public int EN_Source {get;set;}
        public string TenantName {get;set;}
        public string DeliveryReceiver {get;set;}
        /// <summary>
        /// OtherId and OrderId are separate ids beside Id, and none of them is marked as a key
        /// here.
        /// </summary>
        public long OtherId {get;set;}
        public long OrderId {get;set;}
        public string Description {get;set;}
        public decimal Fee {get;set;}
        public int EN_PaymentStatus {get;set;}
        public DateTime? PaymentDatetime {get;set;}
        public int EN_Type {get;set;}
        public DateTime? RepaireDate {get;set;}
        public int EN_Verified {get;set;}
        public DateTime? VerifiedMonth {get;set;}
        public string Memo {get;set;}
        public long OwnerStoreId {get;set;}
        public string OwnerStoreName {get;set;}
        public long? OwnerMarketId {get;set;}
    }
}
