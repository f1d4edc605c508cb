/*
 * Shapes of the paged order-list response that Order.Download receives from ApiClient2. An
 * OrderListResultModel envelope carries success, code and message, plus a page holding orderList
 * and hasNext; each order holds its header, two address blocks, logistics details and goods lines.
 * Most values, money and times included, are strings that Order converts through ConvertService,
 * while status, the counts, encryptFlag and hasNext are typed. Order chooses between receiverInfo
 * and consigneeInfo by adOrderId, and between skuOrderNo/skuNum and goodsNo/goodsNum by goodsNo.
 */
using System;
using System.Collections.Generic;

namespace Torvoza.Kingshop.Api.AiKuCun
{
    public class OrderModel
    {
        /// <summary>
        /// When not blank, Order stores this instead of orderNo as the order number and reads the
        /// address from consigneeInfo.
        /// </summary>
        public String adOrderId { get; set; }//爱库存母订单号
        public String orderNo { get; set; }//订单号
        public Int32 num { get; set; }//单商家订单数量
        /// <summary>
        /// Kept as a number; Order passes its text form to ConvertOrderStatusID.
        /// </summary>
        public Int32 status { get; set; }//订单状态 -1-异常-1-取消1-活跃2-待发货5-已揽件8-已付款
        public String activityId { get; set; }//活动id
        public String activityName { get; set; }//活动名称
        public String expectedDeliverTime { get; set; }//预计送达时间
        /// <summary>
        /// An empty value means no order date; any other value is parsed by ConvertService.
        /// </summary>
        public String createTime { get; set; }//下单时间
        public String paymentTime { get; set; }//支付时间
        public String cutoffTime { get; set; }//订单锁单时间
        public String updateTime { get; set; }//更新时间
        public String scheduleType { get; set; }//下单时期
        public String source { get; set; }//订单来源 0:pc, 1:安卓app,2:苹果app,3:wap, 4:api,9:微信公众号,10:供应链云后台
        public String settlementPrice { get; set; }//结算总价
        /// <summary>
        /// Parsed as a decimal to become the order's PaymentAmount.
        /// </summary>
        public String realPayAmount { get; set; }//实付总价
        public String freightPrice { get; set; }//运费
        public String requireMemo { get; set; }//需求留言
        public String orderSource { get; set; }//订单来源 1自有，2上游，3其他
        public String orderChannel { get; set; }//订单渠道（统一渠道ID）
        public String buyerId { get; set; }//下单人标识
        public String distributionId { get; set; }//分销商编号
        public String oaid { get; set; }//物流配货id
        /// <summary>
        /// Read only when adOrderId is blank; its encryptFlag decides which fields land in the
        /// plain columns and which in the encrypted ones.
        /// </summary>
        public ReceiverInfoModel receiverInfo { get; set; }//收货人信息
        /// <summary>
        /// Read only when adOrderId is not blank; having no landline field, its mobile fills both
        /// phone columns.
        /// </summary>
        public ConsigneeInfoModel consigneeInfo { get; set; }//收件人发件人信息
        public LogisticsInfoModel logisticsInfo { get; set; }//物流信息
        /// <summary>
        /// Each entry becomes one goods row, in list order.
        /// </summary>
        public List<GoodsModel> goodsList { get; set; }//订单-商品信息
    }
    public class ConsigneeInfoModel
    {
        public String receiverProvince { get; set; }//收货省的名称,如：浙江
        public String receiverCity { get; set; }//收货市的名称,如：杭州市
        public String receiverDistrict { get; set; }//收货区-县的名称,如：西湖区
        public String receiverAddress { get; set; }//收件人详细地址
        public String receiverName { get; set; }//收货人姓名
        public String receiverMobile { get; set; }//收货人联系电话
       
    }

    public class LogisticsInfoModel
    {
        public String senderMame { get; set; }//寄件人姓名
        public String senderMobile { get; set; }//寄件人电话
        public String senderAddress { get; set; }//寄件人详细地址
        public String sectionCode { get; set; }//段码
        public String sourceSortCenterName { get; set; }//始发分拣中心名称
        public String targetSortCenterName { get; set; }//目的地分拣中心名称
        public String destinationCity { get; set; }//目的地城市
        public String logisticsAreaCode { get; set; }//物流公司区域编码
        public String col1 { get; set; }
        public String col2 { get; set; }
        public String col3 { get; set; }
        public String col4 { get; set; }
        public String col5 { get; set; }
    }

