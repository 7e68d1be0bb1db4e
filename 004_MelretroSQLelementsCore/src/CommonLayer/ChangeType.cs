using System.Runtime.Serialization;

namespace Melretro.SQLelements.Core.CommonLayer
{
    /// <summary>
    /// Namespace and Name form the serialized contract. Changing them breaks peers using the old
    /// contract.
    /// </summary>
    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer", Name = "ChangeType")]
    public enum ChangeType
    {
        Add = 0,
        Update,
        Delete
    }
}
