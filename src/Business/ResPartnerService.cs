/*
 * Keeps every partner in one in-memory list shared by all callers, locked because requests and
 * background jobs can read and add at the same time.
 */
using GALREVAN.BaseService.Entities;
using GALREVAN.ResContacts.Models;

namespace GALREVAN.BaseContact.Business.ResPartners
{
    public interface IResPartnerService
    {
        List<ResPartnerEntity> GetList(Guid applicationId, ResPartnerQueryModel query);
        void AddRange(List<ResPartnerEntity> partners);
    }

    public class ResPartnerService : IResPartnerService
    {
        private readonly List<ResPartnerEntity> _partners = new List<ResPartnerEntity>();

        public List<ResPartnerEntity> GetList(Guid applicationId, ResPartnerQueryModel query)
        {
            lock (_partners)
            {
                return _partners.Where(p => p.ApplicationId == applicationId
                    && (string.IsNullOrEmpty(query.Type) || p.Type == query.Type)
                    && (string.IsNullOrEmpty(query.TextSearch) || (p.Name + "\n" + p.Email + "\n" + p.Phone).Contains(query.TextSearch, StringComparison.OrdinalIgnoreCase)))
                    .ToList();
            }
        }

        public void AddRange(List<ResPartnerEntity> partners)
        {
            lock (_partners)
            {
                _partners.AddRange(partners);
            }
        }
    }
}
