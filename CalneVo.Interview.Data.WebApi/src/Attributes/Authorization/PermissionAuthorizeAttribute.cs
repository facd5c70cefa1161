/*
 * Abstract authorization base that adds a read-only permission name, set once by the constructor,
 * for derived checks.
 */
namespace CalneVo.Interview.Data.WebApi.Attributes.Authorization
{
	public abstract class PermissionAuthorizeAttribute : BaseAuthorizeAttribute
	{
		public string PermissionName { get; private set; }
		public PermissionAuthorizeAttribute(string _PermissionName, bool _AntiForgery = true) : base(_AntiForgery) {
			this.PermissionName = _PermissionName;
		}
	}
}
