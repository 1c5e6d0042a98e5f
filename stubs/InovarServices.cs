/*
 * Stand-in for the maker's InovarServices assembly, which no registry serves: the lookups, the
 * justification of absences and the messages that src/ calls, each one parameterised query on the
 * tables of stubs/schema.sql.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InovarDal;
using InovarMais.Core.Shared;
using InovarServices.DALDTOs;

namespace InovarServices
{
    public class MensagensAlunosService
    {
        /// <summary>Stores the message to a pupil's guardian with its sender, recipient, pupil and class.</summary>
        public static void SaveMensagem(MensagemAlunoApp msg, string user, string ip, string origem)
        {
            IdentDataConnection.Execute(
                "INSERT INTO \"MensagemAluno\" (\"Id\", \"IdAnoLectivo\", \"IdAluno\", \"IdTurma\", \"Aplicacao\", \"Assunto\", \"Data\", " +
                "\"IdUtilizadorEmissor\", \"IdProfessorEmissor\", \"EmailDestinatario\", \"TipoDestinatario\", \"Mensagem\") " +
                "VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11, $12)",
                msg.Id, msg.IdAnoLectivo, msg.IdAluno, msg.IdTurma, (int)msg.App, msg.Assunto, msg.Data,
                msg.Emissor.IdUtilizador, msg.Emissor.IdProfessor, msg.Destinatario.Email, msg.Destinatario.Tipo, msg.Mensagem);
        }
    }
}

namespace InovarServices.DALDTOs
{
    public class Ficheiro
    {
        public int ID { get; set; }
        public string Nome { get; set; }
        public byte[] File { get; set; }
    }

    public class DTOMotivoJustificacaoFalta
    {
        public int PK_Motivo { get; set; }
        public string Motivo { get; set; }
        public bool Activo { get; set; }
    }

    public class DTOEncarregadoEducacao
    {
        public string Email { get; set; }
        public string Tipo { get; set; }
    }

    public class MensagemAlunoAppEmissor(int idUtilizador, string nome, int idProfessor, string email)
    {
        public int IdUtilizador { get; } = idUtilizador;
        public int IdProfessor { get; } = idProfessor;
    }

    public class MensagemAlunoAppDestinatario(string email, string tipo)
    {
        public string Email { get; } = email;
        public string Tipo { get; } = tipo;
    }

    public class MensagemAlunoApp(string id, int idAnoLectivo, int idAluno, string assunto, string resumo, string link,
        DateTime data, AppItem app, int idTurma, MensagemAlunoAppEmissor emissor, MensagemAlunoAppDestinatario destinatario,
        bool lida, List<Ficheiro> anexos, string user, string ip)
    {
        public string Id { get; } = id;
        public int IdAnoLectivo { get; } = idAnoLectivo;
        public int IdAluno { get; } = idAluno;
        public string Assunto { get; } = assunto;
        public DateTime Data { get; } = data;
        public AppItem App { get; } = app;
        public int IdTurma { get; } = idTurma;
        public MensagemAlunoAppEmissor Emissor { get; } = emissor;
        public MensagemAlunoAppDestinatario Destinatario { get; } = destinatario;
        public string Mensagem { get; set; }
    }
}

namespace InovarServices.EnsinoBasico
{
    public class AlunoService
    {
        public string ListarNomeAluno(int idAluno)
            => IdentDataConnection.Query("SELECT \"Nome\" FROM \"Aluno\" WHERE \"Id\" = $1", r => r.GetString(0), idAluno).FirstOrDefault();
    }

    public class CurriculosService
    {
        public string Get_NomeDisciplina(int idDisciplina, int idCurriculo)
            => IdentDataConnection.Query("SELECT \"Nome\" FROM \"Disciplina\" WHERE \"Id\" = $1", r => r.GetString(0), idDisciplina).FirstOrDefault();
    }

    public static class UtilizadoresService
    {
        /// <summary>The user id of a teacher, 0 when the teacher has none.</summary>
        public static int GetIdUtilizador(int idProfessor)
            => IdentDataConnection.Query("SELECT \"IdUtilizador\" FROM \"Professor\" WHERE \"Id\" = $1", r => r[0] as int? ?? 0, idProfessor).FirstOrDefault();
    }

    public static class AnoLetivoService
    {
        public static int DaAnoLetivoDaTurma(int idTurma, AppItem app)
            => IdentDataConnection.Query("SELECT \"IdAnoLectivo\" FROM \"Turma\" WHERE \"Id\" = $1 AND \"Aplicacao\" = $2", r => r.GetInt32(0), idTurma, (int)app).FirstOrDefault();
    }

    public static class MotivoJustificacaoFaltasService
    {
        public static List<DTOMotivoJustificacaoFalta> DaListaMotivos(bool apenasActivos)
            => IdentDataConnection.Query("SELECT \"Id\", \"Motivo\", \"Activo\" FROM \"MotivoJustificacaoFalta\" WHERE \"Activo\" OR NOT $1 ORDER BY \"Id\"",
                r => new DTOMotivoJustificacaoFalta { PK_Motivo = r.GetInt32(0), Motivo = r.GetString(1), Activo = r.GetBoolean(2) }, apenasActivos);
    }

    public class MatriculaService
    {
        public DTOEncarregadoEducacao DaDadosEncarregadoEducacaoPelaMatricula(int idMatricula)
            => IdentDataConnection.Query("SELECT e.\"Email\", e.\"Tipo\" FROM \"Matricula\" m JOIN \"EncarregadoEducacao\" e ON e.\"Id\" = m.\"IdEncarregadoEducacao\" WHERE m.\"Id\" = $1",
                r => new DTOEncarregadoEducacao { Email = r["Email"] as string, Tipo = r["Tipo"] as string }, idMatricula).FirstOrDefault();
    }

    public class FaltasServiceNovoLayout
    {
        /// <summary>Marks the enrolment's absence (day, start, end, subject) justified with the reason; 0 is no reason.</summary>
        public void JustificaFalta(int idMatricula, int idDisciplina, DateTime dia, string inicio, string fim, AppItem app, string user, string ip, int idMotivo)
        {
            IdentDataConnection.Execute(
                "UPDATE \"Falta\" SET \"Justificada\" = true, \"IdMotivo\" = NULLIF($1, 0) WHERE \"IdMatricula\" = $2 AND \"IdDisciplina\" = $3 " +
                "AND \"Dia\" = $4::date AND \"HoraInicio\" = $5 AND \"HoraFim\" = $6 AND \"Aplicacao\" = $7",
                idMotivo, idMatricula, idDisciplina, dia, inicio, fim, (int)app);
        }
    }
}

namespace InovarServices.GLOBAL_
{
    public class AlunoService
    {
        public Tuple<string, DateTime> DaNomeEDataNascimentoAluno(int idAluno)
            => IdentDataConnection.Query("SELECT \"Nome\", \"DataNascimento\" FROM \"Aluno\" WHERE \"Id\" = $1",
                r => Tuple.Create(r.GetString(0), r.GetDateTime(1)), idAluno).FirstOrDefault();
    }

    public static class TurmaService
    {
        public static int GetIdDirectorTurma(AppItem app, int idTurma)
            => IdentDataConnection.Query("SELECT \"IdDirectorTurma\" FROM \"Turma\" WHERE \"Id\" = $1 AND \"Aplicacao\" = $2", r => r.GetInt32(0), idTurma, (int)app).FirstOrDefault();
    }
}

namespace InovarServices.GLOBAL_.Mensagens
{
    public class MensagensService
    {
        /// <summary>Stores one message (subject, text, request as JSON) for each user id.</summary>
        public void EnviaMensagemByInovar(List<int> idsUtilizador, string assunto, string texto, string json, List<Ficheiro> anexos)
        {
            foreach (var idUtilizador in idsUtilizador)
                IdentDataConnection.Execute("INSERT INTO \"Mensagem\" (\"IdUtilizador\", \"Assunto\", \"Texto\", \"Json\") VALUES ($1, $2, $3, $4)",
                    idUtilizador, assunto, texto, json);
        }
    }
}
