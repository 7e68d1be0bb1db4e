namespace Melretro.SQLelements.Core.Enums
{
    using System.ComponentModel;

    /// <summary>
    /// This equates to the type of the database file
    /// </summary>
    public enum DatabaseFileType
    {
        /// <summary>
        /// File is a Data file
        /// Maximum file size for a database is 32 terabytes (TB). 
        /// Primary data file for user-defined file groups has a fixed filename extension of.mdf and secondary data file has a fixed filename extension of .ndf. 
        /// These extensions are only used by convention.
        /// </summary>
        [Description("Data")]
        Row = 0,

        /// <summary>
        /// File is a Log file
        /// Log files cannot be a part of file groups. 
        /// Log file has a fixed filename extension of .ldf.
        /// </summary>
        [Description("Log")]
        Log = 1,

        /// <summary>
        /// File is a Filestream file
        /// </summary>
        [Description("File Stream")]
        FileStream = 2,

        /// <summary>
        /// Obsolete in 2005 and 2008
        /// </summary>
        [Description("Identified for informational purposes only. Not supported. Future compatibility is not guaranteed")]
        NotSupported = 3,

        /// <summary>
        /// Full-text catalog in <= SQL2005 or Full-text index in >= SQL2008
        /// Last column is fulltextcatalogid in <= SQL2005
        /// </summary>
        [Description("Full-text")]
        FullText = 4,
    }
}
