/*
 * Defines the numeric status codes the API reports, with a message for each, and a small service
 * that checks codes and describes them. ApiStatusEnum gives each code a readable message through
 * its Display attribute. Some messages are Chinese, some English, and some contain HTML line
 * breaks. The two Check overloads turn an incoming number or member name into a defined code, and
 * fall back to Exception (999) for anything unknown. GetDisplayValue and GetName turn a code back
 * into its message or member name. Neither validates its input, so passing a value through Check
 * first keeps them on defined members.
 */
using System;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using System.ComponentModel.DataAnnotations;

namespace ZendeVio.Core.Enums
{
    /// <summary>
    /// Implements IApiStatus with instance methods that hold no state, so any instance gives the
    /// same results.
    /// </summary>
    public class ApiStatus : IApiStatus
    {
        /// <summary>
        /// Codes are grouped by area in regions. The number is what callers receive, and each
        /// member's Display Name is its message. Every value must stay unique: if two members
        /// shared one, the enum ToString used by GetName could return either name.
        /// </summary>
        public enum ApiStatusEnum
        {
            #region 系統
            /// <summary>
            /// 0 is the only success code; every other member reports a failure.
            /// </summary>
            [Display(Name = "成功")]
            Success = 0,

            [Display(Name = "未登入")]
            NotLogin = 100,

            [Display(Name = "未授權")]
            NotAuth = 401,

            [Display(Name = "找不到資料")]
            NotFound = 404,

            [Display(Name = "使用者不存在")]
            NotExistUser = 405,

            [Display(Name = "建立失敗")]
            CreateFailure = 455,

            [Display(Name = "資料重複")]
            DataRepeat = 460,

            [Display(Name = "參數錯誤")]
            InvalidParameter = 470,

            [Display(Name = "資料已刪除")]
            Deleted = 471,

            [Display(Name = "不認識的型別")]
            TypeError = 600,

            /// <summary>
            /// Messages in this stretch switch between English and Chinese, so the language
            /// GetDisplayValue returns depends on the code.
            /// </summary>
            [Display(Name = "Can't transfer to int")]
            ConvertIntError = 601,

            [Display(Name = "Can't transfer to datetime")]
            ConvertDateTimeError = 602,

            [Display(Name = "AddMailAddress Error")]
            AddMailAddressError = 610,

            [Display(Name = "Send Mail Error")]
            SendMailError = 611,

            /// <summary>
            /// 617 is declared between 611 and 612. Source order has no effect here, because Check,
            /// GetDisplayValue and GetName work only with the numeric value.
            /// </summary>
            [Display(Name = "Send SMS Error")]
            SendSMSError = 617,

            [Display(Name = "被除數 和 除數不應小於 0")]
            DivisorError = 612,

            [Display(Name = "Cant find start position for template")]
            TemplateStartPositionError = 613,

            [Display(Name = "Cant find end position for template")]
            TemplateEndPositionError = 614,

            [Display(Name = "起始位置大於結束位置")]
            TemplatePositionError = 615,

            /// <summary>
            /// The C# escape \\ yields a single backslash, so the shown message contains one
            /// backslash before 或 /.
            /// </summary>
            [Display(Name = "LogRoot 請使用 \\ 或 / 結尾")]
            LogRootError = 616,

            [Display(Name = "Delete failed there are sub-menus or programs in this menu")]
            DeleteMenuError = 630,

            [Display(Name = "帳號錯誤")]
            UsernameError = 649,

            [Display(Name = "密碼錯誤")]
            PasswordError = 650,

            [Display(Name = "密碼為6-15碼(限英數字)")]
            PasswordFail = 651,

            [Display(Name = "密碼不符")]
            PasswordNotMatch = 660,

            [Display(Name = "登入失敗")]
            LoginFail = 670,

            [Display(Name = "認證碼錯誤")]
            CaptchaError = 671,

            [Display(Name = "認證碼失效")]
            CaptchaExpire = 672,
            #endregion

            #region 權限管理
            /// <summary>
            /// Codes 700 to 709 report duplicate names or numbers and order-line conflicts; 706 is
            /// not used by any member.
            /// </summary>
            [Display(Name = "群組名稱已存在")]
            GroupNameRepeat = 700,

            [Display(Name = "帳號已存在")]
            UsernameRepeat = 701,

            [Display(Name = "產編已存在")]
            PropertyNoRepeat = 702,

            [Display(Name = "名稱已存在")]
            NameRepeat = 703,

            [Display(Name = "商品不存在")]
            NotExistProduct = 704,

            [Display(Name = "JDE料號已存在")]
            ModelNoRepeat = 705,

