using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.CoreServices.Common.Core
{
    /// <summary>
    /// A user together with the roles it holds in one application.
    /// </summary>
    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class ApplicationUser
    {
        public ApplicationUser()
        {
            Roles = new Roles();
        }

        [DataMember(Order = 1)]
        public User User { get; set; }

        [DataMember(Order = 2)]
        public Roles Roles { get; set; }
    }

    [CollectionDataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class ApplicationUsers : List<ApplicationUser>
    {
        public ApplicationUsers()
        {
        }

        public ApplicationUsers(IEnumerable<ApplicationUser> users)
            : base(users)
        {
        }
    }

    /// <summary>
    /// Adds an existing user to an application with the named roles.
    /// </summary>
    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class CreateApplicationUser
    {
        public CreateApplicationUser()
        {
            Roles = new List<String>();
        }

        /// <summary>
        /// Takes the role names of the given roles.
        /// </summary>
        public CreateApplicationUser(Roles roles)
            : this()
        {
            foreach (Role role in roles)
            {
                Roles.Add(role.Name);
            }
        }

        [DataMember(Order = 1, IsRequired = true)]
        public Int32 UserId { get; set; }

        [DataMember(Order = 2)]
        public List<String> Roles { get; set; }
    }
}
