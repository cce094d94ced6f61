/*
 * Header-only row of a user's orders, implementing IBaseEntity, with the order number, owner
 * UserId, status, tenant contact and delivery address but no line or price fields. RenewOrderCount
 * is a long count carried on the row. DeliveryStoreId is nullable, so a row can have no delivery
 * store.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ZendeVio.Core.Enums;
namespace ZendeVio.Core.Entities
{
    // 個人我的單子單頭表
	public class VUserOrderReport : IBaseEntity
    {
	    public long Id {get;set;}

        public long CreatorId {get;set;}
        public DateTime CreateDatetime {get;set;}
        public long? ModifierId {get;set;}
        public DateTime? ModifyDatetime {get;set;}
        public DateTime? DeleteDatetime {get;set;}

        public string OrderNum {get;set;}
        public long UserId {get;set;}
        public long RenewOrderCount {get;set;}
        public int EN_Status {get;set;}
        public string TenantName {get;set;}
        public string TenantPhone {get;set;}
        public string TenantMobile {get;set;}
        public string Email {get;set;}
        public int EN_ShippingMethod {get;set;}
        public string DeliveryReceiver {get;set;}
        public string DeliveryMobile {get;set;}
        public long? DeliveryStoreId {get;set;}
        public string DeliveryZipCode {get;set;}
        public string DeliveryCounty {get;set;}
        public string DeliveryCity {get;set;}
        public string DeliveryAddress {get;set;}
    }
}
