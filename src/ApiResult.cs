/*
 * Holds a JSON reply: Json.NET fills Success and Result from the "success" and "result" keys,
 * while Raw is left for other code to set.
 */
using Newtonsoft.Json;

namespace AddIn.Service
{
    public class ApiResult
    {
        private bool success;

        [JsonProperty("success")]
        public bool Success
        {
            get { return success; }
            set { success = value; }
        }

        private string result;

        [JsonProperty("result")]
        public string Result
        {
            get { return result; }
            set { result = value; }
        }

        private string raw;

        /// <summary>
        /// Json.NET skips Raw both ways, so it stays null after deserializing and never appears in
        /// serialized output.
        /// </summary>
        [JsonIgnore]
        public string Raw
        {
            get { return raw; }
            set { raw = value; }
        }
    }
}
