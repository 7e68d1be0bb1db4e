namespace Melretro.SQLelements.Core.Repository.Types
{
    /// <summary>
    /// The type of a database file, as sys.master_files.type and the repository store it.
    /// </summary>
    internal static class SqlFileType
    {
        public const int Data = 0;
        public const int Log = 1;
    }
}
