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
        Delete,

        // Names CoreServices' DataSyncHelper sends, with the numbers of Update and Delete:
        Upsert = Update, // a user was created or changed; the notification carries the whole user to store
        Deleted = Delete // a user was deleted; the notification carries its id only
    }
}
