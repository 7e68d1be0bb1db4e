// Part of a stand-in for SQL Server, used because no SQL Server can run on this machine.
// SQL Server's OLE Automation procedures (sp_OACreate, sp_OAMethod, sp_OAGetProperty, sp_OADestroy, sp_OAGetErrorInfo)
// over the automation objects this machine has: WMI's scripting objects (Wmi.cs). As in SQL Server they need the
// 'Ole Automation Procedures' option and a sysadmin login, return the HRESULT, and their objects live until the batch ends.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SqlServerStandIn
{
    /// <summary>A failed call on an automation object: its HRESULT, source and description.</summary>
    sealed class OleException : Exception
    {
        public OleException(uint hr, string source, string description) : base(description)
        {
            HResult = unchecked((int)hr);
            Source = source;
        }
    }

    /// <summary>An automation object: what IDispatch::Invoke does for a property or method name.</summary>
    abstract class OleObject
    {
        public abstract object Invoke(string name, object[] args);

        protected static OleException UnknownName() => new OleException(0x80020006, "ODSOLE Extended Procedure", "Unknown name.");
    }

    sealed partial class Session
    {
        readonly Dictionary<int, OleObject> oleObjects = new Dictionary<int, OleObject>();
        int nextOleToken = 16711422;
        OleException oleError;

        int OleAutomation(string proc, List<Arg> args)
        {
            if (!ConfigurationInUse(16388))
                throw new TsqlException(15281, 16, 1, $"SQL Server blocked access to procedure 'sys.{proc}' of component 'Ole Automation Procedures' because this component is turned off as part of the security configuration for this server. " +
                    "A system administrator can enable the use of 'Ole Automation Procedures' by using sp_configure. For more information about enabling 'Ole Automation Procedures', search for 'Ole Automation Procedures' in SQL Server Books Online.");
            if (!Login.Sysadmin)
                throw new TsqlException(229, 14, 5, $"The EXECUTE permission was denied on the object '{proc}', database 'mssqlsystemresource', schema 'sys'.");
            try
            {
                switch (proc)
                {
                    case "sp_oacreate":
                    {
                        string progId = Text(args, 0);
                        int context = args.Count > 2 && args[2].Value != null ? (int)Values.ToDecimal(args[2].Value) : 5;
                        if (context != 1 && context != 4 && context != 5) throw new OleException(0x80070057, "ODSOLE Extended Procedure", "The parameter is incorrect.");
                        if (!"WbemScripting.SWbemLocator".Equals(progId, StringComparison.OrdinalIgnoreCase) && !"{76A64158-CB41-11D1-8B02-00600806D9B6}".Equals(progId, StringComparison.OrdinalIgnoreCase))
                            throw new OleException(0x800401F3, "ODSOLE Extended Procedure", "Invalid class string");
                        SetResult(args, 1, new SWbemLocator(Server));
                        return 0;
                    }
                    case "sp_oadestroy":
                        OleTarget(args);
                        oleObjects.Remove((int)Values.ToDecimal(args[0].Value));
                        return 0;
                    case "sp_oamethod": case "sp_oagetproperty":
                    {
                        var result = OleTarget(args).Invoke(Text(args, 1), args.Skip(3).Select(a => a.Value).ToArray());
                        if (args.Count > 2 && args[2].Output) SetResult(args, 2, result);
                        else if (proc == "sp_oagetproperty" && !(result is OleObject))
                        {
                            // without an output variable the value goes to the client: an array as one row, one column per element
                            var row = result is Array a ? a.Cast<object>().ToArray() : new[] { result };
                            SendRows(row.Select(v => new ResultColumn("", v == null ? SqlType.NVarChar(4000) : SqlType.OfValue(v))).ToList(), new List<object[]> { row });
                            Out.Done(Frame.InProc, Output.CmdSelect, null);
                        }
                        return 0;
                    }
                    default:   // sp_oageterrorinfo [token] [, source OUT] [, description OUT] [, helpfile OUT] [, helpid OUT]
                        SetResult(args, 1, oleError?.Source);
                        SetResult(args, 2, oleError?.Message);
                        SetResult(args, 3, null);
                        SetResult(args, 4, null);
                        return 0;
                }
            }
            catch (OleException e)
            {
                oleError = e;
                return e.HResult;
            }
        }

        OleObject OleTarget(List<Arg> args)
        {
            if (args.Count > 0 && args[0].Value != null && oleObjects.TryGetValue((int)Values.ToDecimal(args[0].Value), out var o)) return o;
            throw new OleException(0x80070006, "ODSOLE Extended Procedure", "The handle is invalid.");
        }

        /// <summary>Sets an OUTPUT argument: an object becomes a new token, an array NULL (SQL Server passes arrays only as result sets).</summary>
        void SetResult(List<Arg> args, int i, object value)
        {
            if (i >= args.Count || !args[i].Output) return;
            if (value is OleObject o)
            {
                oleObjects[++nextOleToken] = o;
                value = nextOleToken;
            }
            args[i].Result = value is Array ? null : value;
            args[i].HasResult = true;
        }
    }
}
