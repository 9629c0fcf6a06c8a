/*
 * End-to-end tests that run the whole app in memory through WebApplicationFactory and call the
 * res-partner routes over HTTP. The helpers reduce each reply to "status body" text such as "200
 * Name,Email,Phone\r\n", so assertions compare whole replies. The tests cover the CSV template and
 * validation, CSV import with its SignalR broadcast and later export, and JSON import and export
 * run as Hangfire jobs.
 */
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace GALREVAN.ResPartnersImportExport.Tests
{
    public class ApiTests : IClassFixture<WebApplicationFactory<Program>>
    {
        private const string Header = "Name,Email,Phone\r\n";
        private const string GoodCsv = Header + "Alice,alice@example.com,1\r\nBob,bob@example.com,2\r\n";
        private readonly WebApplicationFactory<Program> _factory;
        private readonly HttpClient _client;

        public ApiTests(WebApplicationFactory<Program> factory)
        {
            _factory = factory;
            // xUnit builds a new class instance for each test, so each test sends its own random
            // user and application ids.
            _client = factory.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("http://localhost/v1.0/res-partner/") });
            _client.DefaultRequestHeaders.Add("X-User-Id", Guid.NewGuid().ToString());
            _client.DefaultRequestHeaders.Add("X-Application-Id", Guid.NewGuid().ToString());
        }

        private async Task<string> Send(string url, HttpContent content)
        {
            var response = content == null ? await _client.GetAsync(url) : await _client.PostAsync(url, content);
            return (int)response.StatusCode + " " + await response.Content.ReadAsStringAsync();
        }

        private Task<string> Post(string url, string file)
        {
            // Sends a multipart form with Type "customer" and the text as File named a.csv,
            // matching the upload model's field names.
            return Send(url, new MultipartFormDataContent { { new StringContent("customer"), "Type" }, { new StringContent(file), "File", "a.csv" } });
        }

        private Task<string> ExportCsv(string query)
        {
            return Send("export-file", new StringContent(query, Encoding.UTF8, "application/json"));
        }

        private async Task<JsonElement> WaitForJob(string actionName, string queued)
        {
            var url = "jobs/" + actionName + "/" + Data(queued).GetProperty("jobId");
            var job = await Send(url, null);
            // Polls up to 50 more times at 100 ms, about five seconds, before the assert reports
            // the last reply.
            for (var attempt = 0; attempt < 50 && !job.Contains("Succeeded"); attempt++)
            {
                await Task.Delay(100);
                job = await Send(url, null);
            }
            Assert.Contains("\"state\":\"Succeeded\"", job);
            return Data(job);
        }

        private static JsonElement Data(string response)
        {
            // Substring(4) drops the three-digit status and the space that Send puts in front of
            // the JSON body.
            return JsonDocument.Parse(response.Substring(4)).RootElement.GetProperty("data");
        }

        [Fact]
        public async Task TemplateAndValidationDescribeTheRows()
        {
            var file = Header + ",x@example.com,1\r\nCarl,carl,2\r\n";
            // The template is the header alone; a header-only upload has no rows, so validation
            // returns null and the reply is 204.
            Assert.Equal("200 " + Header, await Post("download-template-file", ""));
            Assert.Contains("\"errors\":\"Name is required.\"", await Post("validate-excel-file", file));
            Assert.Equal("204 ", await Post("validate-excel-file", Header));
            Assert.Equal("200 Name,Email,Phone,Errors\r\n,x@example.com,1,Name is required.\r\nCarl,carl,2,Email is not a valid address.\r\n", await Post("download-validate", file));
        }

        [Fact]
        public async Task ImportStoresAGoodFileForExportAndSignalsItButNoneOfAWrongOne()
        {
            // Long polling through the test server's handler lets the SignalR client reach the
            // in-memory host.
            var connection = new HubConnectionBuilder().WithUrl(_factory.Server.BaseAddress + "signalr", HttpTransportType.LongPolling, options => options.HttpMessageHandlerFactory = _ => _factory.Server.CreateHandler()).Build();
            var signal = new TaskCompletionSource<JsonElement>();
            connection.On<Guid, JsonElement>("ImportList", (applicationId, list) => signal.TrySetResult(list));
            await connection.StartAsync();
            // The third data row has no name, so the whole file is rejected with 400; the full
            // export below shows none of its rows were stored.
            Assert.StartsWith("400 ", await Post("import", GoodCsv + ",x@example.com,1\r\n"));
            var partners = Data(await Post("import", GoodCsv)).GetProperty("resPartners");
            Assert.Equal(partners.ToString(), (await signal.Task.WaitAsync(TimeSpan.FromSeconds(10))).ToString());
            Assert.Equal("200 " + GoodCsv, await ExportCsv("{}"));
            // Search is case-insensitive and matches inside the email, so "BOB@" selects only Bob.
            Assert.Equal("200 " + Header + "Bob,bob@example.com,2\r\n", await ExportCsv("{\"textSearch\":\"BOB@\"}"));
        }

        [Fact]
        public async Task JsonImportAndExportRunAsJobs()
        {
            Environment.SetEnvironmentVariable("TZ", "Etc/GMT+12");
            TimeZoneInfo.ClearCachedData();
            await WaitForJob("import", await Post("vendor/json/import", "[{\"name\":\"Dan\"}]"));
            // Dan is found under the vendor type, and his missing email and phone export as empty
            // fields.
            Assert.Equal("200 " + Header + "Dan,,\r\n", await ExportCsv("{\"type\":\"vendor\"}"));
            var filePath = (await WaitForJob("export", await Send("vendor/json/export", new StringContent("")))).GetProperty("filePath").GetString();
            Assert.Contains("\"name\":\"Dan\"", File.ReadAllText(Path.Combine(((IHostEnvironment)_factory.Services.GetService(typeof(IHostEnvironment))).ContentRootPath, filePath)));
            // A second export to the same name is refused while the earlier file remains;
            // force=true deletes it and queues again.
            Assert.StartsWith("400 ", await Send("vendor/json/export", new StringContent("")));
            var forced = await Send("vendor/json/export?force=true", new StringContent(""));
            // Changing the time zone before the forced job finishes checks that the reported path
            // matches the first export's.
            Environment.SetEnvironmentVariable("TZ", "Etc/GMT-14");
            TimeZoneInfo.ClearCachedData();
            Assert.Equal(filePath, (await WaitForJob("export", forced)).GetProperty("filePath").GetString());
        }
    }
}
