/*
 * Serves partner import and export over HTTP. CSV export, template download, validation and direct
 * CSV import call the import-export service and answer at once. JSON import and export are queued
 * as Hangfire background jobs, whose id the caller then polls through GetJobInfo. Each action runs
 * inside the inherited ExecuteFunction wrapper, which hands in the acting user and a nullable
 * application id; when that id is null, the user's own application is used. A CSV import also
 * pushes the imported partners to connected clients through the SignalR broadcaster.
 */
using Hangfire;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using GALREVAN.BaseContact.Business.ResPartners;
using GALREVAN.BaseService.Entities;
using GALREVAN.BasePartner.ImportExportExcelBusiness;
using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.Framework.Hangfire;
using GALREVAN.Framework.Hangfire.Apis;
using GALREVAN.Framework.Logging;
using GALREVAN.Framework.SignalRUtils;
using GALREVAN.Framework.SignalRUtils.Enums;
using GALREVAN.ResContacts.Models;
using GALREVAN.ResPartnersImportExport.Apis.Models;


namespace GALREVAN.ResPartnersImportExport.Apis.Controllers
{
    /// <summary>
    /// Routes combine the version with the fixed segment, such as v1.0/res-partner/import for the
    /// import action.
    /// </summary>
    [ApiVersion("1.0")]
    [Route("v{api-version:apiVersion}/res-partner")]
    [ApiController]
    public class ResPartnerImportExportController : JobBaseController
    {
        private readonly IResPartnerService _resPartnerService;
        private readonly IResPartnerImportExportExcelService _respartnerImportExportService;
        private readonly ILoggingService _loggingService;
        /// <summary>
        /// Its ContentRootPath is given to the service as the base folder for the validate-download
        /// and CSV import calls.
        /// </summary>
        private readonly IHostEnvironment _hostEnvironment;
        private readonly IBroadcaster<ResPartnerEntity> _resPartnerBroadcaster;
        /// <summary>
        /// Prefix of the JSON export file name.
        /// </summary>
        private readonly string ObjectName = "respartners";

        /// <summary>
        /// The host environment goes both to the base controller and to this class's own field.
        /// </summary>
        public ResPartnerImportExportController(IResPartnerService resPartnerService, 
            IResPartnerImportExportExcelService respartnerImportExportService,
            IBroadcaster<ResPartnerEntity> resPartnerBroadcaster,
            ILoggingService loggingService,
            IHostEnvironment hostEnvironment,
            IHttpRequestHelper httpRequestHelper,
            ILogger<ResPartnerImportExportController> logger) : base(hostEnvironment, httpRequestHelper, logger)
        {
            _resPartnerService = resPartnerService;
            _respartnerImportExportService = respartnerImportExportService;
            _hostEnvironment = hostEnvironment;
            _resPartnerBroadcaster = resPartnerBroadcaster;
            _loggingService = loggingService;
        }

        [HttpPost("export-file")]
        public async Task<IActionResult> ExportExcel(Guid applicationId, ResPartnerQueryModel queryString)
        {
            var returnValues = await ExecuteFunction(async (user, applicationId) =>
            {
                var fileName = "Template_respartner_Csv";
                // The result is copied into a byte array because File is given raw bytes here.
                var returnValuesByte = await _respartnerImportExportService.ExportExcelList(applicationId ?? user.ApplicationId, queryString);
                byte[] array = returnValuesByte.ToArray();

                Response.ContentType = "text/csv";
                // Cross-origin browser scripts can read the Content-Disposition header, which
                // carries the download name, only when it is listed here.
                Response.Headers.Add("Access-Control-Expose-Headers", "Content-Disposition");
                return File(array, "text/csv", fileName);
            });

            return returnValues;
        }

        [HttpPost("download-validate")]
        public async Task<IActionResult> DownloadValidateExcel([FromForm] RespartnerExcelImportRequestModel model)
        {
            var returnValues = await ExecuteFunction(async (user, applicationId) =>
            {
                var path = _hostEnvironment.ContentRootPath;
                // The returned file keeps the uploaded name behind a fixed prefix, so an upload
                // named partners.csv comes back as KiemTra_partners.csv.
                var fileName = "KiemTra_" + model.File.FileName;

                var returnValuesByte = await _respartnerImportExportService.DownloadValidateExcel(applicationId ?? user.ApplicationId, path, model.File, model.Type);
                // When the service returns null, the lambda returns null instead of a file.
                if (returnValuesByte != null)
                {
                    byte[] array = returnValuesByte.ToArray();
                    Response.ContentType = "text/csv";
                    Response.Headers.Add("Access-Control-Expose-Headers", "Content-Disposition");
                    return File(array, "text/csv", fileName);
                }
                return null;
            });

            return returnValues;
        }

