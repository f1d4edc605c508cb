/*
 * Process-wide helpers: synchronous HTTP GET and POST over one shared HttpClient with a per-call
 * timeout and a caller-chosen text encoding, appSettings lookup keyed by enum name, and a fan-out
 * and wait pattern on the thread pool. ThreadPoolQueueUserWorkItem adds one ManualResetEvent to
 * the caller's list for each queued item and sets it when the item ends, even if it throws.
 * ThreadPoolWaitAll then waits on each event and disposes it, so it should be called once, after
 * all items are queued.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Http;
using System.Text;
using System.Threading;

namespace Torvoza.Kingshop.Commons
{
    /// <summary>
    /// 配置项
    /// </summary>
    public enum ConfigSettingsEnums
    {
        /// <summary>
        /// 是否记录接口日志
        /// </summary>
        IsApiLog
    }

    public static class Common
    {
        /// <summary>
        /// The client-level timeout is turned off so the per-request timeout in Send is the only
        /// limit; this one instance serves every call.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

        #region HTTP

        /// <summary>
        /// GET 请求
        /// </summary>
        public static string GetHttpResponse(string url, string query, int timeout, IDictionary<string, string> headers, string encoding)
        {
            // "?" and the query are appended only when the query is non-empty; the query is used
            // exactly as passed.
            var request = new HttpRequestMessage(HttpMethod.Get, string.IsNullOrEmpty(query) ? url : url + "?" + query);
            return Send(request, timeout, headers, encoding);
        }

        /// <summary>
        /// POST 请求
        /// </summary>
        public static string PostHttpResponse(string url, string body, int timeout, string contentType, IDictionary<string, string> headers, string encoding)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, url);
            // A null body is sent as an empty string; the same encoding name is used to encode the
            // body and to decode the response.
            request.Content = new StringContent(body ?? "", Encoding.GetEncoding(encoding), contentType);
            return Send(request, timeout, headers, encoding);
        }

        private static string Send(HttpRequestMessage request, int timeout, IDictionary<string, string> headers, string encoding)
        {
            if (headers != null)
            {
                foreach (var header in headers)
                {
                    // TryAddWithoutValidation skips format checks, but content headers such as
                    // Content-Type are refused by request headers and are not added.
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
            // The timeout is in milliseconds; when it passes, SendAsync throws an
            // OperationCanceledException to the caller.
            using (var cts = new CancellationTokenSource(timeout))
            using (var response = _httpClient.SendAsync(request, cts.Token).GetAwaiter().GetResult())
            {
                // The body is decoded whatever the status code, so an error response returns its
                // body instead of throwing.
                byte[] bytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                return Encoding.GetEncoding(encoding).GetString(bytes);
            }
        }

        #endregion

        /// <summary>
        /// 读取配置文件 appSettings 中的配置项
        /// </summary>
        public static string GetSettingsValue(ConfigSettingsEnums setting)
        {
            // A missing key gives an empty string, never null.
            return ConfigurationManager.AppSettings[setting.ToString()] ?? "";
        }

        #region 线程池

        public static void SetThreadPoolConfig()
        {
            int workerThreads, completionPortThreads;
            ThreadPool.GetMinThreads(out workerThreads, out completionPortThreads);
            // Raises the minimum worker thread count to at least 20 and keeps a higher existing
            // value, so up to that many queued items start without the pool's gradual thread
            // creation.
            ThreadPool.SetMinThreads(Math.Max(workerThreads, 20), completionPortThreads);
        }

        /// <summary>
        /// 加入线程池执行，每项一个完成事件
        /// </summary>
        public static void ThreadPoolQueueUserWorkItem(Action<object> action, ref List<ManualResetEvent> events)
        {
            // The event joins the list before the item is queued, so a later ThreadPoolWaitAll
            // always waits on it.
            var done = new ManualResetEvent(false);
            events.Add(done);
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    // The QueueUserWorkItem overload used here passes null as state, so the action
                    // always receives null.
                    action(state);
                }
                finally
                {
                    // Set in finally, so an action that throws still releases ThreadPoolWaitAll.
                    done.Set();
                }
            });
        }

        /// <summary>
        /// 等待全部完成
        /// </summary>
        public static bool ThreadPoolWaitAll(List<ManualResetEvent> events)
        {
            // Waits in list order; the loop ends when the last item is done, and always returns
            // true. Each event is disposed, so the list cannot be waited on again.
            foreach (var done in events)
            {
                done.WaitOne();
                done.Dispose();
            }
            return true;
        }

        #endregion
    }
}
