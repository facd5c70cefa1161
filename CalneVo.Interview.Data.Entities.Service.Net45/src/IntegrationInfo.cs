/*
 * Pairs an integration's name with the IntegrationMode it runs in, with no key or tracking fields.
 */
using CalneVo.Interview.Data.Entities;

namespace CalneVo.Interview.Data.Entities.Service.Net45.Models
{
    public class IntegrationInfo
    {
        public string Name { get; set; }
        public IntegrationMode Mode { get; set; }
    }
}
