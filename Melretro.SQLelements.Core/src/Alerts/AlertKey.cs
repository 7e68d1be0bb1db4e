/*
 * Identifies what an alert is about by up to four optional parts: instance, database, resource id
 * and resource type. Equality compares all four parts. The hash comes from a cached string form in
 * which missing parts show as *, so equal keys hash alike. CreateGroupKey trims a key to a coarser
 * level for grouping.
 */
using System;

namespace Melretro.SQLelements.Core.Alerts
{
    [Serializable]
    public class AlertKey
    {
        private int? _instanceID;
        private int? _databaseID;
        private int? _resourceID;
        private string _resourceType;

        /// <summary>
        /// Cache for ToString. It is excluded from serialization, so a deserialized key rebuilds it
        /// on first use.
        /// </summary>
        [NonSerialized]
        private string _stringrep;

        internal AlertKey(int instanceId)
        {
            _instanceID = instanceId;
        }

        internal AlertKey(int instanceId, int databaseId)
            : this(instanceId)
        {
            _databaseID = databaseId;
        }

        internal AlertKey(int instanceId, int resourceId, string resourceType)
            : this(instanceId)
        {
            _resourceID = resourceId;
            _resourceType = resourceType;
        }

        internal AlertKey(int instanceId, int databaseId, int resourceId, string resourceType)
            : this(instanceId, databaseId)
        {
            _resourceID = resourceId;
            _resourceType = resourceType;
        }

        /// <summary>
        /// Unlike the other constructors, this one accepts null for every part; CreateGroupKey uses
        /// it to build a key with no instance.
        /// </summary>
        internal AlertKey(int? instanceId, int? databaseId, int? resourceId, string resourceType)
        {
            _instanceID = instanceId;
            _databaseID = databaseId;
            _resourceID = resourceId;
            _resourceType = resourceType;
        }

        public int? InstanceId
        {
            get
            {
                return _instanceID;
            }
        }

        public int? DatabaseId
        {
            get
            {
                return _databaseID;
            }
        }

        public int? ResourceId
        {
            get
            {
                return _resourceID;
            }
        }

        public string ResourceType
        {
            get
            {
                return _resourceType;
            }
        }

        /// <summary>
        /// Built once and reused, which works because the fields have no setters. For example,
        /// instance 5 with database 12 gives "|5|12|*|*|".
        /// </summary>
        public override string ToString()
        {
            if (_stringrep == null)
            {
                _stringrep = String.Format("|{0}|{1}|{2}|{3}|", (object)_instanceID ?? "*", (object)_databaseID ?? "*", (object)_resourceID ?? "*", _resourceType ?? "*");
            }
            return _stringrep;
        }

        /// <summary>
        /// Resource types are compared with string ==, which is ordinal and case-sensitive.
        /// </summary>
        public override bool Equals(object obj)
        {
            AlertKey other = obj as AlertKey;
            if (other == null)
            {
                return false;
            }
            return (_instanceID == other._instanceID) &&
                    (_databaseID == other._databaseID) &&
                    (_resourceID == other._resourceID) &&
                    (_resourceType == other._resourceType);
        }

        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }

        /// <summary>
        /// Level 1 keeps only the instance, or, when there is no instance, the resource id and
        /// type. Level 2 keeps instance and database, or instance and resource when there is no
        /// database. Any other level, or missing parts, throws ArgumentOutOfRangeException. For
        /// example, key (3, 7, resource 9, "Volume") gives |3|*|*|*| at level 1 and |3|7|*|*| at
        /// level 2, dropping the resource.
        /// </summary>
        public AlertKey CreateGroupKey(int levels)
        {
            switch (levels)
            {
                case 1:
                    if (InstanceId != null)
                    {
                        return new AlertKey(InstanceId.Value);
                    }
                    else if (ResourceId != null)
                    {
                        return new AlertKey(null, null, ResourceId.Value, ResourceType);
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException("not able to create level 1 alert key");
                    }
                case 2:
                    if (InstanceId != null)
                    {
                        if (DatabaseId != null)
                        {
                            return new AlertKey(InstanceId.Value, DatabaseId.Value);
                        }
                    }
                    if (InstanceId != null)
                    {
                        if (ResourceId != null)
                        {
                            return new AlertKey(InstanceId.Value, ResourceId.Value, ResourceType);
                        }
                    }
                    throw new ArgumentOutOfRangeException("not able to create level 2 alert key");
                default:
                    throw new ArgumentOutOfRangeException("not able to create alert key");
            }
        }
    }
}
