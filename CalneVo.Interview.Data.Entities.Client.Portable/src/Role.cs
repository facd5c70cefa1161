/*
 * Holds a named role together with its permissions and its users, as a change-notifying client
 * entity. The constructor builds both collections through their setters, and each collection
 * setter records this role as the collection's Parent, the same arrangement Permission.Roles uses
 * from the permission side. Id and Name store only changed values and then raise a notification.
 */
using System.Linq.Expressions;
using TrackableEntities.Client;
using CalneVo.Interview.Data.Entities.Client.Portable.Models;

namespace CalneVo.Interview.Data.Entities.Client.Portable.Models
{
    public class Role : EntityBase
    {
        #region Fields
        private int _Id;
        private string _Name;
        private ChangeTrackingCollection<Permission> _Permissions;
        private ChangeTrackingCollection<User> _Users;
        #endregion
        #region FK Properties
        #endregion
        #region Persistent Properties
        #region Id

        public int Id
        {
            get { return _Id; }
            set
            {
                if (Equals(value, _Id)) return;
                _Id = value;
                NotifyPropertyChanged(() => Id);
            }
        }
        #endregion   
                
        #region Name

        public string Name
        {
            get { return _Name; }
            set
            {
                if (Equals(value, _Name)) return;
                _Name = value;
                NotifyPropertyChanged(() => Name);
            }
        }
        #endregion
   
        #endregion

        #region Navigation Properties

        /// <summary>
        /// Initializes new instance of Role class.
        /// </summary>
        public Role()
        {
            // Both assignments go through the setters, so each new collection is stored, notified
            // and given this role as its Parent.
            Permissions = new ChangeTrackingCollection<Permission>();
            Users = new ChangeTrackingCollection<User>();
        }
        #region Permissions

        public ChangeTrackingCollection<Permission> Permissions
        {
            get{ return _Permissions; }
            set
            {
                // Parent is set before the equality check, so it is applied even when the same
                // collection instance is assigned again and no notification follows; a null value
                // skips this step and, if a collection was held, is stored and notified.
                if(value != null)
                {
                    value.Parent = this;
                }
                if (Equals(value, _Permissions)) return;
                _Permissions = value;
                NotifyPropertyChanged(() => Permissions);
            }
        }
        #endregion
                
        #region Users

        public ChangeTrackingCollection<User> Users
        {
            get{ return _Users; }
            set
            {
                // Same order as Permissions: Parent first, then the guard, so the role is recorded
                // as parent even when the same Users collection is reassigned.
                if(value != null)
                {
                    value.Parent = this;
                }
                if (Equals(value, _Users)) return;
                _Users = value;
                NotifyPropertyChanged(() => Users);
            }
        }
        #endregion
        

        #endregion
    }
}