        [HttpPost("import")]
        [ProducesResponseType(typeof(ResponseList<ResPartnerEntity>), 200)]
        public async Task<IActionResult> ImportExcel([FromForm] RespartnerExcelImportRequestModel model)
        {
            var returnValues = await ExecuteFunction(async (actor, applicationId) =>
            {
                var appId = applicationId ?? actor.ApplicationId;
                var path = _hostEnvironment.ContentRootPath;
                // Unlike the validation calls, this one also receives the acting user and the
                // content root path.
                var res = await _respartnerImportExportService.ImportExcel(appId, model.File, path, model.Type, actor);
                // Every client of the application is sent the imported partners with the
                // ImportList action. This line runs only after ImportExcel has completed, so an
                // exception from the import means nothing is broadcast.
                await _resPartnerBroadcaster.BroadcastToEveryone(appId, SignalActionEnum.ImportList, res.ResPartners);
                return res;
            });

            return returnValues;
        }

        [HttpPost("validate-excel-file")]
        public async Task<IActionResult> ValidateExcel([FromForm] RespartnerExcelImportRequestModel model)
        {
            var returnValues = await ExecuteFunction(async (user, applicationId) =>
            {
                // The service's validation result is returned as it is; a null result gives null
                // on either branch.
                var result = await _respartnerImportExportService.GetResultValidate(applicationId ?? user.ApplicationId, model.File, model.Type);
                if (result != null)
                {
                    return result;
                }
                return null;
            });

            return returnValues;
        }

        [HttpPost("download-template-file")]
        public async Task<IActionResult> DownloadTemplateExcel([FromForm] RespartnerExcelImportRequestModel model)
        {
            var returnValues = await ExecuteFunction(async (user, applicationId) =>
            {
                var fileName = "Template_respartner_Csv";
                // The template is built from the application, the acting user and the requested
                // Type.
                var returnValuesByte = await _respartnerImportExportService.DownloadTemplateExcel(applicationId ?? user.ApplicationId, user, model.Type);
                if (returnValuesByte != null)
                {
                    byte[] array = returnValuesByte.ToArray();
                    Response.ContentType = "text/csv";
                    Response.Headers.Add("Access-Control-Expose-Headers", "Content-Disposition");
                    return File(array, "text/csv", fileName);
                }
                return null;
            });

            return returnValues;
        }

        [HttpPost("{type}/json/import")]
        [ProducesResponseType(typeof(ResponseObject<JobResponse>), 200)]
        public async Task<IActionResult> ImportJson([FromRoute] string type, [FromForm] RespartnerJsonImportRequestModel model)
        {
            var returnValues = await ExecuteFunction(async (user, applicationId) =>
            {
                var appId = applicationId ?? user.ApplicationId;

                // The upload goes to the base helper, which returns the FilePath the job will
                // read. The queued job gets only that path, never the upload itself.
                var res = BuildJobResponseImport(appId, "ImportJsonRespartners", model.File);

                // Hangfire evaluates appId, the path and type now and stores them with the job.
                // The service is resolved again when a worker runs it, so the request returns
                // immediately with only the job id.
                var jobId = BackgroundJob.Enqueue(() => _respartnerImportExportService.ImportJsonRespartners(appId, res.FilePath, type));
                res.JobId = jobId;
                res.Message = "Process queued.";
                return res;
            });

            return returnValues;
        }

        [HttpPost("{type}/json/export")]
        [ProducesResponseType(typeof(ResponseObject<JobResponse>), 200)]
        public async Task<IActionResult> ExportJson([FromRoute] string type, [FromQuery] bool force)
        {
            var returnValues = await ExecuteFunction(async (user, applicationId) =>
            {
                var appId = applicationId ?? user.ApplicationId;

                // The name uses the server's local date, giving respartners_ followed by the year,
                // month and day digits and .json.
                string fileName = ObjectName + "_" + DateTime.Now.ToString("yyyyMMdd") + ".json";

                // The force flag from the query goes only to the base helper, together with the
                // computed name.
                var res = BuildJobResponseExport(appId, "ExportJsonRespartners", fileName, force);
                // Argument order matters: the stored arguments are appId, FilePath, fileName and
                // type, and GetJobInfo reads index 2 to recover fileName. Moving fileName to
                // another position would make export lookups return the wrong value.
                var jobId = BackgroundJob.Enqueue(() => _respartnerImportExportService.ExportJsonRespartners(appId, res.FilePath, fileName, type));
                res.JobId = jobId;
                res.Message = "Process queued.";
                return res;
            });

            return returnValues;
        }



        [HttpGet("jobs/{actionName}/{id}")]
        [ProducesResponseType(typeof(ResponseObject<JobResponse>), 200)]
        public async Task<IActionResult> GetJobInfo(string actionName, string id)
        {
            var returnValues = await ExecuteFunction(async (user, applicationId) =>
            {
                var appId = applicationId ?? user.ApplicationId;
                string fileName = string.Empty;
                // Only the action name export looks up a file name; any other value, import
                // included, passes an empty string.
                if (actionName == "export")
                {
                    // Read from the queued job, so a later date still finds it.
                    fileName = JobStorage.Current.GetMonitoringApi().JobDetails(id)?.Job?.Args[2] as string;
                }

                // The name passed here is null when JobDetails finds no job for the id or when the
                // third stored argument is not a string.
                return BuildJobResponse(appId, id, fileName);
            });

            return returnValues;
        }
    }
}
