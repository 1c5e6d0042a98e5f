/*
 * Reads, saves and updates requests to justify absences, stored through OrmLite connections from
 * IdentDataConnection, each with absence rows linked to it by IdPedido. The read methods load the
 * requests, then their absence rows, then fill each row's subject name through a lookup chosen by
 * the Aplicacao value (2: extra activity or curriculum subject, 1: course subject). SavePedido
 * stores the request before its rows, because the rows take the request's id. Only a new request
 * sends a message to the class director. GetStatusFaltas matches the caller's absences against
 * saved rows to mark each one.
 */
using InovarDal;
using InovarDal.DALIMAGENS;
using InovarDal.IdentOrmModel;
using InovarMais.Core.Extensions;
using InovarMais.Core.Shared;
using InovarServices.DALDTOs;
using InovarServices.EnsinoBasico;
using InovarServices.GLOBAL_;
using InovarServices.GLOBAL_.Mensagens;
using PedidosJustificacaoFaltas.DTOs;
using i9.Services.AtividadesExtra.Services;
using ServiceStack.OrmLite;
using ServiceStack;
using ServiceStack.Text;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using InovarProfissionalDAL.DAL;

namespace PedidosJustificacaoFaltas
{
    public class Service
    {
        #region Const
        /// <summary>
        /// Subject line of the message that SavePedido sends to the class director.
        /// </summary>
        public const string AssuntoMensagemDT = "Pedido de justificação de faltas apresentado no Inovar Consulta";
        #endregion

        #region Métodos GET
        /// <summary>
        /// Runs one absence query for each request found and one name lookup for each absence row;
        /// it returns an empty list when nothing matches.
        /// </summary>
        public static List<PedidoJustificaoFaltas> GetHistoricoMatricula(int idMatricula, AppItem app)
        {
            using (IDbConnection db = IdentDataConnection.DBFactory.OpenDbConnection())
            {
                // Aplicacao is stored as an integer, so the enum is cast before it is compared.
                var appInt = (int) app;
                var response = db.Select<PedidoJustificaoFaltas>(x => x.IdMatricula == idMatricula && x.Aplicacao == appInt);

                response.ForEach(f =>
                {
                    f.Faltas = db.Select<PedidoJustificaoFaltas_Falta>(x => x.IdPedido == f.Id);

                    // Any Aplicacao value other than 2 or 1 leaves Disciplina unset on every row.
                    switch (f.Aplicacao)
                    {
                        case 2:
                            foreach (var item in f.Faltas)
                            {
                                // A positive IdAtividadeExtra means the absence belongs to an
                                // extra activity, so the name comes from the activity service;
                                // otherwise the curriculum service resolves IdDisciplina, with 0
                                // as its second argument.
                                if (item.IdAtividadeExtra > 0)
                                    item.Disciplina = AtividadeService.GetNomeAtividade(item.IdAtividadeExtra);
                                else
                                    item.Disciplina = new CurriculosService().Get_NomeDisciplina(item.IdDisciplina, 0);
                            }
                            break;
                        case 1:
                            f.Faltas.ForEach(x => { x.Disciplina = new CursoService().GetNomeDisciplina(x.IdDisciplina); });
                            break;
                    }
                });
                return response;
            }
        }

        /// <summary>
        /// idPedido must name an existing request, because the loaded row is used without a null
        /// check.
        /// </summary>
        public static PedidoJustificaoFaltas GetById(int idPedido)
        {
            using (IDbConnection db = IdentDataConnection.DBFactory.OpenDbConnection())
            {
                PedidoJustificaoFaltas response = db.FirstOrDefault<PedidoJustificaoFaltas>(x => x.Id == idPedido);
                response.Faltas = db.Select<PedidoJustificaoFaltas_Falta>(x => x.IdPedido == idPedido);

                switch (response.Aplicacao)
                {
                    case 2:
                        foreach (var item in response.Faltas)
                        {
                            if (item.IdAtividadeExtra > 0)
                                item.Disciplina = AtividadeService.GetNomeAtividade(item.IdAtividadeExtra);
                            else
                                item.Disciplina = new CurriculosService().Get_NomeDisciplina(item.IdDisciplina, 0);
                        }
                        break;
                    case 1:
                        response.Faltas.ForEach(x => { x.Disciplina = new CursoService().GetNomeDisciplina(x.IdDisciplina); });
                        break;
                }

                // Only the first item of the tuple, the name, is kept; the birth date is ignored.
                var aluno = new InovarServices.GLOBAL_.AlunoService().DaNomeEDataNascimentoAluno(response.IdAluno);
                response.NomeAluno = aluno.Item1;

                return response;
            }
        }

