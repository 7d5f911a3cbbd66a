/*
 * Wraps one HttpClient with gzip and deflate decompression, redirects, optional cookies, no proxy,
 * a 5-second timeout and a fixed user-agent. Headers are added to the client defaults, so they
 * apply to every later request. DownloadM3U8TSAsync buffers a whole response and returns its
 * bytes, or null on a non-success status.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Downloader.core.Utils
{
    public class CHttp
	{
		private HttpClient m_client { get; }

		public CHttp(bool UseCookiejar = false)
		{
			HttpClientHandler httpClientHandler = new HttpClientHandler
			{
				AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
				AllowAutoRedirect = true,
				UseCookies = UseCookiejar,
				UseProxy = false
			};
			m_client = new HttpClient(httpClientHandler)
			{
				Timeout = TimeSpan.FromSeconds(5)
			};
			m_client.DefaultRequestHeaders.Add("user-agent", "Mozilla/5.0 (Macintosh; Intel Mac OS X 10_15_5) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/84.0.4147.135 Safari/537.36");
		}

		public void AddHeader(string key, string value)
		{
			m_client.DefaultRequestHeaders.Add(key, value);
		}

		public void AddHeader(Dictionary<string, string> keyValuePairs)
		{
			foreach (var keyValuePair in keyValuePairs)
			{
				m_client.DefaultRequestHeaders.Add(keyValuePair.Key, keyValuePair.Value);
			}
		}

		public void AddHeader(string[] headerList)
        {
			if (headerList != null)
			{
				foreach(var header in headerList) {
					// Splits only at the first colon, so "Origin: a:b" gives the key "Origin" and
					// the value "a:b". Both parts are trimmed.
					string[] kv = header.Split(new char[] { ':' }, 2, StringSplitOptions.RemoveEmptyEntries);
					m_client.DefaultRequestHeaders.Add(kv[0].Trim(), kv[1].Trim());
				}
			}
			else
			{
				// A null list only adds the user-agent value.
				m_client.DefaultRequestHeaders.Add("user-agent", "Mozilla/5.0 (Macintosh; Intel Mac OS X 10_15_5) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/84.0.4147.135 Safari/537.36");
			}
		}

		public async Task<byte[]> DownloadM3U8TSAsync(Uri tsUrl)
		{
			HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, tsUrl);
			// ResponseContentRead completes only after the body is buffered. Timeouts and network
			// errors surface as exceptions, not as null.
			HttpResponseMessage httpResponseMessage = await m_client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
			if (httpResponseMessage.IsSuccessStatusCode)
			{
				return await httpResponseMessage.Content.ReadAsByteArrayAsync();
			}
			else
			{
				return null;
			}
		}
	}
}
