// 替身（stand-in）：其他平台的收货人解密控制器与云集平台客户端。
// 这些平台的服务器不在此处：解密方法对其他平台的订单行保持原样；云集客户端不发放令牌。
using System.Collections.Generic;
using System.Data;
using Torvoza.Kingshop.Api.Interface;

namespace Torvoza.Kingshop.SafeController
{
    public static class SafeController
    {
        public static void DecryptDataTableReceiverInfo(DataTable dt, Dictionary<string, dynamic> options) { }
    }

    public static class TaoBaoSafeController
    {
        public static void FinalDecryptDataTableReceiverInfo(DataTable dt, Dictionary<string, string> options) { }
    }

    public static class PDDSafeController
    {
        public static void DecryptDataTableReceiverInfo(DataTable dt) { }
    }

    public static class VIPMarketPlaceSafeController
    {
        public static void DecryptDataTableReceiverInfo(DataTable dt) { }
    }

    public static class YouZanSafeController
    {
        public static void DecryptDataTableReceiverInfo(DataTable dt) { }
    }

    public static class XiaoDianSafeController
    {
        public static void DecryptDataTableReceiverInfo(DataTable dt) { }
    }

    public static class KuaiShouSafeController
    {
        public static void DecryptDataTableReceiverInfo(DataTable dt) { }
    }

    public static class YunMallSafeController
    {
        public static void DecryptDataTableReceiverInfo(DataTable dt) { }
    }

    public static class WeixinVideoShop
    {
        public static void DecryptDataTableReceiverInfo(DataTable dt) { }
    }

    public static class XiaoHongShuSafeController
    {
        public static void DecryptDataTableReceiverInfo(DataTable dt) { }
    }

    public static class CommonSafeController
    {
        public static void VirtualNumberReform(DataTable dt, string eBillType) { }
    }
}

namespace Torvoza.Kingshop.Api.Yunji
{
    public static class ApiFactory
    {
        public static IApiClient CreateApiClient(ApiInfo apiInfo)
        {
            return new YunjiApiClient();
        }

        private class YunjiApiClient : IApiClient
        {
            /// <summary>
            /// 不发放令牌
            /// </summary>
            public string GetToken()
            {
                return "{\"code\":\"-1\",\"message\":\"云集平台不可用\"}";
            }

            public string GetDecodePhone(string token, string json)
            {
                return "";
            }
        }
    }
}
