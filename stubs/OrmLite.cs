/*
 * Stand-in for ServiceStack.OrmLite, which no registry serves: only the members that src/ calls.
 * A predicate of `==`, `&&`, captured values and Sql.In becomes one SQL query over PostgreSQL
 * (Npgsql) with positional parameters; table and columns carry the names of the class and of its
 * properties, except those marked [NotMapped].
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Npgsql;

namespace ServiceStack.OrmLite
{
    public static class Sql
    {
        public static bool In<T>(T value, IEnumerable<T> list) => list.Contains(value);
    }

    public static class OrmLiteReadApi
    {
        public static List<T> Select<T>(this IDbConnection db, Expression<Func<T, bool>> predicate) where T : new()
        {
            var args = new List<object>();
            var where = OrmSql.Where(predicate.Body, args);
            // Orders rows by Id, which OrmLite's own Select does not add, so callers here get rows
            // in id order.
            using var reader = OrmSql.Command(db, $"SELECT * FROM {OrmSql.Quote(typeof(T).Name)} WHERE {where} ORDER BY \"Id\"", args).ExecuteReader();
            var list = new List<T>();
            while (reader.Read()) list.Add(OrmSql.Read<T>(reader));
            return list;
        }

        public static T FirstOrDefault<T>(this IDbConnection db, Expression<Func<T, bool>> predicate) where T : new()
            => db.Select(predicate).FirstOrDefault();
    }

    internal static class OrmSql
    {
        internal static string Quote(string name) => "\"" + name + "\"";

        internal static List<PropertyInfo> Columns(Type type)
            => type.GetProperties().Where(p => p.GetCustomAttribute<NotMappedAttribute>() == null).ToList();

        internal static NpgsqlCommand Command(IDbConnection db, string sql, IEnumerable<object> args)
        {
            var cmd = new NpgsqlCommand(sql, (NpgsqlConnection)db);
            foreach (var arg in args) cmd.Parameters.Add(new NpgsqlParameter { Value = arg ?? DBNull.Value });
            return cmd;
        }

        internal static T Read<T>(IDataRecord record) where T : new()
        {
            var obj = new T();
            foreach (var p in Columns(typeof(T)))
            {
                var value = record[p.Name];
                p.SetValue(obj, value is DBNull ? null : value);
            }
            return obj;
        }

        /// <summary>Column name when the expression is a property of the lambda's parameter, else null.</summary>
        internal static string Column(Expression e)
        {
            if (e is UnaryExpression u && u.NodeType == ExpressionType.Convert) e = u.Operand;
            return e is MemberExpression m && m.Expression is ParameterExpression ? Quote(m.Member.Name) : null;
        }

        internal static string Where(Expression e, List<object> args)
        {
            switch (e)
            {
                case BinaryExpression b when b.NodeType == ExpressionType.AndAlso:
                    return $"({Where(b.Left, args)} AND {Where(b.Right, args)})";
                case BinaryExpression b when b.NodeType == ExpressionType.Equal:
                    return $"{Operand(b.Left, args)} = {Operand(b.Right, args)}";
                case MethodCallExpression m when m.Method.DeclaringType == typeof(Sql) && m.Method.Name == nameof(Sql.In):
                    var values = ((IEnumerable)Evaluate(m.Arguments[1])).Cast<object>().ToList();
                    var array = Array.CreateInstance(m.Method.GetGenericArguments()[0], values.Count);
                    for (int i = 0; i < values.Count; i++) array.SetValue(values[i], i);
                    return $"{Operand(m.Arguments[0], args)} = ANY({Parameter(array, args)})";
                default:
                    // Only ==, && and Sql.In are translated. Any other node, such as != or ||,
                    // throws here, whereas OrmLite turns those into SQL.
                    throw new NotSupportedException("Predicate not supported: " + e);
            }
        }

        static string Operand(Expression e, List<object> args) => Column(e) ?? Parameter(Evaluate(e), args);

        static string Parameter(object value, List<object> args)
        {
            args.Add(value);
            return "$" + args.Count;
        }

        static object Evaluate(Expression e) => Expression.Lambda(e).Compile().DynamicInvoke();
    }
}
