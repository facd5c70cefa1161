/*
 * A named permission with a description and a numeric Value. It belongs to many roles and is the
 * other end of Role.Permissions.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.Infrastructure;


using TrackableEntities;
using TrackableEntities.Common;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;
using System.ComponentModel.DataAnnotations;
using CalneVo.Interview.Data.Entities;

namespace CalneVo.Interview.Data.Entities.Service.Net45.Models
{
    public class Permission : ITrackable, IMergeable
    {
        public Permission()
        {
            // Roles starts as an empty list, so code can add roles to a new Permission without a
            // null check.
            this.Roles = new List<Role>();
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int Value { get; set; }
        public List<Role> Roles { get; set; }

        public TrackingState TrackingState { get; set; }
        public ICollection<string> ModifiedProperties { get; set; }
        public Guid EntityIdentifier { get; set; }
    }
}
