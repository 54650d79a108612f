using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using RestSharp.Authenticators;

namespace PCLink_UI
{
    /// <summary>
    /// Posts JSON to the feedback site, signed with OAuth 1 from the API key and secret. The
    /// constructor only keeps its arguments: UserVoice.Init runs it at start-up, offline or not.
    /// </summary>
    class Client
    {
        private string m_Url;
        private string m_ApiKey;
        private string m_ApiSecret;
        private string m_CallbackUrl;

        public Client(string url, string apiKey, string apiSecret, string callbackUrl)
        {
            m_Url = url;
            m_ApiKey = apiKey;
            m_ApiSecret = apiSecret;
            m_CallbackUrl = callbackUrl;
        }

        /// <summary>
        /// Sends body as JSON to url + path and returns the parsed reply, whatever its status. A
        /// failed connection throws, and so does a reply that is not JSON.
        /// </summary>
        public JToken Post(string path, object body)
        {
            RestClient client = new RestClient(m_Url);
            client.Authenticator = OAuth1Authenticator.ForRequestToken(m_ApiKey, m_ApiSecret, m_CallbackUrl);

            RestRequest request = new RestRequest(path, Method.POST);
            request.AddHeader("Accept", "application/json");
            request.AddParameter("application/json", JsonConvert.SerializeObject(body), ParameterType.RequestBody);

            IRestResponse response = client.Execute(request);
            if (response.ErrorException != null)
            {
                throw response.ErrorException;
            }
            return JToken.Parse(response.Content);
        }
    }
}
