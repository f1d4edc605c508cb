/*
 * Builds signed calls to the platform's open API, where each endpoint is a path appended to a base
 * URL. The three public endpoint methods put their own parameters in a dictionary and pass it to
 * CallApi. CallApi adds the credentials, a nonce and a timestamp, signs everything with GetSign,
 * removes the secret, and hands the request to DoGet or DoPost. DoGet puts every parameter in the
 * query string. DoPost sends the "body" entry as the payload, puts the other entries in the query
 * string, and makes up to three attempts. The constructor looks up a stored base URL for the
 * platform once, and that URL replaces the built-in one.
 */
using Torvoza.Kingshop.Api.Interface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Net;

namespace Torvoza.Kingshop.Api.AiKuCun
{
    public class ApiClient
    {
        /// <summary>
        /// Supplies AppKey and AppSecret for signing, plus SellerNo for call accounting in CallApi.
        /// </summary>
        private readonly ApiInfo _apiInfo;

        /// <summary>
        /// Default base URL, used whenever no stored URL was found for the platform.
        /// </summary>
        private readonly string APIURL = "https://openapi.aikucun.com";
        /// <summary>
        /// An empty value means "use APIURL". Any other value replaces the whole base URL, and the
        /// method path is still appended to it.
        /// </summary>
        private string newApiUrl = "";
        public ApiClient(ApiInfo apiInfo)
        {
            this._apiInfo = apiInfo;
            // Queried once per client instance, so a URL changed in storage only takes effect for
            // newly created clients.
            this.newApiUrl = new Dal.KS2_Customer().GetApiUrlForPlatformID(apiInfo.PlatformID);
        }

        /// <summary>
        /// GET request whose only endpoint parameter is the numeric status, converted to text. The
        /// raw response string is returned unparsed.
        /// </summary>
        public string GetActivityList(int ActivityStatus)
        {
            string method = "/api/v2/activity/list";
            IDictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("status", Core.ConvertService.ConvertToString(ActivityStatus));
            string result = CallApi(method, dic, true);
            return result;
        }

        /// <summary>
        /// GET request for one activity's orders, one page at a time. The fixed version "2" and
        /// withwaybill "1" are sent on every call.
        /// </summary>
        public string GetOrderList(string ActivityID, int page, int page_size)
        {
            string method = "/api/v2/order/listall";
            IDictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("version", "2");
            dic.Add("activityid", ActivityID);
            dic.Add("page", Core.ConvertService.ConvertToString(page));
            dic.Add("pagesize", Core.ConvertService.ConvertToString(page_size));
            dic.Add("withwaybill", "1");
            string result = CallApi(method, dic, true);
            return result;
        }

        /// <summary>
        /// PostData is stored under the reserved "body" key. DoPost sends it verbatim as the JSON
        /// payload instead of putting it in the query. It is still part of the signed string.
        /// </summary>
        public string Delivery(string PostData)
        {
            string method = "/api/v2/invoice/upload";
            IDictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("version", "2");
            dic.Add("body", PostData);
            var result = CallApi(method, dic, false);
            return result;
        }

        /// <summary>
        /// The "body" entry becomes the payload and every other entry is URL-encoded into the
        /// query. For example, {a:"1", b:"x y", body:"{}"} gives "?a=1&amp;b=x+y" and payload "{}".
        /// The same encoding, UTF-8 by default, is used for the payload bytes and for decoding the
        /// response.
        /// </summary>
        public static string DoPost(string url, IDictionary<string, string> data, Encoding encoding = null)
        {
            if (encoding == null)
            {
                encoding = Encoding.UTF8;
            }
            StringBuilder builder = new StringBuilder();
            string body = "";
            if (data != null && data.Count > 0)
            {
                foreach (var item in data)
                {
                    if(item.Key != "body")
                    {
                        builder.AppendFormat("{0}={1}&", item.Key, System.Web.HttpUtility.UrlEncode(item.Value));                        
                    }
                    else
                    {
                        body = item.Value;
                    }
                }
                // Drops the trailing '&' left by the loop.
                builder.Length--;
            }

            // Three attempts in total. Failures one and two each wait 3 seconds before retrying.
            // The third failure rethrows the original exception to the caller.
            int nTryCount = 3;
            string response = string.Empty;
            while (nTryCount>0)
            {
                nTryCount -= 1;
                try
                {
                    using (var client = new WebClient())
                    {
                        client.Headers.Add("Content-Type", "application/json");
                        byte[] byteData = encoding.GetBytes(body);
                        byte[] resByte = client.UploadData(url + "?" + builder.ToString(), "POST", byteData);
                        return encoding.GetString(resByte);                        
                    }                        
                }
                catch (Exception e)
                {
                    if (nTryCount <= 0)
                    {
                        throw;
                    }
                    else
                    {
                        TimeSpan t = new TimeSpan(0, 0, 3);
                        System.Threading.Thread.Sleep(t);                        
                    }
                }                
            }
            return response;            
        }

