/*
 * Entities for a retail order and its goods lines, written by DalCommon.InsertEntity by property
 * name. Every non-generic or nullable property becomes a column of KS2_RetailOrder or
 * KS2_RetailOrderGoods, so a property added here must also exist as a column. The goods list is
 * generic, so it is skipped by that insert and saved by SaveByTemp as separate rows.
 */
using System;
using System.Collections.Generic;

namespace Torvoza.Kingshop.Entity
{
    /// <summary>
    /// 零售订单
    /// </summary>
    public class KS2_RetailOrderInfo
    {
        /// <summary>
        /// Overwritten by SaveByTemp before saving; together with EOrderID it decides whether the
        /// shop already has the order.
        /// </summary>
        public string KSCustomer_ID { get; set; }
        public int PlatformID { get; set; }
        public string EOrderID { get; set; }
        public int OrderStatusID { get; set; }
        /// <summary>
        /// Nullable, so it is still inserted, and null is passed as the parameter value.
        /// </summary>
        public DateTime? RetailOrderDate { get; set; }
        public DateTime? PayTime { get; set; }
        public decimal PaymentAmount { get; set; }
        public string BuyerNo { get; set; }
        public string OAID { get; set; }
        public string ActivityID { get; set; }
        public string ReceiverName { get; set; }
        public string ReceiverState { get; set; }
        public string ReceiverCity { get; set; }
        public string ReceiverDistrict { get; set; }
        public string ReceiverAddress { get; set; }
        public string ReceiverMobile { get; set; }
        public string ReceiverPhone { get; set; }
        /// <summary>
        /// CheckDecryptStatus treats non-blank values in columns of these names as still encrypted.
        /// </summary>
        public string ReceiverNameEncrypt { get; set; }
        public string ReceiverNameStringIndex { get; set; }
        public string ReceiverAddressEncrypt { get; set; }
        public string ReceiverAddressStringIndex { get; set; }
        public string ReceiverMobileEncrypt { get; set; }
        public string ReceiverMobileStringIndex { get; set; }
        public string ReceiverPhoneEncrypt { get; set; }
        public string ReceiverPhoneStringIndex { get; set; }

        /// <summary>
        /// 订单明细
        /// </summary>
        public List<KS2_RetailOrderGoodsInfo> KS2_RetailOrderGoods { get; set; }
    }

    /// <summary>
    /// 零售订单明细
    /// </summary>
    public class KS2_RetailOrderGoodsInfo
    {
        /// <summary>
        /// Has no order id; SaveByTemp links each saved row to its order afterwards with an UPDATE.
        /// </summary>
        public string EOrderGoodsID { get; set; }
        public int Quantity { get; set; }
        public decimal DiscountPrice { get; set; }
        public decimal Discount { get; set; }
        public decimal TotalFee { get; set; }
        public string WebGoodsName { get; set; }
        public string BrandID { get; set; }
        public string BrandName { get; set; }
        public string Kuanhao { get; set; }
        public string BarCode { get; set; }
        public string SkuID { get; set; }
    }
}
