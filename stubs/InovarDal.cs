/*
 * Stand-in for the maker's InovarDal assembly, which no registry serves: the connection factory,
 * the audit Save, UpdateOnly, the request entities and the attachment store, over PostgreSQL
 * (tables in stubs/schema.sql). The connection string is the setting PJF_DB, by default a server
 * on this machine.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using Npgsql;
using ServiceStack.OrmLite;

namespace InovarDal
{
    public class IdentDataConnection
    {
        public static readonly IdentDataConnection DBFactory = new IdentDataConnection();

        public static string ConnectionString =>
            Environment.GetEnvironmentVariable("PJF_DB") ?? "Host=127.0.0.1;Port=55432;Username=postgres;Database=pedidos";

        public IDbConnection OpenDbConnection()
        {
            var connection = new NpgsqlConnection(ConnectionString);
            connection.Open();
            return connection;
        }

        /// <summary>Writes only the chosen column of obj on the rows that match the predicate.</summary>
        public static void UpdateOnly<T, TKey>(T obj, Expression<Func<T, TKey>> field, Expression<Func<T, bool>> where)
        {
            var column = ((MemberExpression)field.Body).Member.Name;
            var args = new List<object> { typeof(T).GetProperty(column).GetValue(obj) };
            var sql = $"UPDATE {OrmSql.Quote(typeof(T).Name)} SET {OrmSql.Quote(column)} = $1 WHERE {OrmSql.Where(where.Body, args)}";
            Execute(sql, args.ToArray());
        }

        /// <summary>Runs one parameterised query ($1, $2, ...) and maps each row.</summary>
        internal static List<R> Query<R>(string sql, Func<IDataRecord, R> map, params object[] args)
        {
            using var db = DBFactory.OpenDbConnection();
            using var reader = OrmSql.Command(db, sql, args).ExecuteReader();
            var list = new List<R>();
            while (reader.Read()) list.Add(map(reader));
            return list;
        }

        internal static int Execute(string sql, params object[] args)
        {
            using var db = DBFactory.OpenDbConnection();
            return OrmSql.Command(db, sql, args).ExecuteNonQuery();
        }
    }

    public static class AuditExtensions
    {
        /// <summary>
        /// Inserts obj when its Id is 0, giving it the new Id and CreatedOn (now); otherwise updates
        /// the row with that Id, leaving CreatedOn as it was stored.
        /// </summary>
        public static void Save<T>(this IDbConnection db, T obj, string userAndIp)
        {
            var table = OrmSql.Quote(typeof(T).Name);
            var id = typeof(T).GetProperty("Id");
            var created = typeof(T).GetProperty("CreatedOn");
            var columns = OrmSql.Columns(typeof(T)).Where(p => p != id && p != created).ToList();
            if ((int)id.GetValue(obj) == 0)
            {
                if (created != null)
                {
                    created.SetValue(obj, DateTime.Now);
                    columns.Add(created);
                }
                var sql = $"INSERT INTO {table} ({string.Join(", ", columns.Select(p => OrmSql.Quote(p.Name)))}) " +
                          $"VALUES ({string.Join(", ", columns.Select((p, i) => "$" + (i + 1)))}) RETURNING \"Id\"";
                id.SetValue(obj, OrmSql.Command(db, sql, columns.Select(p => p.GetValue(obj))).ExecuteScalar());
            }
            else
            {
                var sql = $"UPDATE {table} SET {string.Join(", ", columns.Select((p, i) => $"{OrmSql.Quote(p.Name)} = ${i + 1}"))} " +
                          $"WHERE \"Id\" = ${columns.Count + 1}";
                OrmSql.Command(db, sql, columns.Select(p => p.GetValue(obj)).Append(id.GetValue(obj))).ExecuteNonQuery();
            }
        }
    }
}

namespace InovarDal.IdentOrmModel
{
    public class PedidoJustificaoFaltas
    {
        public int Id { get; set; }
        public int IdMatricula { get; set; }
        public int IdAluno { get; set; }
        public int IdTurma { get; set; }
        public int Aplicacao { get; set; }
        public int Estado { get; set; }
        public DateTime Data { get; set; }
        public string MotivoEE { get; set; }
        public string RazaoDT { get; set; }
        public DateTime CreatedOn { get; set; }
        [NotMapped] public string NomeAluno { get; set; }
        [NotMapped] public List<PedidoJustificaoFaltas_Falta> Faltas { get; set; }
    }

    public class PedidoJustificaoFaltas_Falta
    {
        public int Id { get; set; }
        public int IdPedido { get; set; }
        public DateTime Dia { get; set; }
        public string HoraInicio { get; set; }
        public string HoraFim { get; set; }
        public int IdDisciplina { get; set; }
        public int IdAtividadeExtra { get; set; }
        public int IdAtividadeProf { get; set; }
        public string GrupoApoio { get; set; }
        public int IdMotivoPosProcessamento { get; set; }
        [NotMapped] public string Disciplina { get; set; }
    }
}

namespace InovarDal.DALIMAGENS
{
    public class Ficheiro
    {
        public int Id { get; set; }
        public string Nome { get; set; }
        public byte[] FicheiroX { get; set; }

        /// <summary>Stores the file's name and bytes under its Id, replacing what that Id held.</summary>
        public void Save()
        {
            IdentDataConnection.Execute(
                "INSERT INTO \"Ficheiro\" (\"Id\", \"Nome\", \"FicheiroX\") VALUES ($1, $2, $3) " +
                "ON CONFLICT (\"Id\") DO UPDATE SET \"Nome\" = $2, \"FicheiroX\" = $3", Id, Nome, FicheiroX);
        }
    }
}
