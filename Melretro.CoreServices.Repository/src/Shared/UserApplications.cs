/*
 * A list of user applications that also carries a validity window: both constructors set ValidFrom
 * to the current UTC time and ValidTo ten hours later, and both setters mark the stored value as
 * UTC.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.SQLelements.Service.Security
{
    [CollectionDataContract(Name = "UserApplications", ItemName = "UserApplication", Namespace = "http://schemas.melretro.com/commonlayer")]
    public class UserApplications : List<UserApplication>
    {
        /// <summary>
        /// ctor
        /// </summary>
        public UserApplications()
        {
            init();
        }

        /// <summary>
        /// ctor
        /// </summary>
        public UserApplications(IEnumerable<UserApplication> apps) : base(apps)
        {
            init();
        }

        /// <summary>
        /// consolidate common initialization code. anything that should run at class construction goes here
        /// </summary>
        private void init()
        {
            _validFrom = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc);
            // For example, a ValidFrom of 08:00 UTC gives a ValidTo of 18:00 UTC.
            _validTo = DateTime.SpecifyKind(_validFrom + TimeSpan.FromHours(10), DateTimeKind.Utc);
        }

        private DateTime _validFrom;
        [DataMember(Order = 1)]
        public DateTime ValidFrom
        {
            get { return _validFrom; }
            // SpecifyKind relabels without converting, so a local 09:00 value is stored as 09:00
            // UTC rather than being shifted.
            set { _validFrom = DateTime.SpecifyKind(value, DateTimeKind.Utc); }
        }

        private DateTime _validTo;
        [DataMember(Order = 2)]
        public DateTime ValidTo
        {
            get { return _validTo; }
            set { _validTo = DateTime.SpecifyKind(value, DateTimeKind.Utc); }
        }
    }
}
