/*
 * Checks that SqlParser.Parse cuts a script into batches only at separator lines.
 */
using System.Linq;
using Melretro.CoreServices.Repository.SqlServer;
using Xunit;

namespace Melretro.Tests
{
    public class SqlParserTests
    {
        [Fact]
        public void RepositoryScriptsSplitOnGoLinesOnly()
        {
            // Lowercase go with a trailing comment and GO after a block comment both act as
            // separators, while GOTO stays in a batch.
            var batches = SqlParser.Parse("CREATE TABLE t (a int)\r\nGO\r\ngo -- done\r\nGOTO x\r\n/* c */ GO\r\nSELECT 1", "GO");

            Assert.Equal(new[] { "CREATE TABLE t (a int)\r\n", "GOTO x\r\n", "SELECT 1" }, batches.Select(b => b.ToString()));
        }
    }
}
