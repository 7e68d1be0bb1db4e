/*
 * Flags a tempdb whose data files do not all have the same page count. Evaluate walks the data
 * files, remembers the first nonzero page count and stops at the first data file that differs. The
 * out value is 1 when the sizes match and 0 otherwise. A mismatch gets the highest severity the
 * metadata supports.
 */
using System;

using TracerX;

using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Core.Interfaces;
using Melretro.SQLelements.Core.Repository;
using Melretro.SQLelements.Core.Repository.Data;
using Melretro.SQLelements.Core.Services;
using Melretro.SQLelements.Core.Services.Jobs;
using Melretro.SQLelements.Core.Services.Collectors.SQL;
using Melretro.SQLelements.Core.Repository.Types;

namespace Melretro.SQLelements.Core.Alerts
{
    internal class TempdbFileSizeAlertDefinition : DatabaseAlertDefinition
    {
        internal override Severity Evaluate(Instance instance, int database_id, IDatabase database, out double? value)
        {
            if (!_metadata.Enabled)
            {
                value = null;
                return Severity.OK;
            }
            Boolean b = true;
            long pagecount = 0;
            // Any other database type skips the loop and counts as matching, so it returns OK.
            DatabaseFiles_Database f = database as DatabaseFiles_Database;
            if (f != null)
            {
                foreach (DatabaseFiles_File file in f.Files)
                {
                    if (file.Type == SqlFileType.Data)
                    {
                        // A zero page count leaves the file counted as not yet seen. So 0, 128,
                        // 128 compare equal, while 128, 256 sets b false and ends the loop.
                        if (pagecount == 0)
                            pagecount = file.PageCount;
                        else
                        {
                            if (pagecount != file.PageCount)
                            {
                                b = false;
                                break;
                            }
                        }
                    }
                }
            }
            value = b? 1: 0;
            if (b) 
                return Severity.OK;
            // With no threshold involved, severity depends only on metadata support, most severe
            // first; if none is supported, a mismatch still returns OK.
            if (_metadata.IsCriticalSupported)
                return Severity.Critical;
            if (_metadata.IsWarningSupported)
                return Severity.Warning;
            if (_metadata.IsInformationalSupported)
                return Severity.Informational;
            return Severity.OK;
        }
    }
}
