/*
 * Adds the ONE service's credentials to outgoing requests. The password is encoded with
 * Encoding.Default and then Base64 under the sitauth scheme, and the company id goes in a
 * pelnotec-companyId header.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace Pelnotec.ONE.Collector
{
    public class OneWebClientHelper
    {
        public static void AuthorizeWebClient(WebClient webClient, string companyPassword, Guid companyId)
        {
            webClient.Encoding = Encoding.UTF8;
            webClient.Headers[HttpRequestHeader.Authorization] = $"sitauth {Convert.ToBase64String(Encoding.Default.GetBytes(companyPassword))}";
            // Format D gives 32 hex digits in groups of 8-4-4-4-12 separated by hyphens.
            webClient.Headers["pelnotec-companyId"] = companyId.ToString("D", CultureInfo.InvariantCulture);
            webClient.Headers.Add(HttpRequestHeader.ContentType, "application/json; charset=utf-8");
        }

        public static HttpRequestMessage AuthorizeHttpRequest(string companyPassword, Guid companyId)
        {
            // Unlike the WebClient version, no content type is set here; it would belong on the
            // request content.
            var httpRequestMessage = new HttpRequestMessage();
            httpRequestMessage.Headers.Authorization = new AuthenticationHeaderValue("sitauth", 
                                                                                    Convert.ToBase64String(Encoding.Default.GetBytes(companyPassword)));

            httpRequestMessage.Headers.Add("pelnotec-companyId", companyId.ToString("D", CultureInfo.InvariantCulture));

            return httpRequestMessage;
        }
    }
}
