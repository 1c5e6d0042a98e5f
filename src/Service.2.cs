using InovarDal;
using InovarMais.Core.Extensions;
using PedidosJustificacaoFaltas.DTOs;
using ServiceStack.OrmLite;
using ServiceStack.Text;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PedidosJustificacaoFaltas
{
    public class Service
    {
        public class Falta
        {
            /// <summary>
            /// These numeric values are part of each absence's state, so changing them alters the
            /// meaning of every absence state already in use.
            /// </summary>
            public enum status { semPedido = 0, rejeitado = 1, pendente = 2 }
            
            public DateTime dia { get; set; }
            public String inicio { get; set; }
            public String fim { get; set; }
            public int idDisciplina { get; set; }
            public status estado { get; set; }
            public String motivo { get; set; }
        }

        /// <summary>
        /// This fixed subject line is used on every new-request message sent to a class director.
        /// </summary>
        public const string AssuntoMensagemDT = "Pedido de justificação de faltas apresentado no Inovar Consulta";

        /// <summary>
        /// Devolve a lista de pedidos efetuados para a matrícula na aplicação indicada
        /// Para cada pedido devolve a lista das faltas associadas
        /// </summary>
        /// <param name="idMatricula"></param>
        /// <param name="app"></param>
        /// <returns></returns>
        public static List<InovarDal.IdentOrmModel.PedidoJustificaoFaltas> GetHistoricoMatricula(int idMatricula, InovarMais.Core.Shared.AppItem app)
        {
            using (var db = InovarDal.IdentDataConnection.DBFactory.OpenDbConnection())
            {
                // A request is matched on both the enrolment and the application, so the same
                // enrolment can have separate histories per application.
                var pedidos = db.Select<InovarDal.IdentOrmModel.PedidoJustificaoFaltas>(x => x.IdMatricula == idMatricula && x.Aplicacao == (int)app);
                pedidos.ForEach(x =>
                {
                    x.Faltas = db.Select<InovarDal.IdentOrmModel.PedidoJustificaoFaltas_Falta>(f => f.IdPedido == x.Id);
                    // Subject names are resolved per application: 2 uses the EnsinoBasico
                    // curricula service, 1 the Profissional course service. Any other value leaves
                    // Disciplina unset.
                    if (x.Aplicacao == 2)
                        x.Faltas.ForEach(f => f.Disciplina = new InovarServices.EnsinoBasico.CurriculosService().Get_NomeDisciplina(f.IdDisciplina, 0));
                    if (x.Aplicacao == 1)
                        x.Faltas.ForEach(f => f.Disciplina = new InovarProfissionalDAL.DAL.CursoService().GetNomeDisciplina(f.IdDisciplina));
                });
                return pedidos;
            }
        }

        public static InovarDal.IdentOrmModel.PedidoJustificaoFaltas GetById(int idPedido)
        {
            using (var db = InovarDal.IdentDataConnection.DBFactory.OpenDbConnection())
            {
                // FirstOrDefault returns null when no request has this id, and the next line then
                // dereferences it.
                var ped = db.FirstOrDefault<InovarDal.IdentOrmModel.PedidoJustificaoFaltas>(x => x.Id == idPedido);
                // Every absence linked to the request is loaded here, so the caller gets the
                // request and its absences in one object.
                ped.Faltas = db.Select<InovarDal.IdentOrmModel.PedidoJustificaoFaltas_Falta>(x => x.IdPedido == idPedido);
                //NOTA: as Faltas vão ser apresentadas numa tabela html (devolvendo o pedido para a UI)
                //Pode fazer-se a resolução dos campos associados (nome da disciplina) antes de devolver para a UI, evitando a necessidade de comunicação com outra camada
                if (ped.Aplicacao == 2)
                    ped.Faltas.ForEach(x => x.Disciplina = new InovarServices.EnsinoBasico.CurriculosService().Get_NomeDisciplina(x.IdDisciplina, 0));
                if (ped.Aplicacao == 1)
                    ped.Faltas.ForEach(x => x.Disciplina = new InovarProfissionalDAL.DAL.CursoService().GetNomeDisciplina(x.IdDisciplina));

                // Only the name (Item1) is used; the birth date returned alongside it is
                // discarded.
                ped.NomeAluno = new InovarServices.GLOBAL_.AlunoService().DaNomeEDataNascimentoAluno(ped.IdAluno).Item1; //Item1 -> NomeAluno , Item2 -> DataNascimento

                return ped;
            }
        }

        /// <summary>
        /// Guarda o pedido (podendo ser para Inovar.Escolas.EB ou Inovar.Escolas.Profissional)
        /// </summary>
        /// <param name="pedido"></param>
        public static InovarDal.IdentOrmModel.PedidoJustificaoFaltas SavePedido(InovarDal.IdentOrmModel.PedidoJustificaoFaltas pedido, string userAndIp)
        {
            // An Id of 0 marks a new request. This must be read before db.Save assigns the new Id,
            // otherwise every save would look like an edit and no message would ever be sent.
            var editar = pedido.Id != 0;

            using (var db = InovarDal.IdentDataConnection.DBFactory.OpenDbConnection())
            {
                //Gravar dados 'Header' do pedido
                db.Save(pedido, userAndIp);

                //Gravar 'Dados Pedido' -> Faltas
                pedido.Faltas.ForEach(f => { f.IdPedido = pedido.Id; db.Save(f, userAndIp); });

                //Se está a editar, não envia mensagem!
                if (editar) return pedido;

                // The new-request message goes only to the class director's user account in the
                // identity database; when that id is 0 the request stays saved and no message is
                // sent.
                var idDirTurma = InovarServices.GLOBAL_.TurmaService.GetIdDirectorTurma((InovarMais.Core.Shared.AppItem)pedido.Aplicacao, pedido.IdTurma);
                var idUserDirTurma = InovarServices.EnsinoBasico.UtilizadoresService.GetIdUtilizador(idDirTurma); //este é o idUtilizador do identDB!
                if (idUserDirTurma == 0) return pedido;

                //Enviar msg!
                var NomeAluno = new InovarServices.EnsinoBasico.AlunoService().ListarNomeAluno(pedido.IdAluno);
                var mc = new InovarServices.GLOBAL_.Mensagens.MensagensService();
                // The director is sent the whole request serialised as JSON along with the text,
                // which carries the student name, the guardian's reason and the request date as
                // dd/mm/yyyy.
                mc.EnviaMensagemByInovar(new List<int>() { idUserDirTurma },
                                              AssuntoMensagemDT,
                                              string.Format("A {2} foi submetido um pedido de justificação de faltas relativo ao aluno {0}.\r\n" +
                                                            "A justificação apresentada foi: {1}\r\n\r\n\r\n" +
                                                            "Caso tenham sido remetidos comprovativos, os mesmos constam em anexo.\r\n" +
                                                            "Clicar em 'Justificar faltas' fará aparecer a lista de faltas associadas ao pedido.\r\n\r\n" +
                                                            "Para indeferir o pedido, deve selecionar-se 'Não aceitar' como motivo e preencher a respetiva razão.",
                                                            NomeAluno, pedido.MotivoEE, pedido.Data.To_ddmmyyyy_ZeroPadded()),
                                              pedido.ToJson());

                return pedido;
            }
        }

        public static void SaveAnexos(List<InovarServices.DALDTOs.Ficheiro> anexos, string userAndIp)
        {
            //Guarda os anexos na BD
            foreach (var ficheiro in anexos)
            {
                // Each attachment keeps the ID it came with and is saved one at a time; an empty
                // list saves nothing.
                new InovarDal.DALIMAGENS.Ficheiro() { FicheiroX = ficheiro.File, Nome = ficheiro.Nome, Id = ficheiro.ID }
                    .Save();
            }
        }

        /// <summary>
        /// Guarda o Estado de um Pedido (PedidoJustificacaoFaltas)
        /// </summary>
        /// <param name="idPedido"></param>
        /// <param name="estado"></param>
        public static void AlterarEstadoPedido(int idPedido, EstadoPedido estado)
        {
            // Only the Estado column is written, on rows whose Id equals idPedido. If no row
            // matches, nothing changes.
            InovarDal.IdentDataConnection.UpdateOnly<InovarDal.IdentOrmModel.PedidoJustificaoFaltas, int>(
                new InovarDal.IdentOrmModel.PedidoJustificaoFaltas()
                {
                    Estado = (int)estado
                },
                p => p.Estado,
                p => p.Id == idPedido);
        }
    }
}
