using System;
using Newtonsoft.Json;

namespace PCLinkService.Common
{
    static class JsonUtils
    {
        /// <summary>
        /// Null when the text is not JSON of that shape, so callers check the result.
        /// </summary>
        public static T ParseFromJson<T>(string json) where T : class
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
