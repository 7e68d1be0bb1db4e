// Part of a stand-in for SQL Server, used because no SQL Server can run on this machine.
// The syntax tree of the T-SQL subset the stand-in runs.
using System.Collections.Generic;

namespace SqlServerStandIn
{
    /// <summary>A possibly qualified object name: [server.][database.][schema.]name.</summary>
    sealed class ObjectName
    {
        public string Database, Schema, Name;
        public bool IsTemp => Name.StartsWith("#");
        public override string ToString() => (Database != null ? Database + "." : "") + (Schema != null ? Schema + "." : Database != null ? "." : "") + Name;
    }

    // ---------------- expressions ----------------
    abstract class Expr { public int Line; }
    sealed class Literal : Expr { public object Value; public SqlType Type; }
    sealed class VarRef : Expr { public string Name; }
    sealed class GlobalVar : Expr { public string Name; }
    sealed class ColumnRef : Expr { public List<string> Parts; public string Column => Parts[Parts.Count - 1]; }
    sealed class Star : Expr { public List<string> Qualifier; }
    sealed class Unary : Expr { public string Op; public Expr Operand; }
    sealed class Binary : Expr { public string Op; public Expr Left, Right; }
    sealed class IsNullExpr : Expr { public Expr Operand; public bool Not; }
    sealed class LikeExpr : Expr { public Expr Operand, Pattern, Escape; public bool Not; }
    sealed class BetweenExpr : Expr { public Expr Operand, Low, High; public bool Not; }
    sealed class InExpr : Expr { public Expr Operand; public List<Expr> List; public SelectStmt Query; public bool Not; }
    sealed class ExistsExpr : Expr { public SelectStmt Query; }
    sealed class SubqueryExpr : Expr { public SelectStmt Query; }
    sealed class CaseExpr : Expr { public Expr Operand; public List<(Expr When, Expr Then)> Whens = new List<(Expr, Expr)>(); public Expr Else; }
    sealed class CastExpr : Expr { public Expr Operand; public SqlType Type; public Expr Style; public bool Try; }
    sealed class FuncCall : Expr
    {
        public ObjectName Name; public List<Expr> Args = new List<Expr>(); public bool Distinct, StarArg;
        public OverClause Over; public string DatePart;   // DATEADD(day, ...) first argument
    }
    sealed class OverClause { public List<Expr> PartitionBy = new List<Expr>(); public List<OrderItem> OrderBy = new List<OrderItem>(); }
    sealed class MethodCall : Expr { public Expr Target; public string Method; public List<Expr> Args = new List<Expr>(); }

    // ---------------- queries ----------------
    sealed class OrderItem { public Expr Expr; public bool Desc; }
    sealed class SelectItem { public Expr Expr; public string Alias; public string AssignVar; public string AssignOp; }

    abstract class QueryExpr { }
    sealed class QuerySpec : QueryExpr
    {
        public bool Distinct; public Expr Top; public bool TopPercent;
        public List<SelectItem> Items = new List<SelectItem>();
        public List<TableSource> From = new List<TableSource>();
        public Expr Where; public List<Expr> GroupBy = new List<Expr>(); public Expr Having;
    }
    sealed class SetOpQuery : QueryExpr { public QueryExpr Left, Right; public string Op; public bool All; }

    sealed class Cte { public string Name; public List<string> Columns; public SelectStmt Query; }
    sealed class ForXml { public string Mode; public string ElementName; public string Root; public bool Type; public bool Elements; }

    abstract class Stmt { public int Line; }

    sealed class SelectStmt : Stmt
    {
        public List<Cte> With = new List<Cte>();
        public QueryExpr Query;
        public List<OrderItem> OrderBy = new List<OrderItem>();
        public Expr Offset, Fetch;
        public ObjectName Into;
        public ForXml ForXml;
    }

