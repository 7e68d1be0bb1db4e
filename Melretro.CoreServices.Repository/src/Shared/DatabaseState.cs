/*
 * Holds one database row read from a SqlDataReader, copying its name, numeric state and state
 * description once in the constructor.
 */
using System.Data.SqlClient;
using Melretro.SQLelements.Common.Extensions;

namespace Melretro.SQLelements.Common.Helpers
{
    public class DatabaseState
    {
        public string Name { get; private set; }
        public int State { get; private set; }
        public string StateDescription { get; private set; }

        public bool Online
        {
            get
            {
                // Only state code 0 counts as online; every other value reads false.
                return 0 == State;
            }
        }

        public DatabaseState(SqlDataReader r)
        {
            Name = r.ReadColumn<string>("name");
            State = r.ReadColumn<int>("state");
            StateDescription = r.ReadColumn<string>("state_desc");
        }
    }
}
