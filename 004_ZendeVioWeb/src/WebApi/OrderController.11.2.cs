/*
 * Serves rent renewal for the signed-in customer's orders. GetOrderSimpleDetailList lists order
 * details that fall into a due-soon, due-now or overdue window and builds them into FullItem views
 * with stock links, addresses and delivery info. GetOrderRentDetailList collects the details that
 * can be renewed now, groups them by start date and attaches a freight list to each date.
 * RenewOrderObj takes that shape back (SK start-date keys, Details, DeliveryObj) and writes a
 * renewal order, new details, delivery rows, receivable lines and deposit adjustments, then hands
 * the order to the accounting service. All three methods start from QueryOrderMainQueryWithUser,
 * so they only see the orders that query returns. The POST matches details by StartDate.ToString()
 * against SK, so SK must hold strings produced the same way as in GetOrderRentDetailList.
 */
using ZendeVio.Core;
using ZendeVio.Core.Attr;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums.Order;
using ZendeVio.Core.Models;
using ZendeVio.Core.Models.OrderMain;
using ZendeVio.Web.Helpers;
using ZendeVio.Web.Helpers.Order;
using ZendeVio.Web.Models.RenewOrder;
using ZendeVio.Web.Models.SearchRent;
using ZendeVio.Web.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Primitives;
using System;
using ZendeVio.Web.Models.DeliveryList;
using ZendeVio.Core.Enums.Delivery;
using System.IO;
using ZendeVio.Core.Enums.OrderAddress;
using static ZendeVio.Web.Models.DeliveryList.DownloadDeliveryListReq;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Extension;
using ZendeVio.Core.Models.MgmFreight;
using ZendeVio.Core.Enums.ArCollection;

namespace ZendeVio.Web.WebApi
{
  public partial class OrderController : BaseApiController
  {
    /// <summary>
    /// 取得訂單明細簡單資訊
    /// </summary>
    [HttpGet]
    [Route("GetOrderSimpleDetailList")]
    public async Task<List<FullItem>> GetOrderSimpleDetailList(long? orderId, ListType enListType)
    {
      // Base filter: status below 800, and either every order (orderId null) or exactly the given
      // id. A zero or negative orderId matches nothing, because orderId > 0 is also required;
      // orderId = 0 therefore returns an empty list.
      var ltMainQuery = (await QueryOrderMainQueryWithUser()).Where(r => r.EN_Status < 800 && (orderId == null || (orderId > 0 && r.Id == orderId)));
      // DueSoon lowers the status floor to 600. Every other list type, including DueNow and
      // Overdue, keeps only statuses 700 to 799.
      if (enListType == ListType.DueSoon)//待延租
        ltMainQuery = ltMainQuery.Where(r => r.EN_Status >= 600);
      else//進行中
        ltMainQuery = ltMainQuery.Where(r => r.EN_Status >= 700);
      // Materialised here so the Id list can serve as a Contains filter in the next two queries
      // and be passed to TransformTo.
      var ltMainAll = await ltMainQuery.ToListAsync();
      // Loads the details of every matching order, skipping soft-deleted rows and status 9999. The
      // date filters below run in memory after the load, so DateTime.Today is the server's local
      // date.
      var ltDetails = await _orderDetailRepo.ReadOnly().Where(r =>
        r.DeleteDatetime == null &&
        r.EN_Status < 9999 &&
        ltMainAll.Select(o => o.Id).Contains(r.OrderId)
      ).ToListAsync();
      // A ListType with no case here keeps every loaded detail.
      switch (enListType)
      {
        case ListType.DueSoon: //待延租：1.明細租期結束日 > 今天且租期結束日 > 今天+3；起訖日-明細狀態 = 進行中
          // The first date test is implied by the second, so in effect EndDate must be after
          // Today+3. With Today on the 10th, an EndDate at midnight on the 13th is excluded and
          // one on the 14th is kept.
          ltDetails = ltDetails.Where(r => r.EndDate > DateTime.Today && r.EndDate > DateTime.Today.AddDays(3) &&
            r.EN_Status == (int)Order_Detail.Status.InProcess).ToList();
          break;
        case ListType.DueNow: //即將逾期：1.明細租期結束日 >= 今天且租期結束日 <= 今天+3「進行中-申請中」或明細租期結束日 < 今天且「已逾期-不展延」
          // DueNow is inclusive at both ends, Today through Today+3, for in-process details whose
          // renewal is not Approval. It also keeps any detail that has already ended with renew
          // status NoNeed, whatever its detail status.
          ltDetails = ltDetails.Where(r =>
            (r.EndDate >= DateTime.Today && r.EndDate <= DateTime.Today.AddDays(3) &&
              (r.EN_Status == (int)Order_Detail.Status.InProcess &&
              r.EN_RenewStatus != (int)OrderDetail.RenewStatus.Approval)) ||
            (r.EndDate < DateTime.Today &&
              r.EN_RenewStatus == (int)OrderDetail.RenewStatus.NoNeed)
            ).ToList();
          break;
        case ListType.Overdue: //已逾期：1.明細租期結束日 < 今天且明細狀態 = 已逾期-應續未續
         // Overdue keeps details that ended before today while still InProcess with renewal
         // Pending. It also keeps any detail whose own status is Overdue, whatever its dates.
         ltDetails = ltDetails.Where(r =>
            (r.EndDate < DateTime.Today &&
              (r.EN_Status == (int)Order_Detail.Status.InProcess &&
              r.EN_RenewStatus == (int)OrderDetail.RenewStatus.Pending)) ||
            r.EN_Status == (int)Order_Detail.Status.Overdue).ToList();
          break;
      }

      List<OrderDetail> ltDetail = ltDetails;

      // 找到關聯的原訂單明細（對明細成功後會出現）
      List<VOrderDetailWithStock>? stocks = null;
      // When no details survive the filter, stocks stays null and is passed to
      // TransformTo.FullOrderMain as null.
      if (ltDetail != null && ltDetail.Count > 0)
      {
        var detailIds = ltDetail.Select(x => x.Id).ToList();
        // Renewal details point to the detail they renew through OriginalId. Adding those ids lets
        // stock rows linked to the original detail be found as well. An OriginalId of zero or
        // below is skipped.
        detailIds.AddRange(ltDetail.Where(x => x.OriginalId > 0).Select(x => x.OriginalId));

        stocks = await _orderDetailWithStockRepo.ReadOnly().Where(r => detailIds.Contains(r.OrderDetailId)).ToListAsync();
      }

      // Addresses are fetched for every order in ltMainAll, not only for orders that still have
      // details after the list-type filter.
      var ltAddress = await _orderAddressRepo.ReadOnly().Where(r => ltMainAll.Select(o => o.Id).Contains(r.OrderId) && r.DeleteDatetime == null).ToListAsync();
      var result = TransformTo.FullOrderMain(ltMainAll, ltDetail, stocks, ltAddress);
      // GetDeliveryObj is awaited once per result item, one call after another, so the time grows
      // with the number of orders returned.
      foreach (var item in result)
      {
        item.Delivery = await _orderService.GetDeliveryObj(item.Id, ZendeVio.Core.Enums.OrderAddress.Type.Delivery);
      }
      return result;
    }

