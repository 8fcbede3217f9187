/*
 * Extracts text from a receipt image with the Computer Vision Read API, which answers
 * asynchronously. The POST returns an Operation-Location URL, which is then polled until the job
 * leaves running or notStarted. Recognised lines are joined with newlines into TextResult, and
 * every word is added to ListResult in reading order. Any failure, including an unset ReadClient
 * or a missing file, yields TextResult equal to AuthManager.DataOpsErrorString and an empty
 * ListResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ExpApp
{
    public static class CognitiveServicesHelper
    {
        // Computer Vision Read API (v3.2); setting COMPUTER_VISION_ENDPOINT points the app at another endpoint
        public static string ComputerVisionEndpoint =
            Environment.GetEnvironmentVariable("COMPUTER_VISION_ENDPOINT") ?? "https://YOUR_COMPUTER_VISION_RESOURCE.cognitiveservices.azure.com/";

        /// <summary>
        /// Must be assigned before MakeOCRRequest is called. The requests here add only a content
        /// type, so any authentication header has to be on this client already.
        /// </summary>
        public static HttpClient ReadClient;

        public class ExtractedWord
        {
            public string ExtractedText { get; set; }
        }

        public class CompVisionResult
        {
            public string TextResult { get; set; }
            public List<ExtractedWord> ListResult { get; set; } = new List<ExtractedWord>();
        }

        public static async Task<CompVisionResult> MakeOCRRequest(string imagePath)
        {
            CompVisionResult compVisionResult = new CompVisionResult { TextResult = AuthManager.DataOpsErrorString };

            try
            {
                // Trimming first means an endpoint with or without a trailing slash gives exactly
                // one slash before vision.
                string uri = ComputerVisionEndpoint.TrimEnd('/') + "/vision/v3.2/read/analyze";
                ByteArrayContent content = new ByteArrayContent(File.ReadAllBytes(imagePath));
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                HttpResponseMessage response = await ReadClient.PostAsync(uri, content);
                if (!response.IsSuccessStatusCode)
                {
                    return compVisionResult;
                }
                // A response without this header throws here and ends in the error result.
                string operationLocation = response.Headers.GetValues("Operation-Location").First();

                JObject result = null;
                string status = "running";
                // Polls every 500 ms for at most 120 rounds, roughly one minute plus request time.
                // A job still running after that fails the status check below.
                for (int i = 0; i < 120 && (status == "running" || status == "notStarted"); i++)
                {
                    await Task.Delay(500);
                    HttpResponseMessage pollResponse = await ReadClient.GetAsync(operationLocation);
                    if (!pollResponse.IsSuccessStatusCode)
                    {
                        return compVisionResult;
                    }
                    result = JObject.Parse(await pollResponse.Content.ReadAsStringAsync());
                    status = (string)result["status"];
                }
                if (status != "succeeded")
                {
                    return compVisionResult;
                }

                List<string> lines = new List<string>();
                foreach (JToken line in result["analyzeResult"]["readResults"].SelectMany(page => page["lines"]))
                {
                    lines.Add((string)line["text"]);
                    foreach (JToken word in line["words"])
                    {
                        compVisionResult.ListResult.Add(new ExtractedWord { ExtractedText = (string)word["text"] });
                    }
                }
                compVisionResult.TextResult = string.Join("\n", lines);
            }
            catch
            {
                // ListResult is reset too, so words added before a parse failure are not returned.
                compVisionResult.TextResult = AuthManager.DataOpsErrorString;
                compVisionResult.ListResult = new List<ExtractedWord>();
            }

            return compVisionResult;
        }
    }
}