        /// <summary>
        /// Unlike GetHistoricoMatricula, this method fetches the absence rows of all matched
        /// requests in one IN query and hands them out in memory.
        /// </summary>
        public static List<PedidoJustificaoFaltas> GetPedidos(int idTurma, int aplicacao, int estado)
        {
            using (IDbConnection db = IdentDataConnection.DBFactory.OpenDbConnection())
            {
                var pedidos = db.Select<PedidoJustificaoFaltas>(x => x.IdTurma == idTurma && x.Aplicacao == aplicacao && x.Estado == estado);

                // This early return keeps an empty id list out of the IN clause below.
                if (!pedidos.Any()) return new List<PedidoJustificaoFaltas>();

                // For example, requests 7 and 9 load every absence row whose IdPedido is 7 or 9.
                var lFaltasPedidos = db.Select<PedidoJustificaoFaltas_Falta>(x => Sql.In(x.IdPedido, pedidos.Select(f => f.Id)));
                if (aplicacao == 2)
                {
                    foreach (var item in lFaltasPedidos)
                    {
                        if (item.IdAtividadeExtra > 0)
                            item.Disciplina = AtividadeService.GetNomeAtividade(item.IdAtividadeExtra);
                        else
                            item.Disciplina = new CurriculosService().Get_NomeDisciplina(item.IdDisciplina, 0);
                    }
                }
                else if (aplicacao == 1)
                {
                    lFaltasPedidos.ForEach(x => { x.Disciplina = new CursoService().GetNomeDisciplina(x.IdDisciplina); });
                }

                foreach (var ped in pedidos)
                {
                    var aluno = new InovarServices.GLOBAL_.AlunoService().DaNomeEDataNascimentoAluno(ped.IdAluno);
                    ped.NomeAluno = aluno.Item1;
                    // Each request gets only its own rows; a request with no rows gets an empty
                    // list.
                    ped.Faltas = lFaltasPedidos.FindAll(x => x.IdPedido == ped.Id);
                }

                return pedidos;
            }
        }
        #endregion

        #region Métodos POST
        /// <summary>
        /// Returns the same object that was passed in, after the request and its absences have been
        /// saved.
        /// </summary>
        public static PedidoJustificaoFaltas SavePedido(PedidoJustificaoFaltas pedido, string userAndIp)
        {
            // Newness is checked before the save, because after it the following lines use
            // pedido.Id as the request's stored id.
            bool novoPedido = pedido.Id == 0;

            using (IDbConnection db = IdentDataConnection.DBFactory.OpenDbConnection())
            {
                db.Save(pedido, userAndIp);
                // The rows are saved after the request so each can take its IdPedido;
                // pedido.Faltas must not be null.
                pedido.Faltas.ForEach(f =>
                {
                    f.IdPedido = pedido.Id;
                    db.Save(f, userAndIp);
                });

                // Edits to an existing request stop here, so the director is messaged only when
                // the request is first saved.
                if (!novoPedido) return pedido;

                // The class director for this application and class is mapped to a user id; 0
                // means there is no user, so no message is sent, but the request stays saved.
                var idDT = UtilizadoresService.GetIdUtilizador(TurmaService.GetIdDirectorTurma((AppItem) pedido.Aplicacao, pedido.IdTurma));
                if (idDT == 0) return pedido;

                string nomeAluno = new InovarServices.EnsinoBasico.AlunoService().ListarNomeAluno(pedido.IdAluno);

                // The message has a single recipient. It quotes the request date and the parent's
                // motive and attaches the whole request as JSON.
                new MensagensService().EnviaMensagemByInovar(
                    new[] { idDT }.ToList(),
                    AssuntoMensagemDT,
                    $"A {pedido.Data.To_ddmmyyyy_ZeroPadded()} foi submetido um pedido de justificação de faltas relativo ao aluno {nomeAluno}.\r\n" +
                    $"A justificação apresentada foi: {pedido.MotivoEE}\r\n\r\n\r\n" +
                    "Caso tenham sido remetidos comprovativos, os mesmos constam em anexo.\r\n" +
                    "Clicar em 'Justificar faltas' fará aparecer a lista de faltas associadas ao pedido.\r\n\r\n" +
                    "Para indeferir o pedido, deve selecionar-se 'Não aceitar' como motivo e preencher a respetiva razão.",
                    pedido.ToJson(),
                    null
                );

                return pedido;
            }
        }

