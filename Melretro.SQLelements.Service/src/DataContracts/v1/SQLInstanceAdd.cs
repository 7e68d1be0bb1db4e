/*
 * Instance-add request extending SQLInstanceWithTags with an optional SkipValidation flag; the
 * internal constructor builds it from a core Instance through the base.
 */
using System.Runtime.Serialization;
using Melretro.SQLelements.Core.Repository.Data;

namespace Melretro.SQLelements.Service.DataContracts.v1
{
    [DataContract]
    public class SQLInstanceAdd : SQLInstanceWithTags
    {
        public SQLInstanceAdd()
        {
        }

        internal SQLInstanceAdd(Instance i)
            : base(i)
        {
        }

        [DataMember]
        public bool? SkipValidation { get; set; }

        /// <summary>
        /// MemberwiseClone copies shallowly, so reference-typed members stay shared between the
        /// clone and the original.
        /// </summary>
        public SQLInstanceAdd Clone()
        {
            return MemberwiseClone() as SQLInstanceAdd;
        }
    }
}
