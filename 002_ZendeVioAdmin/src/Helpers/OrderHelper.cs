/*
 * Builds the extra order lines (gifts, bundles, supplies and additions) that hang off one main
 * order line. The caller first sets the order, the main line, the wheelchair category id, the full
 * relation list and the per-type selections, then calls GetRelationOrderDetails. That method runs
 * the private builder once per buy type, in a fixed order, and joins the results. Each built line
 * copies its order, status, ship place and dates from the main line, and takes its product data
 * from the matching relation entry.
 */
using System.Collections.Generic;
using System.Linq;
using ZendeVio.Core.Entities;

namespace ZendeVio.Admin.Helpers
{
    public class OrderHelper
	{
	}

	public class Order
	{
		public class TransformTo
		{
			public class Create
			{
				/// <summary>
				/// The null! initializers only quiet nullable warnings. Both objects must be set
				/// before building, because MainOrderDetailObj is read whenever ltRelationsAll is
				/// set and OrderMainObj is read for each built line.
				/// </summary>
				public OrderMain OrderMainObj { get; set; } = null!;
				public OrderDetail MainOrderDetailObj { get; set; } = null!;

				public long WheelchairCateId { get; set; }
				/// <summary>
				/// Holds every relation of any type. The builder keeps only those whose
				/// MainProductId equals the main line's product and whose EN_RelationType matches
				/// the buy type.
				/// </summary>
				public List<Core.Models.ProductRelation.ListItem>? ltRelationsAll { get; set; }
				/// <summary>
				/// These per-type selections decide which related products become lines, by
				/// ProductId. For supplies and additions, their BuyQty also sets the quantity.
				/// </summary>
				public List<Core.Models.ProductRelation.ListItem>? ltRelationsGifts { get; set; }
				public List<Core.Models.ProductRelation.ListItem>? ltRelationsBundles { get; set; }
				public List<Core.Models.ProductRelation.ListItem>? ltRelationsSupplies { get; set; }
				public List<Core.Models.ProductRelation.ListItem>? ltRelationsAdditions { get; set; }

