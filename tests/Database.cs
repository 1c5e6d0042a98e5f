/*
 * Gives every test an emptied, freshly seeded database. xUnit builds a new test-class instance for
 * each test, so this constructor runs before each one. All tests share one database, so the
 * assembly attribute makes them run one at a time. The helpers build requests and absences with
 * fixed values and run raw parameterised SQL.
 */
using System;
using System.Collections.Generic;
using System.Data;
using InovarDal;
using InovarDal.IdentOrmModel;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PedidosJustificacaoFaltas.Tests
{
    /// <summary>
    /// Empties the database before each test and puts in a small school: pupil 1 enrolled (50) in
    /// class 5, whose director (10) has user 100, and in class 6, whose director (11) has none.
    /// </summary>
    public abstract class DatabaseTest
    {
        protected DatabaseTest()
        {
            // Truncates every table of the public schema in one statement. RESTART IDENTITY starts
            // generated ids again at 1, and format('%I') quotes mixed-case table names.
            Sql("DO $$ BEGIN EXECUTE (SELECT 'TRUNCATE ' || string_agg(format('%I', tablename), ', ') || ' RESTART IDENTITY CASCADE' " +
                "FROM pg_tables WHERE schemaname = 'public'); END $$");
            Sql("INSERT INTO \"Aluno\" VALUES ($1, $2, $3)", 1, "Ana Silva", new DateTime(2012, 3, 4));
            // Teacher 11 has a NULL user, which the stub's GetIdUtilizador returns as 0.
            Sql("INSERT INTO \"Professor\" VALUES ($1, $2), ($3, NULL)", 10, 100, 11);
            // Columns are Id, Aplicacao, director and year: class 5 exists in applications 1, 2
            // and 3, class 6 only in 2.
            Sql("INSERT INTO \"Turma\" VALUES (5, 2, 10, 2026), (6, 2, 11, 2026), (5, 1, 10, 2026), (5, 3, 10, 2026)");
            Sql("INSERT INTO \"Disciplina\" VALUES ($1, $2)", 20, "Matemática");
            // Id 20 names a different subject here than in Disciplina, so tests can tell which
            // lookup an application used.
            Sql("INSERT INTO \"DisciplinaCurso\" VALUES ($1, $2)", 20, "Redes");
            Sql("INSERT INTO \"AtividadeExtra\" VALUES ($1, $2)", 30, "Xadrez");
            Sql("INSERT INTO \"EncarregadoEducacao\" VALUES ($1, $2, $3)", 40, "mae@example.com", "Mãe");
            Sql("INSERT INTO \"Matricula\" VALUES ($1, $2, $3)", 50, 1, 40);
            Sql("INSERT INTO \"EncarregadoEducacaoProfissional\" VALUES ($1, $2, $3)", 41, "pai@example.com", "Pai");
            Sql("INSERT INTO \"MatriculaProfissional\" VALUES ($1, $2)", 50, 41);
        }

        /// <summary>
        /// An activity absence passes subject 0, e.g. Falta(15, 0, 30).
        /// </summary>
        protected static PedidoJustificaoFaltas_Falta Falta(int dia, int idDisciplina = 20, int idAtividadeExtra = 0)
            => new() { Dia = new DateTime(2026, 12, dia), HoraInicio = "08:30", HoraFim = "09:20", IdDisciplina = idDisciplina, IdAtividadeExtra = idAtividadeExtra };

        protected static PedidoJustificaoFaltas Pedido(int idTurma, int aplicacao, params PedidoJustificaoFaltas_Falta[] faltas)
            => new()
            {
                IdMatricula = 50, IdAluno = 1, IdTurma = idTurma, Aplicacao = aplicacao, Estado = 2,
                Data = new DateTime(2026, 12, 17), MotivoEE = "Doente", Faltas = new List<PedidoJustificaoFaltas_Falta>(faltas),
            };

        /// <summary>
        /// Goes through Query, so a statement that returns no rows just loads an empty table.
        /// </summary>
        protected static void Sql(string sql, params object[] args) => Query(sql, args);

        protected static DataTable Query(string sql, params object[] args)
        {
            using var db = (NpgsqlConnection)IdentDataConnection.DBFactory.OpenDbConnection();
            using var cmd = new NpgsqlCommand(sql, db);
            foreach (var a in args) cmd.Parameters.Add(new NpgsqlParameter { Value = a });
            var table = new DataTable();
            table.Load(cmd.ExecuteReader());
            return table;
        }
    }
}