            /// <summary>
            /// This message embeds &lt;br /&gt; tags, so it breaks into lines only where the text
            /// is rendered as HTML; shown as plain text, the tags appear literally.
            /// </summary>
            [Display(Name = "該品項已在訂單中<br />（相同租用區間）<br />若需增加請直接修改數量")]
            OrderDetailDuplicate = 707,

            [Display(Name = "該品項已在訂單中（相同租用區間），追加會併入原品項的數量<br />計費方式、租金、押金、耗材、對帳金額與加租／加購單價須與原品項相同")]
            OrderDetailAppendMergeMismatch = 708,

            [Display(Name = "該品項已在訂單中（相同租用區間）且已出貨，不能再追加")]
            OrderDetailAppendShipped = 709,
            #endregion

            #region 購物車
            [Display(Name = "租借數量錯誤")]
            CartError_BuyQty = 751,

            [Display(Name = "計費方式錯誤")]
            CartError_PeriodType = 752,

            [Display(Name = "租借日期（起）錯誤")]
            CartError_StartDate = 753,

            [Display(Name = "租借日期（迄）錯誤")]
            CartError_EndDate = 754,

            [Display(Name = "座寬錯誤")]
            CartError_SeatWidth = 755,

            [Display(Name = "請選擇加租或加購項目")]
            CartError_RequiredAddition = 756,

            [Display(Name = "加租或加購項目錯誤(未設定金額)")]
            CartError_RequiredAddition_Price = 757,

            [Display(Name = "加租配件數量須為0或等於租借台數")]
            CartError_ComboAdditionQty = 758,
            #endregion

            #region 訂單
            [Display(Name = "請選擇商品")]
            EmptyCart = 800,

            [Display(Name = "商品庫存不足")]
            EmptyStock = 801,

            [Display(Name = "無承租人資料")]
            EmptyTenant = 802,

            [Display(Name = "商品價格有誤")]
            PriceError = 803,

            [Display(Name = "請選擇縣市")]
            ZipCodeError = 804,

            [Display(Name = "請選擇出貨點")]
            EmptyPickPlace = 805,

            [Display(Name = "產編未選完，請補選")]
            PickQtyError = 806,

            [Display(Name = "關聯商品錯誤")]
            RelationErrorCart = 807,
            #endregion

            #region Shipment
            /// <summary>
            /// Messages in this region start with 出貨： or 回收：, so the shown text itself names the
            /// area the failure came from.
            /// </summary>
            [Display(Name = "出貨：找不到主訂單")]
            Shipment_MainError = 821,

            [Display(Name = "出貨：無子訂單內容")]
            Shipment_EmptyDetails = 822,

            [Display(Name = "出貨：找不到子訂單")]
            Shipment_DetailError = 823,

            [Display(Name = "出貨：未設定訂單品項對應產編")]
            Shipment_DetailStockError = 824,

            [Display(Name = "出貨：無可出貨產編")]
            Shipment_StockError = 825,

            [Display(Name = "出貨：產編數量不符")]
            Shipment_QtyError = 826,

            [Display(Name = "出貨：組合品未設定組合內容")]
            Shipment_ProductSetError = 827,

            [Display(Name = "出貨：找不到產品")]
            Shipment_ProductError = 828,

            [Display(Name = "出貨：找不到出貨單")]
            Shipment_PackingError = 829,

            [Display(Name = "回收：找不到回收單")]
            Shipment_RecycleError = 830,

            [Display(Name = "所有訂單需為已付款才可結案<br />包含續租訂單")]
            OrderClosed_PaidError = 831,

            [Display(Name = "無回簽合約！<br />需有回傳合約才可結案")]
            OrderClosed_ContractsError = 832,

            [Display(Name = "租賃品項尚未結案")]
            OrderClosed_ClosedDetailError = 833,

            [Display(Name = "收件地區未設定運費")]
            FreightAreaError = 834,

            [Display(Name = "無回收品項")]
            RecycleStocksError = 835,

            [Display(Name = "回收單變更失敗，已安排預計回收日")]
            RecycleModifyError = 836,

            [Display(Name = "有非“待出貨”或“出貨準備中”出貨單，不可取消")]
            PackingTransToOrderError = 837,

            [Display(Name = "找不到地址資料")]
            AddressEmptyError = 838,

            [Display(Name = "超出可退租期限，只能續租")]
            NotAllowReturn = 839,

            [Display(Name = "門市無符合的展示訂單組合，請改由佳醫出貨")]
            StoreDisplayOrderMismatch = 840,

            [Display(Name = "非門市轉出租訂單，無法復原")]
            StoreTransferRestore_NotStoreTransfer = 841,

            [Display(Name = "訂單已進入退租／回收流程，無法復原")]
            StoreTransferRestore_StockUsed = 842,