    /// <summary>
    /// 取得訂單續租資訊
    /// </summary>
    [HttpGet]
    [Route("GetOrderRentDetailList")]
    public async Task<Main> GetOrderRentDetailList(Main orderObj, User userObj)
    {
      // This first lookup is the only use of orderObj.OrderId. It checks that the order exists
      // among the user's visible orders.
      var orderMain = await (await QueryOrderMainQueryWithUser()).Where(r => r.Id == orderObj.OrderId).FirstOrDefaultAsync();

      Validate.IsNotNull(orderMain, "找不到對應訂單資料");

      // Re-applies the status-below-800 filter. An order found above with status 800 or more gives
      // an empty list, and the method then returns an empty result instead of failing.
      var ltMainAll = await (await QueryOrderMainQueryWithUser()).Where(r => r.Id == orderMain.Id && r.EN_Status < 800).ToListAsync();
     
      // Renewable means: CanRenew, InProcess, renewal Disapproval, and ending after today but no
      // later than Today+3. With Today on the 10th, EndDates from just after midnight on the 10th
      // through midnight on the 13th qualify. Unlike DueNow, a detail ending exactly at today's
      // midnight is excluded.
      var ltDetails = await _orderDetailRepo.ReadOnly().Where(r =>
          r.DeleteDatetime == null &&
          r.EN_IsRenew == (int)Order_Detail.IsRenewStatus.CanRenew &&
          r.EN_Status == (int)Order_Detail.Status.InProcess &&
          r.EN_RenewStatus == (int)OrderDetail.RenewStatus.Disapproval &&
          r.EndDate > DateTime.Today &&
          r.EndDate <= DateTime.Today.AddDays(3) &&
          ltMainAll.Select(o => o.Id).Contains(r.OrderId)
      ).ToListAsync();

      // The customer comes from userObj, not from the order row, and is typed as Salvage.
      var result = new Main();
      result.Cus = new CusObj();
      result.Cus.CusId = userObj.CusId;
      result.Cus.Type = Order_Customer.Type.Salvage;

      // The collections start empty rather than null, so a caller with nothing to renew still gets
      // empty Details, DeliveryObj and SK lists.
      result.Details = new List<Detail>();
      result.DeliveryObj = new List<DeliveryObj>();
      result.SK = new List<string>();
      result.Token = "";

      if (ltDetails != null && ltDetails.Count > 0)
      {
        // Groups by StartDate. The inner Where repeats the group key, so each group keeps exactly
        // its own members, mapped to Detail. The product sub-object carries only id, name, code,
        // image and price fields; model and serial are empty and sales prices are zero.
        var ltGroupByDate = ltDetails.GroupBy(r => r.StartDate).Select(r => new k<DateTime?, List<Detail>>(r.Key, r.Where(o => 
            o.StartDate == r.Key
        ).Select(r => new Detail
        {
          StartDate = r.StartDate,
          EndDate = r.EndDate,
          Rent = r.Rent,
          RentAmount = r.RentAmount,
          IsInsurance = r.EN_IsInsurance == (int)Order_Detail.InsuranceStatus.IsInsurance,
          InsuranceAmount = r.InsuranceAmount,
          IsAdmin = r.EN_IsAdmin == (int)Order_Detail.AdminStatus.IsAdmin,
          AdminAmount = r.AdministrationFee,
          IsAgain = r.EN_IsAgain == (int)Order_Detail.AgainStatus.IsAgain,
          AgainAmount = r.AgainAmount,
          IsCar = r.EN_IsCar == (int)Order_Detail.CarStatus.IsCar,
          CarAmount = r.CarAmount,
          Postage = r.Postage,
          OrderDetailId = r.Id,
          Prod = new ZendeVio.Web.Models.Product.Item
          {
            ProdArr = null,
            ProdId = r.ProdId,
            ProdName = r.ProdName,
            ProdCode = r.ProdCode,
            ImgUrl = r.ImgUrl,
            ProdModel = "",
            ProdSerialNum = "",
            Rent = r.Rent,
            Insurance = r.Insurance,
            Admin = r.Admin,
            SalesPrice = 0,
            SalesDeposit = 0,
            ShowCodeOption = 2
          }
        }).ToList())).ToList();


        // Produces one freight lookup, one DeliveryObj and one SK entry per distinct start date.
        foreach (var item in ltGroupByDate)
        {
          var sDate = item.Key;
          var list = item.Value;
          Freight fre = new Freight();
          // GetFreight receives the same arguments on every pass: the customer id, the ordinary CS
          // subtype, two false flags and 1. The start date is not passed, so every DeliveryObj
          // gets a freight list requested the same way.
          var retLt =
            await fre.GetFreight(
              result.Cus.CusId, _dp,
              _deliverySettingAreaRepo, _orderDeliveryTypeSettingRepo,
              false, false, (int)DeliveryType.CSSubType.Ordinary, 1);

          // Concat appends each group's details in turn, so Details ends up ordered group by
          // group.
          result.Details = result.Details.Concat(list).ToList();

          // Every amount is zero and Type is 1. ScheduleDate is StartDate.ToString(), which is an
          // empty string when StartDate is null.
          result.DeliveryObj.Add(new DeliveryObj
          {
            FreigntId = null,
            Delivery = 0,
            DeliveryCount = 0,
            DeliveryAmount = 0,
            DeliveryDepositAmount = 0,
            ReturnCount = 0,
            ReturnAmount = 0,
            ReturnDepositAmount = 0,
            COD = 0,
            ScheduleDate = sDate.ToString(),
            VendorName = "",
            Delivery_CV_Code = "",
            Delivery_Note = "",
            Return_CV_Code = "",
            Return_Note = "",
            Type = 1,
            ArrJsonFre = retLt,
            ArrJsonFreDetail = null
          });
          // RenewOrderObj compares these keys with r.StartDate.ToString(). DateTime formatting
          // follows the current culture, so both requests must format under the same culture for
          // the match to succeed.
          result.SK.Add(sDate.ToString());
        }
      }

      return result;
    }