        /// <summary>
        /// Unlike DoPost, this makes a single attempt with no retry. Every entry, including any
        /// "body" key, is URL-encoded into the query string.
        /// </summary>
        public static string DoGet(string url, IDictionary<string, string> data, Encoding encoding = null)
        {
            if (encoding == null)
            {
                encoding = Encoding.UTF8;
            }
            StringBuilder builder = new StringBuilder();
            if (data != null && data.Count > 0)
            {
                foreach (var item in data)
                {
                    builder.AppendFormat("{0}={1}&", item.Key, System.Web.HttpUtility.UrlEncode(item.Value));
                }
                builder.Length--;
            }
            string response = string.Empty;
            using (var client = new WebClient())
            {                
                client.Headers.Add("Content-Type", "application/x-www-form-urlencoded");                
                byte[] buffer = client.DownloadData(url + "?" + builder.ToString());
                return encoding.GetString(buffer);
            }            
        }

        /// <summary>
        /// Has the RemoteCertificateValidationCallback signature. It accepts a server certificate
        /// only when the SSL policy check reported no errors at all.
        /// </summary>
        public static bool RemoteCertificateValidate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            return errors == SslPolicyErrors.None;            
        }        

        /// <summary>
        /// The fixed keys must be added before the caller's parameters, so that the signature
        /// covers both. The sign is computed while appsecret is still present, and appsecret is
        /// removed afterwards, so the secret shapes the signature but never travels in the request.
        /// </summary>
        private string CallApi(string method, IDictionary<string, string> apiParams,bool isGet=false)
        {
            var timestamp = Common.Common.ConvertTimeStamp(DateTime.Now).ToString();
            var requests = new Dictionary<string, string>();
            requests.Add("appid", _apiInfo.AppKey);
            requests.Add("appsecret", _apiInfo.AppSecret);
            requests.Add("noncestr", Guid.NewGuid().ToString());
            requests.Add("timestamp", timestamp);
            requests.Add("erp","自研-示例");
            requests.Add("erpversion", "K3");

            // Dictionary.Add throws if the caller passes a key that is already present, so
            // endpoint parameters must not reuse any fixed key.
            foreach (var item in apiParams.Keys)
            {
                requests.Add(item, apiParams[item]);
            }

            string sign = GetSign(requests);
            requests.Add("sign", sign);

            requests.Remove("appsecret");

            // Recorded before the HTTP request is made, so it runs even when the request later
            // fails.
            Common.Common.CallApiSuccess(_apiInfo.SellerNo, "爱库存", method);

            if (isGet)
            {
                return DoGet(string.IsNullOrEmpty(newApiUrl) ? APIURL + method : newApiUrl + method, requests);
            }
            else
                return DoPost(string.IsNullOrEmpty(newApiUrl) ? APIURL + method : newApiUrl + method, requests);
        }


        /// <summary>
        /// Sorts the pairs by key with the default string comparer and joins them as
        /// "key=value&amp;", skipping empty keys. The values are not URL-encoded. It then returns
        /// the lowercase hex SHA-1 of the UTF-8 text. For example, {timestamp:"100", appid:"k"} is
        /// hashed as "appid=k&amp;timestamp=100".
        /// </summary>
        public static string GetSign(IDictionary<string, string> data)
        {
            StringBuilder sb = new StringBuilder();
            IDictionary<string, string> paramsNew = new SortedDictionary<string, string>(data);
            IEnumerator<KeyValuePair<string, string>> dem = paramsNew.GetEnumerator();
            while (dem.MoveNext())
            {
                string key = dem.Current.Key;
                string value = dem.Current.Value;
                if (!string.IsNullOrEmpty(key))
                {
                    sb.Append(key).Append("=").Append(value).Append("&");
                }
            }
            // Removes the final '&'.
            sb.Length--;

            var cryptography = System.Security.Cryptography.SHA1.Create();
            byte[] signBytes = cryptography.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
            StringBuilder sub = new StringBuilder();
            for (int i = 0; i < signBytes.Length; i++)
            {
                // Format "x" does not zero-pad, so a byte such as 0x0A would give "a". The padding
                // turns it into "0a", which keeps the result at 40 characters for SHA-1's 20
                // bytes.
                string hex = signBytes[i].ToString("x");
                if (hex.Length == 1)
                {
                    sub.Append("0");
                }
                sub.Append(hex);
            }
            return sub.ToString();

        }
    }
}
