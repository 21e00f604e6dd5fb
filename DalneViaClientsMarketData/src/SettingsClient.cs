using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json;
using DalneVia.Models;

namespace DalneVia.Clients.MarketData
{
    /// <summary>
    /// Reads the service's settings (the market hours) over HTTPS. The address is the service's
    /// base, with or without "https://", for example "bws.example/BrokersWebService/v1".
    /// </summary>
    public class SettingsClient
    {
        readonly string _baseUri;

        public SettingsClient(string webApiBaseUrl)
        {
            _baseUri = "https://" + webApiBaseUrl.Replace("https://", "").TrimEnd('/');
        }

        /// <summary>
        /// The hours of each market the service knows. It blocks until the answer comes, and a
        /// failed call throws.
        /// </summary>
        public IEnumerable<MarketHoursSettings> GetMarketHours()
        {
            // Enable TLS 1.2, as the market data client does.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            using (HttpClient httpClient = new HttpClient() { Timeout = TimeSpan.FromSeconds(30) })
            {
                HttpResponseMessage response = httpClient.GetAsync(_baseUri + "/settings/market-hours").Result;

                response.EnsureSuccessStatusCode();

                WebResult<List<MarketHoursSettings>> result = JsonConvert.DeserializeObject<WebResult<List<MarketHoursSettings>>>(response.Content.ReadAsStringAsync().Result);

                return result?.Data ?? new List<MarketHoursSettings>();
            }
        }
    }
}