    /// <summary>
    /// 確認訂單續租資訊
    /// </summary>
    [HttpPost]
    [Route("RenewOrderObj")]
    public async Task<ZendeVio.Core.Entities.Order> RenewOrderObj(Main orderObj, User userObj, long[]? ckPayId, long? delId, long? addrId)
    {
      //判斷必填欄位
      if(ckPayId !=null) 
        Validate.IsTrue(ckPayId.Length > 0, "請輸入分期付款方式");
      else
        Validate.IsNotNull(delId, "請輸入付款方式");
      // && binds tighter than ||, so the check passes in two cases. In the first, the customer has
      // a Month method and also an AfterOrder or Card method whose CN_Del_ID equals delId. In the
      // second, the customer has no AfterOrder or Card method at all. A customer without Month who
      // holds a Card matching delId fails. This line runs three count queries.
      Validate.IsTrue((await _customerPaymentMethodRepo.ReadOnly().Where(r => r.CN_Cus_ID == userObj.CusId && r.EN_PayType == (int)CustomerPaymentMethod.PayType.Month).CountAsync()) > 0
      && (await _customerPaymentMethodRepo.ReadOnly().Where(r => r.CN_Cus_ID == userObj.CusId &&
       (r.EN_PayType == (int)CustomerPaymentMethod.PayType.AfterOrder ||
        r.EN_PayType == (int)CustomerPaymentMethod.PayType.Card) && r.CN_Del_ID == delId).CountAsync()) > 0||
        (await _customerPaymentMethodRepo.ReadOnly().Where(r => r.CN_Cus_ID == userObj.CusId &&
       (r.EN_PayType == (int)CustomerPaymentMethod.PayType.AfterOrder ||
        r.EN_PayType == (int)CustomerPaymentMethod.PayType.Card)).CountAsync()) == 0
      , "您非月結付款，請輸入付款方式");
      // An address is required on every payment path.
      Validate.IsNotNull(addrId, "宅配類請輸入地址");

      // Takes the ids of all the user's orders. Unlike the GET methods, there is no status filter
      // here.
      var ltMainIds = await (await QueryOrderMainQueryWithUser()).Select(o => o.Id).ToListAsync();
      // Matches details only by start-date string, so any undeleted detail of any of the user's
      // orders starting on an SK date is included, whatever its status. This list only decides
      // whether the renewal runs and supplies ids for the stock lookup. The renewal rows
      // themselves come from orderObj.Details.
      var ltDetails = await _orderDetailRepo.ReadOnly().Where(r =>
        r.DeleteDatetime == null &&
        ltMainIds.Contains(r.OrderId) &&
        orderObj.SK.Contains(r.StartDate.ToString())
      ).ToListAsync();

      if (ltDetails != null && ltDetails.Count > 0)
      {
        // Reads DeliveryTerm from the first Delivery-type DeliveryObj. It is 0 when there is none
        // or when its DeliveryTerm is null.
        int deliveryTerm = orderObj.DeliveryObj.Where(r => r.Type == (int)Order_Detail.TypeStatus.Delivery).Select(r => r.DeliveryTerm).FirstOrDefault().GetValueOrDefault();
        var fre = (await _customerABRepo.ReadOnly().Where(r => r.CN_Cus_ID == userObj.CusId && r.EN_Type == (int)CustomerAB.Type.Delivery).FirstOrDefaultAsync());
        // The sale area comes from the customer's Delivery-type CustomerAB row, or is an empty
        // string when the customer has none.
        string area = fre == null ? "" : fre.CN_SaleArea;
        
        // The returned pair supplies the warehouse codes. Item1 is required and becomes
        // CN_Warehouse; Item2 may be null and becomes P_CN_Warehouse.
        var defValue = await _orderService.getDetailDefaultValues(new GetDefaultValueReq
        {
          CusId = userObj.CusId,
          FreigntType = deliveryTerm,
          Area = area,
          IsWearPaper = false,
          IsNeedPaperItem = false
        }, _customerABRepo);

        Validate.IsNotNull(defValue.Item1, "無法取得該物品倉庫資訊，請洽企業管理人員");

        // 值都為 0
        var result = new ZendeVio.Core.Entities.Order
        {
          OrderNo = "Renew",
          Source = 200,
          TotalAmount = 0,
          OrderDate = DateTime.Now,
          Cus_ID = userObj.CusId,
          RentAmount = 0,
          Tax = 0,
          InsuranceAmount = 0,
          AdminAmount = 0,
          AgainAmount = 0,
          SundryAmount = 0,
          AdjustmentAmount = 0,
          OrderRemarks = "",
          Quantity = 0,
          DisplayAmount = 0,
          EN_Instoreone = 0,
          HopeDate = null,
          MovingDate = null,
          PostageAmount = 0,
          CV_Code = (await _settingWebRepo.ReadOnly().FirstOrDefaultAsync()).CV_Code,
          TransMethod = 0, 
          EN_HighTemp = 0,
          EN_Instorethree = 0,
          FreightId = delId,
          VendorId = null,
          CN_AddrID = addrId,
          EN_Payment_Category = null,
          EN_Freight_Payment = null, 
          EN_CSSubType = null, 
          DeliveryTerm = null,
          EN_Hood = null,
          IsNightDelivery = 0,
          IsArriveMsg = 0,
          SK = null
        };
        // The order is inserted first because every child row written below uses result.Id as its
        // OrderId.
        Validate.IsTrue((await _orderRepo.InsertAsync(result)) > 0);

        // On the monthly path, only the listed pay ids still UnBilled are moved to Check. Ids that
        // are already checked or unknown are ignored.
        if(ckPayId != null && ckPayId.Length > 0)
        {
          var payDB = await _payRelMonthRepo.ReadOnly().Where(r => ckPayId.Contains(r.CN_Pay_ID) && r.EN_Status == (int)PayRelMonth.Status.UnBilled).ToListAsync();
          payDB.ForEach(r =>
          {
            r.EN_Status = (int)PayRelMonth.Status.Check;
          });
          int cnt = await _payRelMonthRepo.UpdateAsync(payDB);
          if(cnt > 0)
          {
            // result is not written back through _orderRepo in this method. The remark travels on
            // the in-memory object that is handed to the accounting service and returned at the
            // end.
            result.OrderRemarks = "月結單號為:"+ string.Join(",", payDB.Select(r => r.CN_Pay_ID));
          }
        }
    

        // Only Delivery-type items create renewal details. Items of other types feed only the fee
        // blocks further down.
        foreach (var item in orderObj.Details.Where(r => r.Type == (int)Order_Detail.TypeStatus.Delivery))
        {
          // OrderDetailId must be the id of the detail being renewed, as GetOrderRentDetailList
          // sets it.
          Validate.IsNotNull(item.OrderDetailId, "無法取得原訂單明細資訊");

          var oldDetailDB = await _orderDetailRepo.ReadOnly().Where(r => r.Id == item.OrderDetailId).FirstOrDefaultAsync();
          // The new term is Duration*30 days. With Duration 2 and a start of 1 March, rD = 1 March
          // + 59 days = 29 April (ReturnDate) and eD = 30 April (EndDate). A null StartDate
          // becomes DateTime.MinValue.
          DateTime sD = item.StartDate.GetValueOrDefault(), rD = sD.AddDays(oldDetailDB.Duration * 30 - 1), eD = rD.AddDays(1);

          //產生續租明細表
          var detailSTL = new OrderDetail
          {
            OrderId = result.Id,
            ProdId = item.Prod.ProdId,
            ProdModel = "",
            ProdName = item.Prod.ProdName,
            ProdCode = item.Prod.ProdCode,
            ProdStorage = "",
            ImgUrl = oldDetailDB.ImgUrl,
            Rent = item.Rent,
            RentAmount = item.RentAmount,
            InsuranceAmount= item.InsuranceAmount,
            AdminAmount = item.AdminAmount,
            EN_IsInsurance = item.IsInsurance == true? 1 : 0,
            EN_IsAdmin = item.IsAdmin == true ? 1 : 0,
            _duration = oldDetailDB.Duration * 30,
            RE_Type = (int)Order_Detail.TypeStatus.Delivery,
            EN_IsWebProd = oldDetailDB.EN_IsWebProd,
            EN_Status = (int)Order_Detail.Status.Create,
            FirstDate = sD,
            StartDate = sD,
            ReturnDate = rD,
            AgainAmount = item.AgainAmount,
            EN_IsAgain = item.IsAgain == true ? 1 : 0,
            CarAmount = item.CarAmount,
            EN_IsCar = item.IsCar == true ? 1 : 0,
            Postage = item.Postage == null ? 0 : item.Postage,
            PostageAmount = 0,
            Insurance = oldDetailDB.Insurance,
            Admin = oldDetailDB.Admin,
            CyclePeriod = oldDetailDB.CyclePeriod,
            SalesDeposit = 0,
            POweek = -1,
            POmonth = -1,
            POday = -1,
            EN_IsOpenPO = 0,
            EN_High = 0,
            EN_Price_High = 0,
            EN_Price_Limit = 0,
            CN_IsAddVA = 0,
            EndDate = eD,
            CN_Warehouse = defValue.Item1.CN_Code,
            P_CN_Warehouse = defValue.Item2 == null? null: defValue.Item2.CN_Code,
            OriginalId = oldDetailDB.Id
          };
          // The new detail starts in Create status and links back through OriginalId. _duration is
          // set to Duration*30, while the receivable below reads detailSTL.Duration.
          Validate.IsTrue(await _orderDetailRepo.InsertAsync(detailSTL) > 0);

          //修改原訂單明細表
          oldDetailDB.EN_RenewStatus = (int)OrderDetail.RenewStatus.Applying;
          // Moving the old detail from Disapproval to Applying takes it out of
          // GetOrderRentDetailList's filter, so it no longer appears as renewable.
          oldDetailDB.ModifyDatetime = DateTime.Now;
          Validate.IsTrue(await _orderDetailRepo.UpdateAsync(oldDetailDB) > 0);

          //產生續租寄送
          var deliveryRenew = new ZendeVio.Core.Entities.CustomerDelivery
          {
            OrderId = result.Id,
            Area = "",
            EN_Freight_Payment = null,
            FreightAmount = null,
            Picking_Category = null,
            CV_Code = oldDetailDB.CN_Warehouse,
            CyclePeriod = oldDetailDB.CyclePeriod,
            HopeDate = oldDetailDB.FirstDate,
            FreightId = delId,
            ScheduleDate = sD,
            EN_Type = (int)CustomerDelivery.Type.Delivery,
            EN_Is_Continue = 0,
            AgainAmount = 0,
            CarAmount = 0,
            INSuranceAmount = 0,
            AdministrationFee = 0,
            EN_IsWebOrder = 1,
            EN_sFreight_Status = (int)Freight.Status.Applying,
            CN_Remarks = "",
            Arrive_City = null,
            TransResponse = null,
            Note = "",
            DeliveryTerm = 501,
            AddrID = addrId,
            RentFee = 0,
            RentPayMethod = 0,
            Msg = "",
            VendorId = null
          };
          // One delivery row is written per renewed detail. It is scheduled on the new start date,
          // with HopeDate set to the old detail's FirstDate and CV_Code set to the old detail's
          // warehouse.
          Validate.IsTrue(await _cusDelRepo.InsertAsync(deliveryRenew) > 0);

          //產生預計回收明細表
          var _cutoffDate = new DateTime(rD.Year, rD.Month, 1);
          // The due date is derived from the settlement day S in settings. It starts as the first
          // of rD's month plus S days, moves back one day when the month has no more than S days,
          // and jumps to next month's first plus S−1 when the result is already past. Example with
          // S=25 and rD on 29 April: 1 April + 25 = 26 April; April has 30 days, so no shift; if
          // now is after 26 April, the due date becomes 1 May + 24 = 25 May.
          var daysCount = GlobalTool.GetMonthLastDay(rD.Year, rD.Month);
          var cutoffDate = _cutoffDate.AddDays(_setting.OrderWebCustomerStatementSettlementDay);
          cutoffDate = cutoffDate.AddDays(daysCount <= _setting.OrderWebCustomerStatementSettlementDay ? -1 : 0);
          cutoffDate = cutoffDate < DateTime.Now ? _cutoffDate.AddMonths(1).AddDays(_setting.OrderWebCustomerStatementSettlementDay- 1) : cutoffDate;
          // The rent receivable is Rent × Duration for one piece, dated on the return date, with
          // Ent_Id 0.
          var payRelMonthSTL = new ToUnPaidDetail
          {
            CN_Or_Num_ID = result.Id,
            CN_Det_Num_ID = detailSTL.Id,
            EN_Type = (int)PayRelMonth.Type.Other, 
            CN_Rec_Status = (int)PayRelMonth.Status.UnBilled, 
            CN_Description = "原單(" + oldDetailDB.OrderId + ")續租", 
            CN_UnitPrice = detailSTL.Rent * detailSTL.Duration,
            CN_Quantity = detailSTL.Duration, 
            CN_Purchase_Pieces = 1,
            CN_Amount = detailSTL.Rent * detailSTL.Duration, 
            CN_Date = rD, 
            CN_Cus_ID = result.Cus_ID,
            CN_Pro_ID = detailSTL.ProdId, 
            CN_Ware = defValue.Item1.CN_Code,
            CN_Buckle = 0,
            FreightDefaultId = result.VendorId,
            Due_Date = cutoffDate,
            CN_Expense_ID = null,
            CN_Expense_Name = "租金",
            Ent_Id = 0
          };
          Validate.IsTrue((await _toUnPaidDetailRepo.InsertAsync(payRelMonthSTL)) > 0);

          //產生銷貨，做租用
          if (ckPayId != null && ckPayId.Length > 0)
          {
            // On the monthly path, the same payRelMonthSTL instance is changed to Rent type and
            // Check status and passed to InsertAsync a second time.
            payRelMonthSTL.EN_Type = (int)PayRelMonth.Type.Rent;
            payRelMonthSTL.CN_Rec_Status = (int)PayRelMonth.Status.Check;
            payRelMonthSTL.Ent_Id = 0;
            payRelMonthSTL.CN_Description = "原單(" + oldDetailDB.OrderId + ")續租-月結";
            Validate.IsTrue((await _toUnPaidDetailRepo.InsertAsync(payRelMonthSTL)) > 0);
          }
        }

        // The insurance block uses only the first insured item in Details. Its amount and detail
        // id are re-read by the same query at every use below.
        if (orderObj.Details.Where(r => r.IsInsurance == true).Count() > 0)
        {
          // FirstAsync has no order or customer filter and throws when no row has Ent_Id 0.
          var payRelMonthStatus_A = await _toUnPaidDetailRepo.ReadOnly().Where(r => r.Ent_Id == 0)
          .FirstAsync();

          payRelMonthStatus_A.EN_Type = (int)PayRelMonth.Type.Damage;
          payRelMonthStatus_A.CN_UnitPrice = orderObj.Details.Where(r => r.IsInsurance == true)
            .Select(r => r.InsuranceAmount).FirstOrDefault().GetValueOrDefault();
          payRelMonthStatus_A.CN_Quantity = 1;
          payRelMonthStatus_A.CN_Purchase_Pieces = 1;
          payRelMonthStatus_A.CN_Description = "原單(" + orderObj.Details.Where(r => r.IsInsurance == true).Select(r => r.OrderDetailId).FirstOrDefault() + ")續租-保險賠償";
          Validate.IsTrue((await _toUnPaidDetailRepo.UpdateAsync(payRelMonthStatus_A)) > 0);

          string CN_ExpenseB_Name;
          long? CN_ExpenseB_ID;
          int? EN_ExpenseB_Type;
          // On the monthly path, the first row with Ent_Id 1 is moved to Check and Rent and its
          // Ent_Id is set to 0. Otherwise the expense fields come from the A row.
          if (ckPayId != null && ckPayId.Length > 0)
          {
            var payRelMonthStatus_B = await _toUnPaidDetailRepo.ReadOnly().Where(r => r.Ent_Id == 1)
            .FirstAsync();

            payRelMonthStatus_B.CN_Rec_Status = (int)PayRelMonth.Status.Check;
            payRelMonthStatus_B.EN_Type = (int)PayRelMonth.Type.Rent;
            payRelMonthStatus_B.CN_UnitPrice = orderObj.Details.Where(r => r.IsInsurance == true)
              .Select(r => r.InsuranceAmount).FirstOrDefault().GetValueOrDefault();
            payRelMonthStatus_B.CN_Quantity = 1;
            payRelMonthStatus_B.CN_Purchase_Pieces = 1;
            payRelMonthStatus_B.Ent_Id = 0;
            payRelMonthStatus_B.CN_Description = "原單(" + orderObj.Details.Where(r => r.IsInsurance == true).Select(r => r.OrderDetailId).FirstOrDefault() + ")續租-保險賠償-月結";

            Validate.IsTrue((await _toUnPaidDetailRepo.UpdateAsync(payRelMonthStatus_B)) > 0);

            CN_ExpenseB_Name = payRelMonthStatus_B.CN_Expense_Name;
            CN_ExpenseB_ID = payRelMonthStatus_B.CN_Expense_ID;
            EN_ExpenseB_Type = payRelMonthStatus_B.EN_Expense_Type;
          }
          else
          {
            CN_ExpenseB_Name = payRelMonthStatus_A.CN_Expense_Name;
            CN_ExpenseB_ID = payRelMonthStatus_A.CN_Expense_ID;
            EN_ExpenseB_Type = payRelMonthStatus_A.EN_Expense_Type;
          }

          // CN_Ord_ID is compared with the insured item's OrderDetailId, and the row must also be
          // dated before now, not yet CombinedPayment, and for the same product. If nothing
          // matches, depositModify is null and the assignment below it throws.
          var depositModify = await _depositRepo.ReadOnly().Where(r =>
            r.CN_Ord_ID == orderObj.Details.Where(r => r.IsInsurance == true).Select(r => r.OrderDetailId).FirstOrDefault() &&
            r.CN_Date < DateTime.Now && r.EN_Status != (int)DepositModify.Status.CombinedPayment &&
            r.CN_Pro_ID == orderObj.Details.Where(r => r.IsInsurance == true).Select(r => r.Prod.ProdId).FirstOrDefault()).FirstOrDefaultAsync();

          depositModify.EN_Status = (int)DepositModify.Status.CombinedPayment;
          depositModify.CN_Description = "保險賠償";
          depositModify.CN_Quantity = 1;
          depositModify.CN_Amount = orderObj.Details.Where(r => r.IsInsurance == true).Select(r => r.InsuranceAmount).FirstOrDefault().GetValueOrDefault();
          depositModify.CN_Levy_Amount = 0;
          Validate.IsTrue((await _depositRepo.UpdateAsync(depositModify)) > 0);
            
          //取得租賃-保險
          var getRent = (await _depositRepo.ReadOnly().Where(r => r.CN_Ord_ID == orderObj.Details.Where(r => r.IsInsurance == true)
            .Select(r => r.OrderDetailId).FirstOrDefault() &&
            r.CN_Date < DateTime.Now && r.EN_Status != (int)DepositModify.Status.CombinedPayment &&
            r.CN_Pro_ID == orderObj.Details.Where(r => r.IsInsurance == true).Select(r => r.Prod.ProdId).FirstOrDefault()).Select(r => r.Id).ToListAsync())
            .Concat((await _depositRepo.ReadOnly().Where(r => r.CN_Ord_ID == orderObj.Details.Where(r => r.IsInsurance == true).Select(r => r.OrderDetailId).FirstOrDefault() &&
             r.CN_Date > DateTime.Now.AddDays(-1) && r.CN_Date < DateTime.Now && r.CN_Pro_ID == null && r.CN_Description == "起租").Select(r => r.Id).ToListAsync())
            ).ToList();


          // getRent joins two lists. The first repeats the previous deposit query, which no longer
          // matches the row just marked CombinedPayment. The second adds rows for the same
          // CN_Ord_ID with no product, dated within the last day, with the literal description
          // shown.
          string modifyIDS = "";
          if (getRent != null && getRent.Count > 0)
          {
            modifyIDS = string.Join(",", getRent);

            // Records the grouped deposit ids as a comma-separated Mod_Id.
            DepositModify modifyL = new DepositModify()
            {
              EN_Status = (int)DepositModify.Status.CombinedPayment,
              Mod_Id = modifyIDS
            };
            Validate.IsTrue((await _depositModifyRepo.InsertAsync(modifyL)) > 0);

            // Adds a combined-payment entry that copies the deposit's date, customer, order,
            // detail, product and expense-B fields, with the insurance amount as CN_Amount.
            DepositModify modifyR = new DepositModify()
            {
              CN_Date = depositModify.CN_Date,
              EN_Status = (int)DepositModify.Status.CombinedPayment,
              CN_Description = "保險賠償",
              CN_Quantity = 1,
              CN_Amount = orderObj.Details.Where(r => r.IsInsurance == true).Select(r => r.InsuranceAmount).FirstOrDefault().GetValueOrDefault(),
              CN_Pro_ID = depositModify.CN_Pro_ID,
              CN_Cus_ID = depositModify.CN_Cus_ID,
              CN_Ord_ID = depositModify.CN_Ord_ID,
              CN_Det_ID = depositModify.CN_Det_ID,
              CN_ExpenseB_Name = depositModify.CN_ExpenseB_Name,
              CN_ExpenseB_ID = depositModify.CN_ExpenseB_ID,
              EN_ExpenseB_Type = depositModify.EN_ExpenseB_Type
            };
            Validate.IsTrue((await _depositModifyRepo.InsertAsync(modifyR)) > 0);

            // Each grouped deposit row is re-read by id, set to CombinedPayment with Mod_ID 0, and
            // saved one at a time.
            foreach (var item in getRent)
            {
              Deposit depositRent = await _depositRepo.ReadOnly().Where(r => r.Id == item).FirstOrDefaultAsync();
              depositRent.Mod_ID = 0;
              depositRent.EN_Status = (int)DepositModify.Status.CombinedPayment;
              Validate.IsTrue((await _depositRepo.UpdateAsync(depositRent)) > 0);
            }
          }

          result.OrderRemarks += "|\n維修賠償/其他費用代償:" + orderObj.Details.Where(r => r.IsInsurance == true)
            .Select(r => r.InsuranceAmount).FirstOrDefault().GetValueOrDefault() + " 明細ID: " + orderObj.Details.Where(r => r.IsInsurance == true)
            .Select(r => r.OrderDetailId).FirstOrDefault();

          result.OrderRemarks += "保險賠償編號:";
        
          int i = 0;
          // Each id is prefixed with the full-width comma, and a newline goes before every
          // even-indexed id. "7,8,9" gives "\n、7、8\n、9". When getRent was empty, modifyIDS is "",
          // so Split yields one empty entry and the text gets "\n、".
          foreach(var item in modifyIDS.Split(","))
          {
            if (i % 2 == 0)
              result.OrderRemarks += "\n";
            result.OrderRemarks += '、' + item;
            i++;
          }
          result.OrderRemarks += "\n";
            //建立發送獎勵紀錄

            long consignorId = (long)(await _orderDetailRepo.ReadOnly().Where(r => r.Id == orderObj.Details.Where(r => r.IsInsurance == true)
            .Select(r => r.OrderDetailId).FirstOrDefault()).Select(r => r.OrderId).FirstOrDefaultAsync()).GetValueOrDefault();

          // consignorId is the OrderId of the insured item's detail, or 0 when that detail is not
          // found. The log entry refers to the deposit row's id, product and date.
          var freightGainLogObjL = new FreightGainLogObj
          {
            Id = consignorId,
            ClassifyType = null,
            OrderType = ZendeVio.Core.Enums.ArCollection.Type.OrderDetailId,
            OrderId = depositModify.Id,
            Name = depositModify.CN_Pro_ID,
            Amount = 0,
            StartDate = depositModify.CN_Date,
            EndDate = null,
            NewOldAmount = 0,
            NewOldEndDate = null
          };
            // Logged on every pass through the insurance block, before the two gain records.
            await _cs.FreightGainLogAsync(freightGainLogObjL);
            if (payRelMonthStatus_A != null)
            {
              // This gain record carries the insurance amount under the A row's expense type and
              // name, keyed by the insured detail id.
              var freightGainObjL = new FreightGainObj
              {
                Id = consignorId,
                ClassifyType = orderObj.Details.Where(r => r.IsInsurance == true).Select(r => r.Prod.ProdId).FirstOrDefault(),
                Type = payRelMonthStatus_A.EN_Expense_Type != null? (ClassifyType)payRelMonthStatus_A.EN_Expense_Type:0,
                OrderType = ZendeVio.Core.Enums.ArCollection.Type.OrderDetailId,
                OrderId = orderObj.Details.Where(r => r.IsInsurance == true).Select(r => r.OrderDetailId).FirstOrDefault(),
                Name = payRelMonthStatus_A.CN_Expense_Name,
                Amount = orderObj.Details.Where(r => r.IsInsurance == true).Select(r => r.InsuranceAmount).FirstOrDefault().GetValueOrDefault(),
                StartDate = depositModify.CN_Date,
                EndDate = null,
                NewOldAmount = 0,
                NewOldEndDate = null
              };
              await _cs.FreightGainAsync(freightGainObjL);
            }
            if (depositModify != null)
            {
              // This second record has Amount 0, puts the insurance amount in NewOldAmount, and
              // casts the deposit's CN_ExpenseB_ID to ClassifyType.
              var freightGainObjR = new FreightGainObj
              {
                Id = consignorId,
                ClassifyType = depositModify.CN_Pro_ID,
                Type = depositModify.CN_ExpenseB_ID != null? (ClassifyType)depositModify.CN_ExpenseB_ID : 0,
                OrderType = ZendeVio.Core.Enums.ArCollection.Type.Rent,
                OrderId = depositModify.Id,
                Name = depositModify.CN_ExpenseB_Name,
                Amount = 0,
                StartDate = depositModify.CN_Date,
                EndDate = null,
                NewOldAmount = orderObj.Details.Where(r => r.IsInsurance == true).Select(r => r.InsuranceAmount).FirstOrDefault().GetValueOrDefault(),
                NewOldEndDate = null
              };
              await _cs.FreightGainAsync(freightGainObjR);
            }
        }

        // Follows the insurance block's receivable steps using CarAmount and Rent type, but writes
        // no deposit or gain records.
        if (orderObj.Details.Where(r => r.IsCar == true).Count() > 0)
        {
          var payRelMonthStatus_A = await _toUnPaidDetailRepo.ReadOnly().Where(r => r.Ent_Id == 0 )
          .FirstAsync();

          payRelMonthStatus_A.EN_Type = (int)PayRelMonth.Type.Rent;
          payRelMonthStatus_A.CN_UnitPrice = orderObj.Details.Where(r => r.IsCar == true)
            .Select(r => r.CarAmount).FirstOrDefault().GetValueOrDefault();
          payRelMonthStatus_A.CN_Quantity = 1;
          payRelMonthStatus_A.CN_Purchase_Pieces = 1;
          payRelMonthStatus_A.CN_Description = "原單(" + orderObj.Details.Where(r => r.IsCar == true).Select(r => r.OrderDetailId).FirstOrDefault() + ")續租-代送代收服務";
          Validate.IsTrue((await _toUnPaidDetailRepo.UpdateAsync(payRelMonthStatus_A)) > 0);

          if (ckPayId != null && ckPayId.Length > 0)
          {
            var payRelMonthStatus_B = await _toUnPaidDetailRepo.ReadOnly().Where(r => r.Ent_Id == 1)
            .FirstAsync();

            payRelMonthStatus_B.CN_Rec_Status = (int)PayRelMonth.Status.Check;
            payRelMonthStatus_B.EN_Type = (int)PayRelMonth.Type.Rent;
            payRelMonthStatus_B.CN_UnitPrice = orderObj.Details.Where(r => r.IsCar == true)
              .Select(r => r.CarAmount).FirstOrDefault().GetValueOrDefault();
            payRelMonthStatus_B.CN_Quantity = 1;
            payRelMonthStatus_B.CN_Purchase_Pieces = 1;
            payRelMonthStatus_B.Ent_Id = 0;
            payRelMonthStatus_B.CN_Description = "原單(" + orderObj.Details.Where(r => r.IsCar == true).Select(r => r.OrderDetailId).FirstOrDefault() + ")續租-代送代收服務-月結";
            Validate.IsTrue((await _toUnPaidDetailRepo.UpdateAsync(payRelMonthStatus_B)) > 0);
          }
        }

        // Same pattern with AgainAmount.
        if (orderObj.Details.Where(r => r.IsAgain == true).Count() > 0)
        {
          var payRelMonthStatus_A = await _toUnPaidDetailRepo.ReadOnly().Where(r => r.Ent_Id == 0 )
          .FirstAsync();

          payRelMonthStatus_A.EN_Type = (int)PayRelMonth.Type.Rent;
          payRelMonthStatus_A.CN_UnitPrice = orderObj.Details.Where(r => r.IsAgain == true)
           .Select(r => r.AgainAmount).FirstOrDefault().GetValueOrDefault();
          payRelMonthStatus_A.CN_Quantity = 1;
          payRelMonthStatus_A.CN_Purchase_Pieces = 1;
          payRelMonthStatus_A.CN_Description = "原單(" + orderObj.Details.Where(r => r.IsAgain == true).Select(r => r.OrderDetailId).FirstOrDefault() + ")續租-二手優惠";
          Validate.IsTrue((await _toUnPaidDetailRepo.UpdateAsync(payRelMonthStatus_A)) > 0);

          if (ckPayId != null && ckPayId.Length > 0)
          {
            var payRelMonthStatus_B = await _toUnPaidDetailRepo.ReadOnly().Where(r => r.Ent_Id == 1)
            .FirstAsync();

            payRelMonthStatus_B.CN_Rec_Status = (int)PayRelMonth.Status.Check;
            payRelMonthStatus_B.EN_Type = (int)PayRelMonth.Type.Rent;
            payRelMonthStatus_B.CN_UnitPrice = orderObj.Details.Where(r => r.IsAgain == true)
              .Select(r => r.AgainAmount).FirstOrDefault().GetValueOrDefault();
            payRelMonthStatus_B.CN_Quantity = 1;
            payRelMonthStatus_B.CN_Purchase_Pieces = 1;
            payRelMonthStatus_B.Ent_Id = 0;
            payRelMonthStatus_B.CN_Description = "原單(" + orderObj.Details.Where(r => r.IsAgain == true).Select(r => r.OrderDetailId).FirstOrDefault() + ")續租-二手優惠-月結";
            Validate.IsTrue((await _toUnPaidDetailRepo.UpdateAsync(payRelMonthStatus_B)) > 0);
          }
        }

        // Same pattern with AdminAmount.
        if (orderObj.Details.Where(r => r.IsAdmin == true).Count() > 0)
        {
          var payRelMonthStatus_A = await _toUnPaidDetailRepo.ReadOnly().Where(r => r.Ent_Id == 0 )
          .FirstAsync();

          payRelMonthStatus_A.EN_Type = (int)PayRelMonth.Type.Rent;
          payRelMonthStatus_A.CN_UnitPrice = orderObj.Details.Where(r => r.IsAdmin == true)
            .Select(r => r.AdminAmount).FirstOrDefault().GetValueOrDefault();
          payRelMonthStatus_A.CN_Quantity = 1;
          payRelMonthStatus_A.CN_Purchase_Pieces = 1;
          payRelMonthStatus_A.CN_Description = "原單(" + orderObj.Details.Where(r => r.IsAdmin == true).Select(r => r.OrderDetailId).FirstOrDefault() + ")續借-行政費";
          Validate.IsTrue((await _toUnPaidDetailRepo.UpdateAsync(payRelMonthStatus_A)) > 0);

          if (ckPayId != null && ckPayId.Length > 0)
          {
            var payRelMonthStatus_B = await _toUnPaidDetailRepo.ReadOnly().Where(r => r.Ent_Id == 1)
            .FirstAsync();

            payRelMonthStatus_B.CN_Rec_Status = (int)PayRelMonth.Status.Check;
            payRelMonthStatus_B.EN_Type = (int)PayRelMonth.Type.Rent;
            payRelMonthStatus_B.CN_UnitPrice = orderObj.Details.Where(r => r.IsAdmin == true)
            .Select(r => r.AdminAmount).FirstOrDefault().GetValueOrDefault();
            payRelMonthStatus_B.CN_Quantity = 1;
            payRelMonthStatus_B.CN_Purchase_Pieces = 1;
            payRelMonthStatus_B.Ent_Id = 0;
            payRelMonthStatus_B.CN_Description = "原單(" + orderObj.Details.Where(r => r.IsAdmin == true).Select(r => r.OrderDetailId).FirstOrDefault() + ")續借-行政費-月結";
            Validate.IsTrue((await _toUnPaidDetailRepo.UpdateAsync(payRelMonthStatus_B)) > 0);
          }
        }

        // Re-reads the new order through the user query. It is passed to the accounting service
        // together with the in-memory result.
        var orderMainDB = await (await QueryOrderMainQueryWithUser()).Where(r => r.Id == result.Id).FirstOrDefaultAsync();
        // These are the renewal details inserted above, since their OrderId is the new order's id.
        var ltDetailsDB = await _orderDetailRepo.ReadOnly().Where(r =>
          r.DeleteDatetime == null &&
          orderMainDB.Id == r.OrderId
        ).ToListAsync();

        // 找到關聯的原訂單明細（對明細成功後會出現）
        List<VOrderDetailWithStock>? stocks = null;
        if (ltDetailsDB != null && ltDetailsDB.Count > 0)
        {
          // Stock ids combine the SK-matched details found earlier with the OriginalIds of the new
          // details.
          var detailIds = ltDetails.Select(x => x.Id).ToList();
          detailIds.AddRange(ltDetailsDB.Where(x => x.OriginalId > 0).Select(x => x.OriginalId));

          stocks = await _orderDetailWithStockRepo.ReadOnly().Where(r => detailIds.Contains(r.OrderDetailId)).ToListAsync();
        }

        //accountSercvie 金額付款
        var ltAddress = await _orderAddressRepo.ReadOnly().Where(r => r.OrderId.Equals(orderMainDB.Id) && r.DeleteDatetime == null).ToListAsync();
        var customer = (await _customerRepo.ReadOnly().Where(r => r.Id == result.Cus_ID).Select(r => r.CN_CusName).FirstOrDefaultAsync()).ToString();
        // && binds tighter than ||. The monthly path, or a delId equal to 1, goes to
        // AddOrderDataModify with the customer's CustomerAB rows; every other case goes to
        // AddOrderData.
        if (ckPayId != null && ckPayId.Length > 0 || result.FreightId == 1)
        {
          var cusABList = await _customerABRepo.ReadOnly().Where(r => r.CN_Cus_ID == result.Cus_ID).ToListAsync();

          var resMain = await _acctService.AddOrderDataModify(result.Id,
            result, orderMainDB, ltDetailsDB, stocks, ltAddress, customer, true, cusABList, true);
          // resMain.value is cast to bool. False stops the request with the modify message.
          Validate.IsTrue((bool)resMain.value, "訂單修改異常");
        }
        else
        {
          var resMain = await _acctService.AddOrderData(result.Id,
            result, orderMainDB, ltDetailsDB, stocks, ltAddress, customer, true, true);
          // Same check on the create path, with its own message.
          Validate.IsTrue((bool)resMain.value, "訂單建立異常");
        }

        // The returned order includes remarks added in memory after the insert.
        return result;
      }
      else
      {
        // Reached only when no detail matched SK. Nothing has been written by this point, because
        // every insert happens inside the branch above.
        throw new Exception("無法取得自動續租訂單明細");
      }
    }
  }
}