    abstract class TableSource { public string Alias; }
    sealed class TableRef : TableSource { public ObjectName Name; }
    sealed class DerivedTable : TableSource { public SelectStmt Query; public List<string> ColumnAliases; }
    sealed class ValuesTable : TableSource { public List<List<Expr>> Rows; public List<string> ColumnAliases; }
    sealed class FuncTable : TableSource { public FuncCall Call; }
    sealed class NodesTable : TableSource { public Expr Xml; public string XPath; public string ColumnName; }
    sealed class JoinSource : TableSource { public TableSource Left, Right; public string Kind; public Expr On; }  // INNER LEFT RIGHT FULL CROSS, CROSSAPPLY, OUTERAPPLY

    // ---------------- data modification ----------------
    sealed class OutputClause { public List<SelectItem> Items = new List<SelectItem>(); public ObjectName Into; public List<string> IntoColumns; }

    sealed class InsertStmt : Stmt
    {
        public List<Cte> With = new List<Cte>();
        public ObjectName Target; public List<string> Columns;
        public List<List<Expr>> Values; public SelectStmt Select; public ExecStmt Exec; public bool DefaultValues;
        public OutputClause Output; public Expr Top;
    }
    sealed class SetClause { public ColumnRef Column; public string Var; public string Op; public Expr Value; }
    sealed class UpdateStmt : Stmt
    {
        public List<Cte> With = new List<Cte>();
        public ObjectName Target; public Expr Top;
        public List<SetClause> Sets = new List<SetClause>();
        public List<TableSource> From = new List<TableSource>(); public Expr Where; public OutputClause Output;
    }
    sealed class DeleteStmt : Stmt
    {
        public List<Cte> With = new List<Cte>();
        public ObjectName Target; public Expr Top;
        public List<TableSource> From = new List<TableSource>(); public Expr Where; public OutputClause Output;
    }
    sealed class MergeWhen { public string Match; public Expr And; public string Action; public List<SetClause> Sets; public List<string> Columns; public List<Expr> Values; }
    sealed class MergeStmt : Stmt
    {
        public List<Cte> With = new List<Cte>();
        public ObjectName Target; public string TargetAlias; public TableSource Source; public Expr On;
        public List<MergeWhen> Whens = new List<MergeWhen>(); public OutputClause Output;
    }
    sealed class TruncateStmt : Stmt { public ObjectName Table; }

    // ---------------- procedural ----------------
    sealed class VarDecl { public string Name; public SqlType Type; public Expr Init; public TableDef Table; }
    sealed class DeclareStmt : Stmt { public List<VarDecl> Vars = new List<VarDecl>(); }
    sealed class SetVarStmt : Stmt { public string Name; public string Op; public Expr Value; }
    sealed class SetOptionStmt : Stmt { public List<string> Words = new List<string>(); public string Value; public ObjectName Table; }
    sealed class BlockStmt : Stmt { public List<Stmt> Body = new List<Stmt>(); }
    sealed class IfStmt : Stmt { public Expr Cond; public Stmt Then, Else; }
    sealed class WhileStmt : Stmt { public Expr Cond; public Stmt Body; }
    sealed class BreakStmt : Stmt { }
    sealed class ContinueStmt : Stmt { }
    sealed class ReturnStmt : Stmt { public Expr Value; }
    sealed class TryCatchStmt : Stmt { public BlockStmt Try, Catch; }
    sealed class TranStmt : Stmt { public string Action; public string Name; }   // BEGIN COMMIT ROLLBACK SAVE
    sealed class RaiserrorStmt : Stmt { public Expr Message, Severity, State; public List<Expr> Args = new List<Expr>(); public List<string> Options = new List<string>(); }
    sealed class ThrowStmt : Stmt { public Expr Number, Message, State; }
    sealed class PrintStmt : Stmt { public Expr Value; }
    sealed class ExecArg { public string Name; public Expr Value; public bool Output; public bool Default; }
    sealed class ExecStmt : Stmt { public ObjectName Proc; public string ProcVar; public List<ExecArg> Args = new List<ExecArg>(); public string ReturnVar; public Expr DynamicSql; }
    sealed class UseStmt : Stmt { public string Database; }
    sealed class WaitforStmt : Stmt { public bool Delay; public Expr Time; }
    sealed class KillStmt : Stmt { public Expr Spid; }
    sealed class GrantStmt : Stmt { public string Action; public List<string> Permissions; public ObjectName On; public List<string> Principals; }

