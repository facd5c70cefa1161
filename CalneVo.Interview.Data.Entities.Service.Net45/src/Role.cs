/*
 * A role that groups permissions and users under a name, group name and group domain. Its
 * Permissions list is the other end of the RolePermissions link set up in PermissionMap.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;
using TrackableEntities;
using TrackableEntities.Common;
using CalneVo.Interview.Data.Entities;

namespace CalneVo.Interview.Data.Entities.Service.Net45.Models
{
    public class Role : ITrackable, IMergeable
    {
        public Role()
        {
            // Both collections start empty, so a new Role can take permissions and users at once.
            this.Permissions = new List<Permission>();
            this.Users = new List<User>();
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public string GroupName { get; set; }
        public string GroupDomain { get; set; }
        public List<Permission> Permissions { get; set; }
        public List<User> Users { get; set; }

        public TrackingState TrackingState { get; set; }
        public ICollection<string> ModifiedProperties { get; set; }
        public Guid EntityIdentifier { get; set; }
    }
}
