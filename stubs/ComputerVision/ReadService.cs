// Stand-in for Azure Computer Vision Read API v3.2 (analyze, analyzeResults): recognition by tesseract, bound to this machine.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace ComputerVision
{
    public static class ReadService
    {
        public const string DefaultUrl = "http://127.0.0.1:5088";
        const string ApiPath = "/vision/v3.2/read/";

        static readonly ConcurrentDictionary<string, Operation> operations = new ConcurrentDictionary<string, Operation>();
        static readonly HttpClient imageClient = new HttpClient();

        class Operation
        {
            public DateTime Created = DateTime.UtcNow;
            public Task<object> Result;
        }

        public static void Main(string[] args)
        {
            Build(args, null).Run();
        }

        public static WebApplication Start(string url = DefaultUrl)
        {
            WebApplication app = Build(new string[0], url);
            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }

        static WebApplication Build(string[] args, string url)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.UseUrls(url ?? builder.Configuration["urls"] ?? DefaultUrl);
            WebApplication app = builder.Build();
            app.MapPost(ApiPath + "analyze", Analyze);
            app.MapGet(ApiPath + "analyzeResults/{id}", GetResult);
            return app;
        }

        static IResult Error(int status, string code, string message)
        {
            return Results.Json(new { error = new { code, message } }, statusCode: status);
        }

        static bool HasKey(HttpRequest request)
        {
            // Any non-empty key passes, where the service rejects keys that do not belong to the
            // resource.
            return !string.IsNullOrEmpty(request.Headers["Ocp-Apim-Subscription-Key"]);
        }

        static async Task<IResult> Analyze(HttpRequest request)
        {
            if (!HasKey(request))
            {
                return Error(401, "401", "Access denied due to missing subscription key. Make sure to include subscription key when making requests to an API.");
            }
            byte[] image;
            try
            {
                if (request.ContentType != null && request.ContentType.StartsWith("application/json"))
                {
                    using JsonDocument body = await JsonDocument.ParseAsync(request.Body);
                    image = await imageClient.GetByteArrayAsync(body.RootElement.GetProperty("url").GetString());
                }
                else
                {
                    using MemoryStream stream = new MemoryStream();
                    await request.Body.CopyToAsync(stream);
                    image = stream.ToArray();
                }
            }
            catch (Exception e)
            {
                return Error(400, "InvalidImageUrl", "Failed to read the image: " + e.Message);
            }
            // Only empty input is rejected at this point; any other bytes that are not an image
            // still get 202 and later show status "failed" when tesseract fails, where the service
            // checks format and size and answers 400.
            if (image.Length == 0)
            {
                return Error(400, "InvalidImage", "The input data is not a valid image.");
            }

            string id = Guid.NewGuid().ToString();
            operations[id] = new Operation { Result = Task.Run(() => Recognize(image)) };
            string location = request.Scheme + "://" + request.Host + request.PathBase + ApiPath + "analyzeResults/" + id;
            request.HttpContext.Response.Headers["Operation-Location"] = location;
            return Results.StatusCode(202);
        }

        static IResult GetResult(HttpRequest request, string id)
        {
            if (!HasKey(request))
            {
                return Error(401, "401", "Access denied due to missing subscription key. Make sure to include subscription key when making requests to an API.");
            }
            if (!operations.TryGetValue(id, out Operation operation))
            {
                return Error(404, "NotFound", "The requested resource was not found.");
            }
            string created = operation.Created.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            string updated = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            if (!operation.Result.IsCompleted)
            {
                return Results.Json(new { status = "running", createdDateTime = created, lastUpdatedDateTime = updated });
            }
            if (!operation.Result.IsCompletedSuccessfully)
            {
                return Results.Json(new { status = "failed", createdDateTime = created, lastUpdatedDateTime = updated });
            }
            return Results.Json(new { status = "succeeded", createdDateTime = created, lastUpdatedDateTime = updated, analyzeResult = operation.Result.Result });
        }

        static double[] Box(int left, int top, int width, int height)
        {
            return new double[] { left, top, left + width, top, left + width, top + height, left, top + height };
        }

        static async Task<object> Recognize(byte[] image)
        {
            string file = Path.Combine(Path.GetTempPath(), "read-" + Guid.NewGuid().ToString("N"));
            await File.WriteAllBytesAsync(file, image);
            try
            {
                ProcessStartInfo start = new ProcessStartInfo("tesseract") { RedirectStandardOutput = true, RedirectStandardError = true };
                start.ArgumentList.Add(file);
                start.ArgumentList.Add("stdout");
                // The language is always English and query parameters such as language or pages
                // are never read.
                start.ArgumentList.Add("-l");
                start.ArgumentList.Add("eng");
                start.ArgumentList.Add("tsv");
                start.Environment["OMP_THREAD_LIMIT"] = "1";
                using Process process = Process.Start(start);
                Task<string> error = process.StandardError.ReadToEndAsync();
                string tsv = await process.StandardOutput.ReadToEndAsync();
                await process.WaitForExitAsync();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException("tesseract: " + await error);
                }

                // columns: level page_num block_num par_num line_num word_num left top width height conf text
                int pageWidth = 0, pageHeight = 0;
                var lines = new List<(string Key, List<(string Text, int[] Box, double Conf)> Words)>();
                foreach (string row in tsv.Split('\n').Skip(1))
                {
                    string[] f = row.TrimEnd('\r').Split('\t');
                    if (f.Length < 12)
                    {
                        continue;
                    }
                    int[] box = f.Skip(6).Take(4).Select(int.Parse).ToArray();
                    if (f[0] == "1")
                    {
                        pageWidth = box[2];
                        pageHeight = box[3];
                    }
                    else if (f[0] == "5" && f[11].Trim().Length > 0)
                    {
                        string key = f[1] + "/" + f[2] + "/" + f[3] + "/" + f[4];
                        if (lines.Count == 0 || lines[lines.Count - 1].Key != key)
                        {
                            lines.Add((key, new List<(string, int[], double)>()));
                        }
                        lines[lines.Count - 1].Words.Add((f[11].Trim(), box, double.Parse(f[10], CultureInfo.InvariantCulture) / 100));
                    }
                }

                var readLines = lines.Select(line =>
                {
                    int left = line.Words.Min(w => w.Box[0]);
                    int top = line.Words.Min(w => w.Box[1]);
                    int right = line.Words.Max(w => w.Box[0] + w.Box[2]);
                    int bottom = line.Words.Max(w => w.Box[1] + w.Box[3]);
                    return new
                    {
                        boundingBox = Box(left, top, right - left, bottom - top),
                        text = string.Join(" ", line.Words.Select(w => w.Text)),
                        words = line.Words.Select(w => new
                        {
                            boundingBox = Box(w.Box[0], w.Box[1], w.Box[2], w.Box[3]),
                            text = w.Text,
                            confidence = Math.Round(Math.Max(w.Conf, 0), 3)
                        }).ToList()
                    };
                }).ToList();

                return new
                {
                    version = "3.2.0",
                    modelVersion = "tesseract",
                    readResults = new[]
                    {
                        new { page = 1, angle = 0.0, width = pageWidth, height = pageHeight, unit = "pixel", lines = readLines }
                    }
                };
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