				private List<OrderDetail> ltRelationOrderDetails(Core.Enums.OrderDetail.BuyType enBuyType)
				{
					var result = new List<OrderDetail>();
					if (ltRelationsAll != null)
					{
						// Each buy type maps to the relation type of the same name. A buy type
						// outside these four matches nothing.
						var ltAllRelations_Type = ltRelationsAll.Where(o => o.MainProductId == MainOrderDetailObj.ProductId && (
							(enBuyType == Core.Enums.OrderDetail.BuyType.Gift && o.EN_RelationType == (int)Core.Enums.ProductRelation.RelationType.Gift) ||
							(enBuyType == Core.Enums.OrderDetail.BuyType.Bundle && o.EN_RelationType == (int)Core.Enums.ProductRelation.RelationType.Bundle) ||
							(enBuyType == Core.Enums.OrderDetail.BuyType.Supply && o.EN_RelationType == (int)Core.Enums.ProductRelation.RelationType.Supply) ||
							(enBuyType == Core.Enums.OrderDetail.BuyType.Addition && o.EN_RelationType == (int)Core.Enums.ProductRelation.RelationType.Addition)
						)).ToList();

						// Only the selection list for the requested type is read. If that list is
						// null, the method returns an empty list.
						List<Core.Models.ProductRelation.ListItem>? ltRelations = null;

						if (enBuyType == Core.Enums.OrderDetail.BuyType.Gift) { ltRelations = ltRelationsGifts; }
						if (enBuyType == Core.Enums.OrderDetail.BuyType.Bundle) { ltRelations = ltRelationsBundles; }
						if (enBuyType == Core.Enums.OrderDetail.BuyType.Supply) { ltRelations = ltRelationsSupplies; }
						if (enBuyType == Core.Enums.OrderDetail.BuyType.Addition) { ltRelations = ltRelationsAdditions; }
     
						if (ltRelations != null)
						{
							foreach (var cartRelationItem in ltRelations)
							{
								// Only the first relation with the selected product id is used. A
								// selection with no matching relation adds no line.
								var ltRelationTypeItem = ltAllRelations_Type.FirstOrDefault(o => o.ProductId == cartRelationItem.ProductId);
								if (ltRelationTypeItem != null)
								{
									// These two assignments write to the relation entry taken from
									// ltRelationsAll, not to the new order line.
									ltRelationTypeItem.EN_BuyType = (int)enBuyType;
									ltRelationTypeItem.EN_PeriodType = MainOrderDetailObj.EN_PeriodType;

									// A new line starts with zero fees, no freight type, period
									// type _0 and the not-renew status. Some of these fields are
									// adjusted below by buy type.
									var orderDetail = new OrderDetail()
									{
										OrderId = MainOrderDetailObj.OrderId,
										OriginalId = (long)Core.Enums.OrderDetail.OriginalId.Initial,
										ParentProductId = MainOrderDetailObj.ProductId,
										ProductId = ltRelationTypeItem.ProductId,
										ProductCode = ltRelationTypeItem.ProductCode,
										ProductName = ltRelationTypeItem.ProductName,
										CoverImage = ltRelationTypeItem.CoverImage,
										FreightTypeId = (long)Core.Enums.Freight.FreightId.NoFreightType,
										EN_PeriodType = (int)Core.Enums.Product.PeriodType._0,
										UnitPrice = ltRelationTypeItem.UnitPrice,
										ConsumableFee = 0,
										Deposit = 0,
										DeliveryFreightage = 0,
										TakebackFreightage = 0,
										EN_Status = MainOrderDetailObj.EN_Status,
										EN_RenewStatus = (int)Core.Enums.OrderDetail.OrderRenewStatus.NotRenew,
										EN_ShipPlace = MainOrderDetailObj.EN_ShipPlace,
										EN_BuyType = (int)enBuyType,
										StartDate = MainOrderDetailObj.StartDate,
										EndDate = MainOrderDetailObj.EndDate
									};

                                    // Gifts and additions keep period type _0, while bundles and
                                    // supplies take the main line's period type.
                                    if (orderDetail.EN_BuyType != (int)Core.Enums.OrderDetail.BuyType.Gift && orderDetail.EN_BuyType != (int)Core.Enums.OrderDetail.BuyType.Addition)
                                    {
                                        orderDetail.EN_PeriodType = MainOrderDetailObj.EN_PeriodType;
                                    }
                                    // Cost is copied only for buy orders created by a manager; in
                                    // every other case it is not set here.
                                    if (OrderMainObj.EN_Source == (int)Core.Enums.OrderMain.SourceType.Manager && OrderMainObj.EN_RentedFor == (int)Core.Enums.OrderMain.RentedForType.Buy)
                                    {
                                        orderDetail.Cost = ltRelationTypeItem.Cost;
                                    }
                                    // A related item in the wheelchair category inherits the main
                                    // line's seat width attribute.
                                    if (ltRelationTypeItem.CategoryId == WheelchairCateId)
                                    {
                                        orderDetail.SeatWidthAttrId = MainOrderDetailObj.SeatWidthAttrId;
                                    }
                                    // Example: a main line with Qty 2 and a bundle relation with
                                    // BundleQty 3 gives Qty 6. Supplies and additions use the
                                    // selection's BuyQty instead.
                                    if (orderDetail.EN_BuyType == (int)Core.Enums.OrderDetail.BuyType.Gift || orderDetail.EN_BuyType == (int)Core.Enums.OrderDetail.BuyType.Bundle)
                                    {
                                        orderDetail.Qty = MainOrderDetailObj.Qty * ltRelationTypeItem.BundleQty;
                                    }
                                    else
                                    {
                                        orderDetail.Qty = cartRelationItem.BuyQty;
                                    }

                                    // Lines with a zero or negative quantity are dropped, for
                                    // example a supply selected with BuyQty 0.
                                    if (orderDetail.Qty > 0)
									{
										result.Add(orderDetail);
									}
								}
							}
						}
					}
					

					return result;
				}

				/// <summary>
				/// The result lists gifts, then bundles, then supplies, then additions. The builder
				/// returns a list in every case, possibly an empty one.
				/// </summary>
				public List<OrderDetail> GetRelationOrderDetails()
				{
					var result = new List<OrderDetail>();

					var opResult = ltRelationOrderDetails(Core.Enums.OrderDetail.BuyType.Gift);
					if(opResult != null)
					{
                        result.AddRange(opResult);
                    }

                    opResult = ltRelationOrderDetails(Core.Enums.OrderDetail.BuyType.Bundle);
                    if (opResult != null)
                    {
                        result.AddRange(opResult);
                    }

                    opResult = ltRelationOrderDetails(Core.Enums.OrderDetail.BuyType.Supply);
                    if (opResult != null)
                    {
                        result.AddRange(opResult);
                    }

                    opResult = ltRelationOrderDetails(Core.Enums.OrderDetail.BuyType.Addition);
                    if (opResult != null)
                    {
                        result.AddRange(opResult);
                    }

                    return result;
				}
			}
		}
	}
}