    public class GoodsModel
    {
        /// <summary>
        /// When not blank, its trimmed value replaces skuOrderNo as the line id, and goodsNum
        /// replaces skuNum as the quantity.
        /// </summary>
        public String goodsNo { get; set; }//明细订单号
        public String goodsStatus { get; set; }//明细状态
        public String skuOrderNo { get; set; }//明细订单号
        public String skuOrderStatus { get; set; }//明细订单状态,1预售转现货,2预留商品,3取消订单
        public String cancelReason { get; set; }//取消原因
        public String skuId { get; set; }//skuId
        public String itemCode { get; set; }//款号
        public String barcode { get; set; }//条形码
        public String goodsName { get; set; }//商品名称
        public String styleNo { get; set; }//货号
        public String size { get; set; }//大小
        public String color { get; set; }//颜色
        public String brandId { get; set; }//品牌id
        public String brandName { get; set; }//品牌名称
        public String settlementPrice { get; set; }//明细结算总价
        public String sendPrice { get; set; }//明细售价
        public String refGoodsPrice { get; set; }//商品吊牌价
        public String bonusPrice { get; set; }//商品优惠价
        /// <summary>
        /// Line total; divided by the chosen quantity, with 0 treated as 1, to give the unit price.
        /// </summary>
        public String realPayAmount { get; set; }//明细实付总价

        public Int32 goodsNum { get; set; }//商品个数
        public Int32 skuNum { get; set; }//sku个数
        public List<DiscountDetailsModel> discountDetails { get; set; }//活动优惠明细信息
    }
    public class DiscountDetailsModel
    {
        public String promotionId { get; set; }//活动促销id
        public String promotionName { get; set; }//活动促销名称
        public String type { get; set; }//2满赠
        public String platformCost { get; set; }//平台承担促销成本金额
        public String shopCost { get; set; }//供应商/商户承担的促销成本金额
    }
    /// <summary>
    /// When success is false, the download logs the whole response and throws its message.
    /// </summary>
    public class OrderListResultModel
    {
        public String code { get; set; }
        public Boolean success { get; set; }
        public String message { get; set; }
        /// <summary>
        /// Null ends paging for the current day window.
        /// </summary>
        public _OrderListResultModel data { get; set; }
    }
    public class _OrderListResultModel
    {
        public Int32 totalRecord { get; set; }//总记录数
        public Int32 totalPage { get; set; }//总页数
        /// <summary>
        /// May be null; such a page adds no orders, but hasNext is still honoured.
        /// </summary>
        public List<OrderModel> orderList { get; set; }//订单列表(只封装部分属性)
        /// <summary>
        /// Order requests the next page only while this is true.
        /// </summary>
        public Boolean hasNext { get; set; }//是否有下一页
    }

    /// <summary>
    /// Name, address and mobile each come in three forms: the plain-named field, a Mask field and a
    /// SearchIndex field. Order copies province, city and district directly and uses encryptFlag to
    /// choose among the rest.
    /// </summary>
    public class ReceiverInfoModel
    {
        public String receiverProvince { get; set; }
        public String provinceCode { get; set; }
        public String receiverCity { get; set; }
        public String cityCode { get; set; }
        public String receiverDistrict { get; set; }
        public String districtCode { get; set; }
        public String receiverDetailAddress { get; set; }
        public String receiverDetailAddressMask { get; set; }
        public String receiverDetailAddressSearchIndex { get; set; }
        public String receiverName { get; set; }
        public String receiverNameMask { get; set; }
        public String receiverNameSearchIndex { get; set; }
        public String receiverMobile { get; set; }
        public String receiverMobileMask { get; set; }
        public String receiverMobileSearchIndex { get; set; }
        /// <summary>
        /// When true, the Mask fields become the visible values and the plain-named fields go to
        /// the Encrypt columns. When false, the plain-named fields are used directly and the Mask
        /// and SearchIndex fields are ignored.
        /// </summary>
        public Boolean encryptFlag { get; set; }
    }
}
