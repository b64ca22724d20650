// Stand-in for the host platform's SQL builder (Unibase.Data.*): builds PostgreSQL text with every
// value as a parameter. Only what the plug-in calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unibase.Data.Expressions;

namespace Unibase.Data
{
    public class Parameter
    {
        public Parameter(string name, object value) { Name = name; Value = value; }
        public string Name { get; set; }
        public object Value { get; set; }
    }

    public interface IDbContext { }
}

namespace Unibase.Data.Enums
{
    public enum SortOrder { Ascending, Descending }
    public enum InstructionType { Text, StoredProcedure }
}

namespace Unibase.Data.Sorting
{
    public class Sort
    {
        public Sort(string column, Unibase.Data.Enums.SortOrder order) { Column = column; Order = order; }
        public string Column { get; }
        public Unibase.Data.Enums.SortOrder Order { get; }
    }

    public class SortList : List<Sort>
    {
        public string ToSql() => string.Join(", ", this.Select(s => s.Column + (s.Order == Unibase.Data.Enums.SortOrder.Descending ? " desc" : "")));
    }
}

namespace Unibase.Data.Sql
{
    /// <summary>Collects the parameters while a statement is written.</summary>
    public class SqlContext
    {
        public List<Parameter> Parameters { get; } = new List<Parameter>();

        public string Add(object value)
        {
            var name = "p" + Parameters.Count;
            Parameters.Add(new Parameter(name, value));
            return "@" + name;
        }
    }

    public class SqlDialect
    {
        public static SqlDialect Default() => new SqlDialect();
    }

    public class SqlExpression
    {
        internal Exp Exp;
    }

    public interface IDmlQuery
    {
        string Render(SqlContext ctx);
    }

    public class SelectCommand
    {
        public virtual string Render(SqlContext ctx) => "";
        public List<Parameter> GetParameters(SqlDialect dialect = null) { var c = new SqlContext(); Render(c); return c.Parameters; }
        public override string ToString() => Render(new SqlContext());
    }

    public class Select : SelectCommand
    {
        private readonly List<string> _from = new List<string>();
        private readonly List<string> _columns = new List<string>();
        private readonly List<(string Kind, string Table, Exp On)> _joins = new List<(string, string, Exp)>();
        private readonly List<string> _groupBy = new List<string>();
        private readonly List<string> _orderBy = new List<string>();
        private Exp _where;
        private int _top;

        public Select() { }
        public Select(string table) { _from.Add(table); }

        public Select From(string table) { _from.Add(table); return this; }
        public Select From(string[] tables) { _from.AddRange(tables); return this; }
        public Select Columns(params string[] columns) { _columns.AddRange(columns); return this; }
        public Select AllColumns() { _columns.Add("*"); return this; }
        public Select InnerJoin(string table, Exp on) { _joins.Add(("inner join", table, on)); return this; }
        public Select LeftOuterJoin(string table, Exp on) { _joins.Add(("left outer join", table, on)); return this; }
        public Select Where(Exp exp) { _where = _where & exp; return this; }
        public Select Where(SqlExpression exp) => Where(exp.Exp);
        public Select Where(string column, object value) => Where(Exp.Eq(column, value));
        public Select GroupBy(params string[] columns) { _groupBy.AddRange(columns); return this; }
        /// <summary>Orders by the column, descending when <paramref name="descending"/> is true.</summary>
        public Select OrderBy(string column, bool descending) { _orderBy.Add(column + (descending ? " desc" : "")); return this; }
        public Select Top(int count) { _top = count; return this; }

        public override string Render(SqlContext ctx)
        {
            var sql = "select " + (_columns.Count == 0 ? "*" : string.Join(", ", _columns)) + " from " + string.Join(", ", _from);
            foreach (var join in _joins)
                sql += " " + join.Kind + " " + join.Table + " on " + join.On.Render(ctx);
            if (_where != null)
                sql += " where " + _where.Render(ctx);
            if (_groupBy.Count > 0)
                sql += " group by " + string.Join(", ", _groupBy);
            if (_orderBy.Count > 0)
                sql += " order by " + string.Join(", ", _orderBy);
            if (_top > 0)
                sql += " limit " + _top;
            return sql;
        }
    }