        /// <summary>
        /// Copies each attachment into a DALIMAGENS Ficheiro that keeps the given ID, and saves it
        /// on its own.
        /// </summary>
        public static void SaveAnexos(List<InovarServices.DALDTOs.Ficheiro> anexos, string userAndIp)
        {
            foreach (var anexo in anexos)
            {
                new InovarDal.DALIMAGENS.Ficheiro
                {
                    FicheiroX = anexo.File,
                    Nome = anexo.Nome,
                    Id = anexo.ID
                }.Save();
            }
        }
        #endregion

        #region Métodos UPDATE
        /// <summary>
        /// Only the Estado column of the matching row is written; the other fields of the new
        /// object are not sent.
        /// </summary>
        public static void AlterarEstadoPedido(int idPedido, EstadoPedido estado)
        {
            IdentDataConnection.UpdateOnly<PedidoJustificaoFaltas, int>(
                new PedidoJustificaoFaltas
                {
                    Estado = (int) estado
                },
                p => p.Estado,
                p => p.Id == idPedido
            );
        }
        #endregion


        #region Classes Personalizadas

        /// <summary>
        /// An absence the caller supplies: dia, inicio, fim and idDisciplina identify it, and
        /// GetStatusFaltas sets estado and motivo.
        /// </summary>
        public class Falta
        {
            public DateTime dia { get; set; }
            public string inicio { get; set; }
            public string fim { get; set; }
            public int idDisciplina { get; set; }
            public status estado { get; set; }
            public string motivo { get; set; }
            public string grupoApoio { get; set; }
            public int idAtividadeProf { get; set; }

            public enum status
            {
                semPedido,
                rejeitado,
                pendente
            }
        }
        #endregion

        /// <summary>
        /// Returns the support group when the row has a professional activity id or a non-empty
        /// group; otherwise it returns the subject name. For example, IdAtividadeProf 5 with
        /// GrupoApoio null returns null.
        /// </summary>
        public static string GetNomeDisciplinaApoioAtividade(PedidoJustificaoFaltas_Falta pedidoJustificacaoFalta)
        {
            if (pedidoJustificacaoFalta.IdAtividadeProf != 0 || !string.IsNullOrEmpty(pedidoJustificacaoFalta.GrupoApoio))
                return pedidoJustificacaoFalta.GrupoApoio;

            return pedidoJustificacaoFalta.Disciplina;
        }

        public static List<Falta> GetStatusFaltas(int idAluno, int idTurma, List<Falta> faltas)
        {
            using (IDbConnection db = IdentDataConnection.DBFactory.OpenDbConnection())
            {
                var pedidos = db.Select<PedidoJustificaoFaltas>(x => x.IdAluno == idAluno && x.IdTurma == idTurma);
                // When the pupil has no requests in this class, every absence is returned with no request.
                if (!pedidos.Any()) { faltas.ForEach(f => f.estado = Falta.status.semPedido); return faltas; }

                var lFaltasPedidos = db.Select<PedidoJustificaoFaltas_Falta>(x => Sql.In(x.IdPedido, pedidos.Select(f => f.Id)));
                pedidos.ForEach(x => { x.Faltas = lFaltasPedidos.FindAll(f => f.IdPedido == x.Id); });
                // Newest first, so when an absence appears in several requests, the most recent
                // request decides its state.
                var listPedidos = pedidos.OrderByDescending(x => x.CreatedOn).ToList();

                foreach (var f in faltas)
                {
                    // An absence matches on the date part of the day, the exact start and end
                    // strings and the subject id.
                    var ped = listPedidos.FirstOrDefault(x => x.Faltas.Any(z => z.Dia.Date == f.dia.Date && z.HoraInicio == f.inicio &&
                    z.HoraFim == f.fim && z.IdDisciplina == f.idDisciplina ));

                    // A matched request in any other state leaves estado and motivo as they were.
                    if (ped == null) f.estado = Falta.status.semPedido;
                    else if (ped.Estado == (int)EstadoPedido.Pendente)
                    {
                        f.estado = Falta.status.pendente;
                        f.motivo = $"Pedido pendente, submetido a {ped.CreatedOn.To_ddmmyyyy_ZeroPadded()}";
                    }
                    else if (ped.Estado == (int)EstadoPedido.Rejeitado)
                    {
                        f.estado = Falta.status.rejeitado;
                        // Both messages show the request's creation date; this one adds the
                        // director's reason for refusing.
                        f.motivo = $"Indeferido a {ped.CreatedOn.To_ddmmyyyy_ZeroPadded()} pela seguinte razão: {ped.RazaoDT}";
                    }
                }
                return faltas;
            }
        }
    }
}
