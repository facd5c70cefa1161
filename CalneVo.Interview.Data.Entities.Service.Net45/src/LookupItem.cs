/*
 * A plain ID and description pair. IsSelected is nullable, so it has an unset state besides true
 * and false.
 */
namespace CalneVo.Interview.Data.Entities.Service.Net45.Models
{
    public class LookupItem
    {
        public int ID { get; set; }
        public string Description { get; set; }
        public bool? IsSelected { get; set; }
    }
}