    public class Update : IDmlQuery
    {
        private readonly string _table;
        private readonly List<KeyValuePair<string, object>> _values = new List<KeyValuePair<string, object>>();
        private Exp _where;

        public Update(string table) { _table = table; }
        public Update Value(string column, object value) { _values.Add(new KeyValuePair<string, object>(column, value)); return this; }
        public Update Values(Dictionary<string, object> values) { foreach (var v in values) Value(v.Key, v.Value); return this; }
        public Update Where(Exp exp) { _where = _where & exp; return this; }

        public string Render(SqlContext ctx)
        {
            // SET takes bare column names; an alias or table qualifier before them is dropped.
            var sets = _values.Select(v => v.Key.Substring(v.Key.LastIndexOf('.') + 1) + " = " + ctx.Add(v.Value));
            var sql = "update " + _table + " set " + string.Join(", ", sets);
            if (_where != null)
                sql += " where " + _where.Render(ctx);
            return sql;
        }

        public override string ToString() => Render(new SqlContext());
    }
}

namespace Unibase.Data.Expressions
{
    using Unibase.Data.Sql;

    /// <summary>A WHERE predicate; null stands for "no filter" in &amp;.</summary>
    public class Exp
    {
        private readonly Func<SqlContext, string> _render;
        private Exp(Func<SqlContext, string> render) { _render = render; }
        public string Render(SqlContext ctx) => _render(ctx);

        private static Exp Compare(string column, string op, object value) =>
            value == null ? new Exp(c => column + (op == "=" ? " is null" : " is not null")) : new Exp(c => column + " " + op + " " + c.Add(value));

        public static Exp Eq(string column, object value) => Compare(column, "=", value);
        public static Exp Eq(string column, object value, string parameterName) => Compare(column, "=", value);
        public static Exp Ge(string column, object value) => Compare(column, ">=", value);
        public static Exp Le(string column, object value) => Compare(column, "<=", value);
        public static Exp Like(string column, string value) => new Exp(c => column + " ilike " + c.Add("%" + value + "%"));
        public static Exp Between(string column, object from, object to) => new Exp(c => column + " between " + c.Add(from) + " and " + c.Add(to));
        public static Exp EqColumns(string left, string right) => new Exp(c => left + " = " + right);
        public static Exp LtColumns(string left, string right) => new Exp(c => left + " < " + right);
        public static Exp LeC(string left, string right) => new Exp(c => left + " <= " + right);
        public static Exp In(string column, IEnumerable values)
        {
            var list = values.Cast<object>().ToList();
            return new Exp(c => list.Count == 0 ? "false" : column + " in (" + string.Join(", ", list.Select(c.Add)) + ")");
        }
        public static Exp In(string column, Select select) => new Exp(c => column + " in (" + select.Render(c) + ")");
        public static Exp InQuery(string column, Select select) => In(column, select);
        public static Exp And(Exp left, Exp right) => left & right;
        public static Exp Or(Exp left, Exp right) => left == null ? right : right == null ? left : new Exp(c => "(" + left.Render(c) + " or " + right.Render(c) + ")");

        public static Exp operator &(Exp left, Exp right) =>
            left is null ? right : right is null ? left : new Exp(c => "(" + left.Render(c) + " and " + right.Render(c) + ")");
        public static Exp operator |(Exp left, Exp right) => Or(left, right);
        public static Exp operator !(Exp exp) => new Exp(c => "not (" + exp.Render(c) + ")");
        public static explicit operator SqlExpression(Exp exp) => new SqlExpression { Exp = exp };
    }
}