            /// <summary>
            /// The message states the accepted shape: two letters followed by eight digits, for
            /// example AB12345678.
            /// </summary>
            [Display(Name = "發票號碼格式錯誤（限英文2碼+數字8碼）")]
            InvoiceNumFormatError = 843,

            [Display(Name = "購物車含無法配送到門市的品項（如居家照顧床），無法建立門市展示訂單")]
            StoreDisplayNotAllowShippingToStore = 844,

            [Display(Name = "購物車含無法配送到門市的品項（如居家照顧床），無法由門市出貨")]
            ShipFromStoreNotAllowShippingToStore = 845,

            [Display(Name = "此訂單不適用該運送方式")]
            InvalidShippingMethod = 846,

            [Display(Name = "租借目的不正確")]
            InvalidRentedFor = 847,

            [Display(Name = "仍有機器在門市展示中，不可結案")]
            OrderClosed_StoreDisplayingError = 848,

            [Display(Name = "此商品已在排行榜中")]
            ProductRankingRepeat = 849,

            [Display(Name = "此訂單狀態不可轉待通知訂單")]
            NotAllowPauseOrder = 850,

            [Display(Name = "此訂單狀態不可刪除")]
            NotAllowDeleteOrder = 851,

            [Display(Name = "此訂單狀態不可加品項")]
            NotAllowAddDetail = 852,

            [Display(Name = "此訂單不可追加品項（限通路單且狀態為待出貨或出貨準備中）")]
            NotAllowAppendDetail = 853,

            [Display(Name = "門市系統帳號不可刪除")]
            NotAllowDeleteStoreSystemUser = 854,

            [Display(Name = "此訂單狀態不可轉回詢問單")]
            NotAllowTransToInquiry = 855,

            [Display(Name = "訂單已進入待結案階段，無法復原")]
            StoreTransferRestore_OrderClosing = 856,

            [Display(Name = "電子發票請填寫手機條碼載具")]
            EmptyMobileBarcode = 857,

            [Display(Name = "代工廠不可變更既有產編的狀態")]
            NotAllowModifyStockStatus = 859,

            [Display(Name = "此訂單不可轉續租（限續租單且狀態為待付款或待確認）")]
            NotAllowTransToRenew = 860,

            [Display(Name = "此訂單無法復原（產編資料不一致，無法推導展示訂單歸屬）")]
            StoreTransferRestore_DataInconsistent = 863,

            [Display(Name = "出貨單已簽收，不可恢復為出貨準備中")]
            NotAllowTransToPreparingReceived = 864,

            [Display(Name = "同訂單已有出貨單簽收，不可恢復為出貨準備中")]
            NotAllowTransToPreparingOtherReceived = 865,

            [Display(Name = "此回收單已有產編完成回收品管，不可取消回收")]
            NotAllowCancelRecycleQcStarted = 866,

            [Display(Name = "此產編綁定在未結案的訂單，不可變更狀態或刪除")]
            NotAllowModifyStockBoundToOpenOrder = 867,

            [Display(Name = "此訂單狀態不可修改或刪除品項")]
            NotAllowModifyDetail = 868,

            [Display(Name = "請選擇有無電梯；無電梯請選擇樓層")]
            EmptyFloor = 869,

            [Display(Name = "請填寫售出日期")]
            EmptySaleDate = 870,

            [Display(Name = "門市只能開立三聯式發票")]
            StoreInvoiceMustBeTriplicate = 871,

            [Display(Name = "三聯式發票請填寫統一編號與公司名稱")]
            EmptyInvoiceTaxNoOrTitle = 872,

            [Display(Name = "二聯式電子發票請填寫買受人姓名與電話")]
            EmptyInvoiceBuyer = 873,

            [Display(Name = "紙本發票請填寫收件姓名、電話與地址")]
            EmptyInvoiceReceiver = 874,

            [Display(Name = "請選擇付款方式、付款狀態、發票格式與索取方式")]
            EmptyRentToSaleOption = 875,

            [Display(Name = "已付款請填寫付款日期")]
            EmptyPaymentDatetime = 876,

            [Display(Name = "尚未上傳簽收單，請改用上傳簽收單")]
            EmptyReceipts = 877,

            [Display(Name = "簽收日已超過 7 天，不可更換簽收單")]
            ReceiptsReplaceExpired = 878,

            [Display(Name = "此訂單不可取消續租（限續租單、狀態為待確認或使用中，且非門市展示）")]
            NotAllowRevertRenew = 879,

            [Display(Name = "續租單品項已再續租或已申請歸還，不可取消續租")]
            RevertRenew_DetailChanged = 880,

            [Display(Name = "續租單已有回收單，請先取消回收")]
            RevertRenew_HasRecycle = 881,

