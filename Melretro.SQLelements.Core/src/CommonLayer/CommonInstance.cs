/*
 * Holds an instance as just its integer id and name, with a list type that can start empty or copy
 * any sequence of instances. Both use default data contract names, and CreateInstanceResult nests
 * a CommonInstance as its Instance member.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using TracerX;

using Melretro.SQLelements.Common;
using Melretro.SQLelements.Core.DataLayer;

namespace Melretro.SQLelements.Core.CommonLayer
{
    [CollectionDataContract]
    public class CommonInstanceCollection : List<CommonInstance>
    {
        public CommonInstanceCollection()
            : base()
        {
        }

        public CommonInstanceCollection(IEnumerable<CommonInstance> instances)
            : base(instances)
        {
        }
    }

    [DataContract]
    public class CommonInstance
    {
        #region Properties
        
        [DataMember]
        public Int32 Id { get; set; }

        [DataMember]
        public String Name { get; set; }

        #endregion

        #region Constructors

        public CommonInstance()
        {
        }

        #endregion
    }
}