    // ---------------- DDL ----------------
    sealed class ColumnDef
    {
        public string Name; public SqlType Type; public bool Nullable = true; public bool NullSpecified;
        public bool Identity; public long Seed = 1, Increment = 1;
        public Expr Default; public string DefaultName; public string DefaultText;
        public Expr Computed; public string ComputedText;
        public bool RowGuidCol;
    }
    sealed class ConstraintDef
    {
        public string Name; public string Kind;  // PK UQ FK CK DF
        public List<string> Columns = new List<string>();
        public ObjectName RefTable; public List<string> RefColumns = new List<string>();
        public string OnDelete = "NO ACTION", OnUpdate = "NO ACTION";
        public Expr Check; public string CheckText; public bool Clustered;
        public Expr Default; public string DefaultText; public string DefaultColumn;
    }
    sealed class TableDef { public List<ColumnDef> Columns = new List<ColumnDef>(); public List<ConstraintDef> Constraints = new List<ConstraintDef>(); }

    sealed class CreateTableStmt : Stmt { public ObjectName Name; public TableDef Def; }
    sealed class AlterTableStmt : Stmt
    {
        public ObjectName Table; public string Action;   // ADD, DROPCOLUMN, DROPCONSTRAINT, ALTERCOLUMN, CHECK, NOCHECK
        public List<ColumnDef> Columns = new List<ColumnDef>(); public List<ConstraintDef> Constraints = new List<ConstraintDef>();
        public List<string> Names = new List<string>(); public bool IfExists;
    }
    sealed class CreateIndexStmt : Stmt { public string Name; public ObjectName Table; public bool Unique, Clustered; public List<OrderItem> Columns = new List<OrderItem>(); public List<string> Include = new List<string>(); public Expr Where; public string WhereText; }
    sealed class DropStmt : Stmt { public string Kind; public List<ObjectName> Names = new List<ObjectName>(); public bool IfExists; public ObjectName OnTable; }
    sealed class ParamDef { public string Name; public SqlType Type; public Expr Default; public bool Output; public bool ReadOnly; public string TableType; }
    sealed class CreateRoutineStmt : Stmt
    {
        public string Kind;            // PROCEDURE FUNCTION VIEW TRIGGER
        public bool Alter, OrAlter;
        public ObjectName Name; public List<ParamDef> Params = new List<ParamDef>();
        public Stmt Body;              // procedures, scalar and multi-statement functions, triggers
        public SqlType Returns; public string ReturnTableVar; public TableDef ReturnTable; public SelectStmt InlineQuery;  // functions and views
        public List<string> ViewColumns;
        public ObjectName TriggerTable; public List<string> TriggerEvents; public bool InsteadOf;
        public string Text;
    }
    sealed class CreateSchemaStmt : Stmt { public string Name; public string Owner; }
    sealed class CreateDatabaseStmt : Stmt { public string Name; }
    sealed class AlterDatabaseStmt : Stmt { public string Name; public List<string> Words = new List<string>(); }
    sealed class LoginStmt : Stmt { public string Action; public string Name; public string Password; public bool Disable, Enable; public string DefaultDatabase; public List<string> Words = new List<string>(); }
    sealed class ServerRoleStmt : Stmt { public string Role; public string Member; public bool Add; }
    sealed class DbccStmt : Stmt { public string Command; public List<Expr> Args = new List<Expr>(); public List<string> Options = new List<string>(); }
    sealed class ReconfigureStmt : Stmt { }
    sealed class BackupStmt : Stmt { public bool Log; public Expr Database, Disk; public List<string> Options = new List<string>(); }
}
