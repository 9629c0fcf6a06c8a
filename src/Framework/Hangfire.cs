/*
 * Base support for controllers that queue background work through Hangfire and report on it.
 * ExecuteFunction wraps each action so that values, empty results and exceptions all become
 * uniform HTTP replies. The BuildJobResponse helpers work with paths under jobs/imports or
 * jobs/exports in the content root. Imports save the upload first, and exports clear the target
 * name beforehand. The status call reports a job's state, plus the export path once that file
 * exists.
 */
using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.Framework.ApiUtils.Utils;
using Hangfire;
using Microsoft.AspNetCore.Mvc;

namespace GALREVAN.Framework.Hangfire
{
    public class JobResponse
    {
        public string JobId { get; set; }
        public string State { get; set; }
        public string FilePath { get; set; }
        public string Message { get; set; }
    }
}

namespace GALREVAN.Framework.Hangfire.Apis
{
    public abstract class JobBaseController : ControllerBase
    {
        private readonly IHostEnvironment _hostEnvironment;
        private readonly IHttpRequestHelper _httpRequestHelper;
        private readonly ILogger _logger;

        protected JobBaseController(IHostEnvironment hostEnvironment, IHttpRequestHelper httpRequestHelper, ILogger logger)
        {
            _hostEnvironment = hostEnvironment;
            _httpRequestHelper = httpRequestHelper;
            _logger = logger;
        }

        protected async Task<IActionResult> ExecuteFunction(Func<RequestUser, Guid?, Task<object>> function)
        {
            try
            {
                // Reading the headers inside the try turns a missing user header into a 400 reply
                // rather than an unhandled error.
                var user = _httpRequestHelper.GetRequestInfo(Request);
                Guid? applicationId = Guid.TryParse(Request.Query["applicationId"], out var id) ? id : null;
                var result = await function(user, applicationId);
                // A returned IActionResult passes through unchanged, null becomes 204 No Content,
                // and any other value is wrapped as Data with Message "Success" in a 200 reply.
                return result switch
                {
                    IActionResult actionResult => actionResult,
                    null => NoContent(),
                    _ => Ok(new ResponseObject<object> { Data = result, Message = "Success" })
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                return BadRequest(new ResponseObject<object> { Message = ex.Message });
            }
        }

        protected JobResponse BuildJobResponseImport(Guid appId, string actionName, IFormFile file)
        {
            // A random name that keeps the upload's extension avoids collisions: a.csv becomes
            // jobs/imports/<appId>/<32 hex digits>.csv.
            var filePath = Path.Combine("jobs", "imports", appId.ToString(), Guid.NewGuid().ToString("N") + Path.GetExtension(file.FileName));
            // The using declaration closes the file when the method returns, so the copy is
            // complete before the path is handed out.
            using var stream = System.IO.File.Create(MapPath(filePath));
            file.CopyTo(stream);
            return new JobResponse { FilePath = filePath };
        }

        protected JobResponse BuildJobResponseExport(Guid appId, string actionName, string fileName, bool force)
        {
            var filePath = Path.Combine("jobs", "exports", appId.ToString(), fileName);
            var fullPath = MapPath(filePath);
            if (System.IO.File.Exists(fullPath) && !force)
            {
                throw new Exception(fileName + " already exists; pass force=true to replace it.");
            }
            // Reached only when no file exists or force is set; File.Delete does nothing when the
            // file is absent.
            System.IO.File.Delete(fullPath);
            return new JobResponse { FilePath = filePath };
        }

        protected JobResponse BuildJobResponse(Guid appId, string id, string fileName)
        {
            var job = JobStorage.Current.GetMonitoringApi().JobDetails(id) ?? throw new Exception("Job " + id + " was not found.");
            var filePath = Path.Combine("jobs", "exports", appId.ToString(), fileName);
            // The path is reported only when a file name was given and the file exists, so an
            // export still running reports null.
            var exists = fileName != "" && System.IO.File.Exists(Path.Combine(_hostEnvironment.ContentRootPath, filePath));
            // The first history entry is taken as the job's state, and that state is what gets
            // polled for "Succeeded".
            return new JobResponse { JobId = id, State = job.History[0].StateName, FilePath = exists ? filePath : null };
        }

        private string MapPath(string filePath)
        {
            var fullPath = Path.Combine(_hostEnvironment.ContentRootPath, filePath);
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
            return fullPath;
        }
    }
}
