/*
 * Queries a search endpoint over HTTP and flattens each item of the JSON "value" array into a
 * string of selected "name":value pairs without surrounding braces. The public Search builds the
 * query string, then blocks on the private async Search, which sends the request and filters the
 * properties. Both layers log failures through Logger.Current and return an empty array instead of
 * throwing, so a caller can't tell an error from a search with no hits.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace DalraRa.Utilities {

    [ComVisible(true)]
    [Guid("17b1347a-0120-c0d3-209a-d1e0df1a0f8c")]
    public class BingSearcher {

        /// <summary>
        /// Sends one GET to apiEndpoint followed directly by queryString, so apiEndpoint must not
        /// already carry a query. Each call creates and disposes its own HttpClient carrying the
        /// key and language headers.
        /// </summary>
        private static async Task<string[]> Search(
                string apiEndpoint, string apiKey, string queryString) {
            try {
                using var httpClient = new HttpClient {
                    DefaultRequestHeaders = {
                        { "Ocp-Apim-Subscription-Key", apiKey },
                        { "Accept-Language", "de-CH, fr-CH, it-CH" },
                    },
                };
                using var httpResponseMessage =
                        await httpClient.GetAsync(apiEndpoint + queryString);
                // A non-success status is logged and yields an empty array rather than an
                // exception.
                if(!httpResponseMessage.IsSuccessStatusCode) {
                    Logger.Current.WriteLine(
                            $"Accessing endpoint \"{apiEndpoint}\" failed. Status " +
                            $"code: {httpResponseMessage.StatusCode}.");
                    return Array.Empty<string>();
                }
                var results = new List<string>();
                // GetProperty throws when the root has no "value" property, and the catch below
                // turns that into an empty result.
                var jResponse = JsonDocument.Parse(
                        await httpResponseMessage.Content.ReadAsStringAsync()).RootElement.
                        GetProperty("value");
                foreach(var jValue in jResponse.EnumerateArray()) {
                    var stringBuilder = new StringBuilder();
                    // Properties keep their response order. Names outside this list are dropped,
                    // and listed names with null, object or array values are skipped too. An item
                    // with no kept property still adds an empty string, so the result length
                    // matches the array length.
                    foreach(var jProperty in jValue.EnumerateObject()) {
                        if(jProperty.Name == "contentUrl" ||
                                jProperty.Name == "contentSize" ||
                                jProperty.Name == "encodingFormat" ||
                                jProperty.Name == "width" ||
                                jProperty.Name == "height" ||
                                jProperty.Name == "imageId" ||
                                jProperty.Name == "id" ||
                                jProperty.Name == "url") {
                            string? propertyString = null;
                            if(jProperty.Value.ValueKind == JsonValueKind.String) {
                                propertyString =
                                        $"\"{JsonEncodedText.Encode(jProperty.Value.GetString()!)}\"";
                            } else if(jProperty.Value.ValueKind == JsonValueKind.Number) {
                                propertyString = jProperty.Value.ToString();
                            } else if(jProperty.Value.ValueKind == JsonValueKind.False ||
                                    jProperty.Value.ValueKind == JsonValueKind.True) {
                                // JsonElement.ToString gives "True" or "False" for booleans, so
                                // lowering the case keeps the pair valid JSON.
                                propertyString = jProperty.Value.ToString().
                                        ToLowerInvariant();
                            }
                            if(propertyString != null) {
                                // Commas go only between pairs, so an item with width 800 and id
                                // "a" becomes "width":800,"id":"a".
                                if(stringBuilder.Length != 0) {
                                    stringBuilder.Append(',');
                                }
                                stringBuilder.Append($"\"{jProperty.Name}\":{propertyString}");
                            }
                        }
                    }
                    results.Add(stringBuilder.ToString());
                }
                return results.ToArray();
            } catch(Exception exception) {
                Logger.Current.WriteException(exception);
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Logs the call, builds the query and waits synchronously for the async request so a COM
        /// caller gets a plain array. For query "red fox", resultCount 10 and resultOffset 20 the
        /// string is "?q=red%20fox&amp;cc=CH&amp;count=10&amp;offset=20&amp;safeSearch=Strict".
        /// </summary>
        [ComVisible(true)]
        public string[] Search(string apiEndpoint, string apiKey, string query,
                int resultOffset, int resultCount) {
            try {
                Logger.Current.WriteLine(
                        $"{nameof(Search)}({nameof(query)}: \"{query}\", " +
                        $"{nameof(resultOffset)}: {resultOffset}, " +
                        $"{nameof(resultCount)}: {resultCount})");
                var queryString = new StringBuilder("?q=");
                queryString.Append(Uri.EscapeDataString(query));
                queryString.Append("&cc=CH");
                queryString.Append(FormattableString.Invariant($"&count={resultCount}"));
                queryString.Append(FormattableString.Invariant($"&offset={resultOffset}"));
                queryString.Append("&safeSearch=Strict");
                // Running the request on the thread pool means its awaits don't need to resume on
                // the blocked calling thread.
                var task = Task.Run(() => Search(
                        apiEndpoint, apiKey, queryString.ToString()));
                task.Wait();
                return task.Result;
            } catch(Exception exception) {
                Logger.Current.WriteException(exception);
                return Array.Empty<string>();
            }
        }
    }
}