            [Display(Name = "續租單已付款，請先將付款狀態改回待付款")]
            RevertRenew_Paid = 882,

            [Display(Name = "續租單有付款紀錄，請先刪除付款紀錄")]
            RevertRenew_HasPaymentRecord = 883,

            [Display(Name = "續租單品項已對帳，請先取消對帳")]
            RevertRenew_Verified = 885,

            [Display(Name = "續租單有其他費用，請先刪除其他費用")]
            RevertRenew_HasOther = 886,

            [Display(Name = "續租單有合約，請先刪除合約")]
            RevertRenew_HasContract = 887,

            [Display(Name = "找不到續租的前一期訂單品項，無法取消續租")]
            RevertRenew_PreviousNotFound = 888,

            [Display(Name = "同一次申請歸還的回收單已不是待回收，無法一併取消，不可取消續租")]
            RevertRenew_RecycleNotPending = 889,

            [Display(Name = "同一次申請歸還的回收單已有產編完成回收品管，不可取消續租")]
            RevertRenew_RecycleQcStarted = 890,

            [Display(Name = "請上傳匯款單或轉帳交易明細")]
            RenewReceiptRequired = 891,

            [Display(Name = "前一期還有其他待回收的回收單，不可取消續租，請人工處理")]
            RevertRenew_HasOtherRecycle = 897,

            [Display(Name = "此回收單是續租時一併申請的歸還，請到訂單取消續租")]
            NotAllowCancelRecycleWithRenew = 898,

            /// <summary>
            /// 892 is declared after 897 and 898, so scan the whole enum, not just nearby lines,
            /// before choosing a number for a new code.
            /// </summary>
            [Display(Name = "此續租單之後已有續租單，不可修改回程運費")]
            RenewTakebackLocked = 892,

            [Display(Name = "客人未歸還只限代工品項")]
            RecycleNotReturned_OemOnly = 893,

            [Display(Name = "同一產編不可同時勾選回收到佳醫與客人未歸還")]
            RecycleNotReturned_BothChecked = 894,

            [Display(Name = "請填寫報廢說明")]
            RecycleNotReturned_MemoRequired = 895,

            [Display(Name = "仍有回收單尚未回收，不可結案")]
            OrderClosed_RecyclePendingError = 896,

            [Display(Name = "此產編已不在待確認執行清單，請重新整理")]
            OemStockNotPendingConfirm = 899,

            [Display(Name = "只有代工產編在待轉清潔中或不清消待品管時，才可退回待確認清消")]
            OemStockNotReturnable = 900,

            [Display(Name = "有流水單已不符合刪除條件，請重新整理後再刪除")]
            OemFlowSlipNotDeletable = 901,
            #endregion

            /// <summary>
            /// 999 is the fallback that both Check overloads return for unknown input, so it also
            /// stands for codes that are not recognised.
            /// </summary>
            [Display(Name = "發生例外")]
            Exception = 999
        }

        /// <summary>
        /// Returns the input unchanged when it is a defined code and 999 otherwise. For example,
        /// Check(404) gives 404 and Check(123) gives 999.
        /// </summary>
        public int Check(int value)
        {
            if (Enum.IsDefined(typeof(ApiStatusEnum), value))
            {
                return value;
            }

            // Unknown values do not throw. The caller gets a defined code that it can still pass
            // to GetDisplayValue or GetName.
            return (int)ApiStatusEnum.Exception;
        }
        /// <summary>
        /// Accepts a member name, not digits: Enum.IsDefined with a string compares against names,
        /// case-sensitively. So "NotFound" passes and becomes 404, while "notfound" or "404" fall
        /// back to 999.
        /// </summary>
        public int Check(string value)
        {
            if (Enum.IsDefined(typeof(ApiStatusEnum), value))
            {
                // Parsing runs only after IsDefined has succeeded, so EnumHelper's Parse is only
                // ever handed an exact member name.
                return (int)EnumHelper<ApiStatusEnum>.Parse(value);
            }

            return (int)ApiStatusEnum.Exception;
        }

        /// <summary>
        /// Casts without checking. For a defined code such as 404, the lookup reads the Display
        /// Name of NotFound. What happens with an undefined number depends on EnumHelper, so pass
        /// outside values through Check first.
        /// </summary>
        public string GetDisplayValue(int value)
        {
            return EnumHelper<ApiStatusEnum>.GetDisplayValue((ApiStatusEnum)value);
        }
        /// <summary>
        /// Returns the member name through the enum's ToString, so 404 gives "NotFound". An
        /// undefined number such as 123 is not rejected and comes back as the digits "123".
        /// </summary>
        public string GetName(int value)
        {
            return ((ApiStatusEnum)value).ToString();
        }
    }
}
