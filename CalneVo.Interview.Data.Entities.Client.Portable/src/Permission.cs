/*
 * Holds a named permission with an integer value and the roles that include it, as a
 * change-notifying client entity. Id, Name, Description and Value store only changed values and
 * then notify. The constructor creates an empty Roles collection, and the Roles setter records
 * this permission as the collection's Parent, matching Role.Permissions on the other side of the
 * same link.
 */
using System.Linq.Expressions;
using TrackableEntities.Client;
using CalneVo.Interview.Data.Entities.Client.Portable.Models;

namespace CalneVo.Interview.Data.Entities.Client.Portable.Models
{
    public class Permission : EntityBase
    {
        #region Fields
        private int _Id;
        private string _Name;
        private string _Description;
        private int _Value;
        private ChangeTrackingCollection<Role> _Roles;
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
                
        #region Description

        public string Description
        {
            get { return _Description; }
            set
            {
                if (Equals(value, _Description)) return;
                _Description = value;
                NotifyPropertyChanged(() => Description);
            }
        }
        #endregion   
                
        #region Value

        public int Value
        {
            get { return _Value; }
            set
            {
                if (Equals(value, _Value)) return;
                _Value = value;
                NotifyPropertyChanged(() => Value);
            }
        }
        #endregion
   
        #endregion

        #region Navigation Properties

        /// <summary>
        /// Initializes new instance of Permission class.
        /// </summary>
        public Permission()
        {
            // Goes through the setter, so the new collection is stored, notified and given this
            // permission as its Parent.
            Roles = new ChangeTrackingCollection<Role>();
        }
        #region Roles

        public ChangeTrackingCollection<Role> Roles
        {
            get{ return _Roles; }
            set
            {
                // Parent is set before the equality check, so it is applied even when the same
                // collection instance is assigned again and the method then returns without a
                // notification. A null value skips this step and, if a collection was held,
                // replaces it with null and notifies.
                if(value != null)
                {
                    value.Parent = this;
                }
                if (Equals(value, _Roles)) return;
                _Roles = value;
                NotifyPropertyChanged(() => Roles);
            }
        }
        #endregion
        

        #endregion
    }
}
