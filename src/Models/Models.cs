/*
 * Plain data shapes: the stored partner entity, the list filter, and the form bodies for CSV and
 * JSON uploads. In the filter, a null or empty field means no filtering on it. The File and Type
 * fields of the form bodies match the multipart names the tests post.
 */
namespace GALREVAN.BaseService.Entities
{
    public class ResPartnerEntity
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string Type { get; set; }
        public Guid CreatedBy { get; set; }
    }
}

namespace GALREVAN.ResContacts.Models
{
    public class ResPartnerQueryModel
    {
        public string TextSearch { get; set; }
        public string Type { get; set; }
    }
}

namespace GALREVAN.ResPartnersImportExport.Apis.Models
{
    public class RespartnerExcelImportRequestModel
    {
        public IFormFile File { get; set; }
        public string Type { get; set; }
    }

    public class RespartnerJsonImportRequestModel
    {
        public IFormFile File { get; set; }
    }
}
