// Stand-in for the maker's card library Pelnotec.ONE.CardPublisher, which can't be had here: only
// the members that the collector service and its tasks call. Publisher posts each card to the ONE
// cloud at {environmentName}/api/v2/cards with the service's two authorisation headers.
using System;
using System.Globalization;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Pelnotec.ONE.CardPublisher
{
    public enum CardActionType
    {
        Action1
    }

    public class SimplePerson
    {
        public string Email { get; set; }
    }

    public class CardRouting
    {
        public string CardId { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public CardActionType ActionType { get; set; }

        public SimplePerson[] SendTo { get; set; }

        public DateTime CardDate { get; set; }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }
    }

    public class Publisher
    {
        private readonly string _companyPassword;
        private readonly Guid _companyId;
        private readonly string _environmentName;

        public Publisher(string companyPassword, Guid companyId, string environmentName)
        {
            _companyPassword = companyPassword;
            _companyId = companyId;
            _environmentName = environmentName;
        }

        /// <summary>
        /// Throws a WebException when the cloud can't be reached or refuses the card.
        /// </summary>
        public void PublishCard(CardRouting cardRouting)
        {
            using (var webClient = new WebClient())
            {
                webClient.Encoding = Encoding.UTF8;
                webClient.Headers[HttpRequestHeader.Authorization] = $"sitauth {Convert.ToBase64String(Encoding.Default.GetBytes(_companyPassword))}";
                webClient.Headers["pelnotec-companyId"] = _companyId.ToString("D", CultureInfo.InvariantCulture);
                webClient.Headers.Add(HttpRequestHeader.ContentType, "application/json; charset=utf-8");
                webClient.UploadString($"{_environmentName}/api/v2/cards", "POST", cardRouting.ToJson());
            }
        }
    }
}
