/*
 * Moves partner records between CSV uploads or downloads, JSON files under the content root, and
 * the partner store. ReadCsv parses uploaded rows and fills each row's Errors text. The validation
 * calls hand those rows back. ImportExcel stores new entities only when every row's Errors is
 * empty. Export and template downloads both go through WritePartners and WriteCsv, so they share
 * the Name,Email,Phone columns.
 */
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Text.Json;
using CsvHelper;
using CsvHelper.Configuration.Attributes;
using GALREVAN.BaseContact.Business.ResPartners;
using GALREVAN.BaseService.Entities;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.ResContacts.Models;

namespace GALREVAN.BasePartner.ImportExportExcelBusiness
{
    public class ResPartnerValidateRow
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        /// <summary>
        /// Optional, so uploads with only Name,Email,Phone columns still read; when rows are
        /// written back it becomes a fourth column holding that row's problems, or nothing.
        /// </summary>
        [Optional]
        public string Errors { get; set; }
    }

    public class ResPartnerImportResult
    {
        public List<ResPartnerEntity> ResPartners { get; set; }
    }

    public interface IResPartnerImportExportExcelService
    {
        Task<MemoryStream> ExportExcelList(Guid applicationId, ResPartnerQueryModel query);
        Task<MemoryStream> DownloadTemplateExcel(Guid applicationId, RequestUser user, string type);
        Task<List<ResPartnerValidateRow>> GetResultValidate(Guid applicationId, IFormFile file, string type);
        Task<MemoryStream> DownloadValidateExcel(Guid applicationId, string path, IFormFile file, string type);
        Task<ResPartnerImportResult> ImportExcel(Guid applicationId, IFormFile file, string path, string type, RequestUser actor);
        void ImportJsonRespartners(Guid applicationId, string filePath, string type);
        void ExportJsonRespartners(Guid applicationId, string filePath, string fileName, string type);
    }

    public class ResPartnerImportExportExcelService : IResPartnerImportExportExcelService
    {
        private readonly IResPartnerService _resPartnerService;
        private readonly IHostEnvironment _hostEnvironment;

        public ResPartnerImportExportExcelService(IResPartnerService resPartnerService, IHostEnvironment hostEnvironment)
        {
            _resPartnerService = resPartnerService;
            _hostEnvironment = hostEnvironment;
        }

        public async Task<MemoryStream> ExportExcelList(Guid applicationId, ResPartnerQueryModel query)
        {
            return WritePartners(_resPartnerService.GetList(applicationId, query));
        }

        public async Task<MemoryStream> DownloadTemplateExcel(Guid applicationId, RequestUser user, string type)
        {
            return WritePartners(new List<ResPartnerEntity>());
        }

        public async Task<List<ResPartnerValidateRow>> GetResultValidate(Guid applicationId, IFormFile file, string type)
        {
            var rows = ReadCsv(file);
            // A file with a header but no data rows gives null rather than an empty list, so
            // callers can treat it as nothing to report.
            return rows.Count == 0 ? null : rows;
        }

        public async Task<MemoryStream> DownloadValidateExcel(Guid applicationId, string path, IFormFile file, string type)
        {
            var rows = await GetResultValidate(applicationId, file, type);
            return rows == null ? null : WriteCsv(rows);
        }

        public async Task<ResPartnerImportResult> ImportExcel(Guid applicationId, IFormFile file, string path, string type, RequestUser actor)
        {
            var rows = ReadCsv(file);
            var errors = rows.Select((row, index) => row.Errors == "" ? null : "Row " + (index + 1) + ": " + row.Errors).Where(error => error != null).ToList();
            if (errors.Count > 0)
            {
                // One bad row rejects the whole file before AddRange, so nothing from it is
                // stored.
                throw new Exception(string.Join(" ", errors));
            }
            var partners = rows.Select(row => new ResPartnerEntity { Id = Guid.NewGuid(), ApplicationId = applicationId, Name = row.Name, Email = row.Email, Phone = row.Phone, Type = type, CreatedBy = actor.UserId }).ToList();
            _resPartnerService.AddRange(partners);
            return new ResPartnerImportResult { ResPartners = partners };
        }

        public void ImportJsonRespartners(Guid applicationId, string filePath, string type)
        {
            // JsonSerializerOptions.Web matches camelCase names case-insensitively, so
            // [{"name":"Dan"}] fills Name and leaves the other fields at their defaults.
            var partners = JsonSerializer.Deserialize<List<ResPartnerEntity>>(File.ReadAllText(Path.Combine(_hostEnvironment.ContentRootPath, filePath)), JsonSerializerOptions.Web);
            foreach (var partner in partners)
            {
                partner.Id = Guid.NewGuid();
                partner.ApplicationId = applicationId;
                partner.Type = type;
            }
            _resPartnerService.AddRange(partners);
        }

        public void ExportJsonRespartners(Guid applicationId, string filePath, string fileName, string type)
        {
            var partners = _resPartnerService.GetList(applicationId, new ResPartnerQueryModel { Type = type });
            File.WriteAllText(Path.Combine(_hostEnvironment.ContentRootPath, filePath), JsonSerializer.Serialize(partners, JsonSerializerOptions.Web));
        }

        private static List<ResPartnerValidateRow> ReadCsv(IFormFile file)
        {
            using var reader = new CsvReader(new StreamReader(file.OpenReadStream()), CultureInfo.InvariantCulture);
            var rows = reader.GetRecords<ResPartnerValidateRow>().ToList();
            foreach (var row in rows)
            {
                var nameError = string.IsNullOrWhiteSpace(row.Name) ? "Name is required." : null;
                var emailError = string.IsNullOrEmpty(row.Email) || new EmailAddressAttribute().IsValid(row.Email) ? null : "Email is not a valid address.";
                // A row failing both checks gets "Name is required. Email is not a valid
                // address."; a clean row gets an empty string.
                row.Errors = string.Join(" ", new[] { nameError, emailError }.Where(error => error != null));
            }
            return rows;
        }

        private static MemoryStream WritePartners(List<ResPartnerEntity> partners)
        {
            // The anonymous type fixes the columns to Name, Email and Phone, and CsvHelper writes
            // that header from the type even for an empty list, which is the whole template
            // download.
            return WriteCsv(partners.Select(partner => new { partner.Name, partner.Email, partner.Phone }));
        }

        private static MemoryStream WriteCsv<T>(IEnumerable<T> rows)
        {
            var stream = new MemoryStream();
            // Disposing the writer flushes its buffered text into the stream before it is
            // returned.
            using (var csv = new CsvWriter(new StreamWriter(stream), CultureInfo.InvariantCulture))
            {
                csv.WriteRecords(rows);
            }
            return stream;
        }
    }
}
