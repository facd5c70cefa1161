/*
 * Ties a login to a User by UserID. It implements only ITrackable, while every other tracked
 * entity here is also IMergeable.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;
using TrackableEntities;
using TrackableEntities.Common;

namespace CalneVo.Interview.Data.Entities.Service.Net45.Models
{
    public class Login : ITrackable
    {
        public User User { get; set; }
        public int UserID { get; set; }
        public ICollection<string> ModifiedProperties { get; set; }
        public TrackingState TrackingState { get; set; }
        public Guid EntityIdentifier { get; set; }
    }
}
