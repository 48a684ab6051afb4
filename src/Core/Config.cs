using System.Net.Http;
using System.Text.Json;

namespace PelviLio.Core
{
    public static class Config
    {
        /// <summary>
        /// Base address for service calls, written without a trailing slash.
        /// </summary>
        public const string ApiBase = "https://www.service-portal.example";
    }
}
