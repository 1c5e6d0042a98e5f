/*
 * Drives the screen where the class director handles absence-justification requests for one class
 * and application. The constructor loads the active justification motives and the pending
 * requests. The data-source methods turn these into Key/Value tables for combo boxes, and
 * SetSelectedPedido picks the request that UpdatePedido later acts on. UpdatePedido saves that
 * request as processed, justifies each accepted absence through the absences service, and stores a
 * message to the guardian listing which absences were and were not justified. ReloadPedidos and
 * LoadPedidoEspecifico replace or extend the loaded list, so selection must come after them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using InovarMais.Core.Extensions;
using InovarServices;
using InovarServices.DALDTOs;
using InovarServices.EnsinoBasico;
using InovarServices.GLOBAL_;

namespace PedidosJustificacaoFaltas
{
    public class TratarPedidosJustificacaoVM
    {
        /// <summary>
        /// Key for "do not accept": UpdatePedido skips absences carrying it and lists them as not
        /// justified in the message.
        /// </summary>
        public const int NAOACEITAR_KEY = 99999;
        /// <summary>
        /// Key for accepting without a motive: UpdatePedido justifies such absences with motive id
        /// 0.
        /// </summary>
        const int ACEITAR_KEY = 88888;

        int myIdTurma;
        InovarMais.Core.Shared.AppItem myApp;
        /// <summary>
        /// Requests offered for selection; ReloadPedidos replaces this list and
        /// LoadPedidoEspecifico grows it.
        /// </summary>
        List<InovarDal.IdentOrmModel.PedidoJustificaoFaltas> pedidos;
        /// <summary>
        /// Request chosen by SetSelectedPedido; null when no loaded request matched, and
        /// UpdatePedido needs it set.
        /// </summary>
        InovarDal.IdentOrmModel.PedidoJustificaoFaltas pedidoAtual;

        List<DTOMotivoJustificacaoFalta> lMotivos;
        private string myUser;
        private string myIP;

        public TratarPedidosJustificacaoVM(int idTurma, InovarMais.Core.Shared.AppItem app, string user, string ip)
        {
            myIdTurma = idTurma;
            myApp = app;
            myUser = user;
            myIP = ip;

            var l = MotivoJustificacaoFaltasService.DaListaMotivos(false).ToList();
            // Only active motives are kept, so both the combo rows and UsaMotivos ignore inactive
            // ones.
            lMotivos = l.FindAll(x => x.Activo == true);

            //Pedidos do professor, estado = 2
            pedidos = Service.GetPedidos(idTurma, (int)app, (int)DTOs.EstadoPedido.Pendente);
        }

        /// <summary>
        /// Recarrega pedidos mas usa outro estado
        /// </summary>
        /// <param name="estado"></param>
        public void ReloadPedidos(DTOs.EstadoPedido estado)
        {
            // Replaces the whole list; pedidoAtual still refers to the earlier selection until
            // SetSelectedPedido is called again.
            pedidos = Service.GetPedidos(myIdTurma, (int)myApp, (int)estado);
        }

        public DataTable GetPedidosDataSource()
        {
            DataTable dt = new DataTable();

            dt.Columns.Add("Key", typeof(int));
            dt.Columns.Add("Value", typeof(string));

            dt.AcceptChanges();

            // Key 0 is the placeholder row; selecting it leaves pedidoAtual null unless some
            // request has id 0.
            dt.Rows.Add(0, "<Selecionar pedido>");

            // Rows are ordered by submission date and show the date followed by the pupil name.
            foreach (var item in pedidos.OrderBy(x => x.Data))
            {
                dt.Rows.Add(item.Id, item.Data.ToString() + "   " + item.NomeAluno);
            }

            return dt;
        }

        public void SetSelectedPedido(int idPedido)
        {
            // FirstOrDefault gives null for an unknown id, and the first match if
            // LoadPedidoEspecifico added the same request twice.
            pedidoAtual = pedidos.FirstOrDefault(x => x.Id == idPedido);
        }

        public InovarDal.IdentOrmModel.PedidoJustificaoFaltas GetSelectedPedido()
        {
            return pedidoAtual;
        }

        public DataTable GetMotivosJustificacaoDataSource()
        {
            DataTable dt = new DataTable();

            dt.Columns.Add("Key", typeof(int));
            dt.Columns.Add("Value", typeof(string));

            dt.AcceptChanges();

            // With configured motives the table has two headed sections, motives and then other
            // actions; without them only the accept and refuse actions follow the placeholder.
            // Heading rows use key 0, which UpdatePedido neither justifies nor counts as accepted.
            if (lMotivos.Any())
            {
                dt.Rows.Add(0, "<Motivos configurados>");

                foreach (var item in lMotivos)
                {
                    dt.Rows.Add(item.PK_Motivo, item.Motivo);
                }

                dt.Rows.Add(0, "<Outras ações>");
                dt.Rows.Add(ACEITAR_KEY, "Aceitar (sem motivo)");
                dt.Rows.Add(NAOACEITAR_KEY, "Não aceitar (mantém-se a FI)");

            }
            else
            {
                dt.Rows.Add(0, "<Selecionar motivo>");
                dt.Rows.Add(ACEITAR_KEY, "Aceitar");
                dt.Rows.Add(NAOACEITAR_KEY, "Não aceitar (mantém-se a FI)");
            }

            return dt;
        }

        public bool UsaMotivos()
        {
            // True exactly when GetMotivosJustificacaoDataSource builds the sectioned layout with
            // configured motives.
            return lMotivos.Any();
        }

        /// <summary>
        /// Requires a selected request. It is saved as processed with the reason and decisions
        /// before any absence is justified, so a failure later on still leaves it saved as
        /// processed.
        /// </summary>
        public void UpdatePedido(string razao, List<InovarDal.IdentOrmModel.PedidoJustificaoFaltas_Falta> faltas)
        {
            pedidoAtual.RazaoDT = razao;
            pedidoAtual.Faltas = faltas;
            pedidoAtual.Estado = (int)DTOs.EstadoPedido.Processado;
            Service.SavePedido(pedidoAtual, "");

            var faltasService = new FaltasServiceNovoLayout();

            foreach (var item in faltas)
            {
                // Refused absences keep their unjustified absence mark and get no service call.
                if (item.IdMotivoPosProcessamento == NAOACEITAR_KEY)
                    continue;

                bool justificaFalta = false;
                // ACEITAR_KEY maps to motive 0 and any other value passes through as the motive
                // id; for example 88888 becomes 0, while a motive key 5 stays 5.
                int idMotivo = item.IdMotivoPosProcessamento == ACEITAR_KEY ? 0 : item.IdMotivoPosProcessamento;

                //aceitou mas selecionou "Sem motivo" ou "Com motivo"
                if (item.IdMotivoPosProcessamento > 0) justificaFalta = true;

                // Zero or negative decisions, such as the key-0 heading rows, leave the absence
                // untouched.
                if (justificaFalta)
                {
                    faltasService.JustificaFalta(pedidoAtual.IdMatricula, item.IdDisciplina, item.Dia, item.HoraInicio, item.HoraFim, (InovarMais.Core.Shared.AppItem)pedidoAtual.Aplicacao, myUser, myIP, idMotivo);
                }

            }

            //Moidei o envio da msg para o final depois de todas as faltas terem sido processadas
            //para poder ser enviada uma mensagem com a lista de faltas aceites/não aceites

            var srv = new MensagensAlunosService();

            // The sender is built from the director of the request's class, resolved to that
            // person's user id.
            InovarMais.Core.Shared.AppItem app = (InovarMais.Core.Shared.AppItem)pedidoAtual.Aplicacao;
            int idAnoLectivo = AnoLetivoService.DaAnoLetivoDaTurma(pedidoAtual.IdTurma, app);
            int idDT = TurmaService.GetIdDirectorTurma(app, pedidoAtual.IdTurma);
            int idUtilizadorDT = UtilizadoresService.GetIdUtilizador(idDT);

            var emissor = new MensagemAlunoAppEmissor(idUtilizadorDT, "", idDT, "");
            MensagemAlunoAppDestinatario destinatario = null;

            // The guardian's contact is looked up through a different data layer for
            // EnsinoSuperior than for every other application.
            if (app == InovarMais.Core.Shared.AppItem.EnsinoSuperior)
            {
                var idEE = new InovarProfissionalDAL.DAL.MatriculaService().GetPKEncarregadoEducacao(new[] { this.pedidoAtual.IdMatricula }.ToList()).FirstOrDefault();
                var objEE = new InovarProfissionalDAL.DAL.EncarregadoEducacao(idEE);
                destinatario = new MensagemAlunoAppDestinatario(objEE.Email, objEE.Tipo);
            }
            else
            {
                var dto = new MatriculaService().DaDadosEncarregadoEducacaoPelaMatricula(this.pedidoAtual.IdMatricula);
                destinatario = new MensagemAlunoAppDestinatario(dto.Email, dto.Tipo);
            }

            // The message body is filled in below, once the outcome has been worked out.
            var msg = new MensagemAlunoApp(Guid.NewGuid().ToString(),
                                    idAnoLectivo,
                                    this.pedidoAtual.IdAluno,
                                    "Pedido de justificação de faltas apresentado no Inovar Consulta",
                                    "",
                                    "",
                                    DateTime.Now,
                                    app,
                                    this.pedidoAtual.IdTurma,
                                    emissor,
                                    destinatario,
                                    false,
                                    null,
                                    "",
                                    "");

            // If every absence is refused or left undecided (key 0), the outcome is "não aceite". If
            // some are, it is "parcialmente aceite". If none are, it is "aceite". For example, 1
            // refused out of 3 gives "parcialmente aceite".
            string resultado = "aceite";
            if (faltas.Any(x => x.IdMotivoPosProcessamento <= 0 || x.IdMotivoPosProcessamento == NAOACEITAR_KEY))
            {
                var tot = faltas.Count(x => x.IdMotivoPosProcessamento <= 0 || x.IdMotivoPosProcessamento == NAOACEITAR_KEY);
                resultado = faltas.Count() == tot ? "não aceite" : "parcialmente aceite";
            }

            msg.Mensagem =
                "O pedido de justificação de faltas, submetido a {0}, com o motivo '{1}' e relativo ao aluno {2}, foi analisado e {3} pelo diretor de turma.".FormatWith(
                    this.pedidoAtual.Data.To_ddmmyyyy_ZeroPadded(),
                    this.pedidoAtual.MotivoEE,
                    this.pedidoAtual.NomeAluno, resultado);

            // Each absence falls in exactly one of the two lists below; ACEITAR_KEY counts as
            // justified.
            if (faltas.Any(x => x.IdMotivoPosProcessamento > 0 && x.IdMotivoPosProcessamento != NAOACEITAR_KEY))
            {
                var faltasAceites = faltas.FindAll(x => x.IdMotivoPosProcessamento > 0 && x.IdMotivoPosProcessamento != NAOACEITAR_KEY);
                msg.Mensagem += Environment.NewLine + Environment.NewLine + "Foram justificadas as faltas:";

                faltasAceites.ForEach(x =>
                {
                    // One line per absence: date, weekday name, start and end time, then subject.
                    msg.Mensagem += Environment.NewLine + x.Dia.To_ddmmyyyy_ZeroPadded() + ", " + GetDayOfWeek(x.Dia) + ", " + x.HoraInicio + " - " + x.HoraFim + ", " + x.Disciplina;
                });
            }

            if (faltas.Any(x => x.IdMotivoPosProcessamento <= 0 || x.IdMotivoPosProcessamento == NAOACEITAR_KEY))
            {
                var faltasNãoAceites = faltas.FindAll(x => x.IdMotivoPosProcessamento <= 0 || x.IdMotivoPosProcessamento == NAOACEITAR_KEY);
                msg.Mensagem += Environment.NewLine + Environment.NewLine + "Não foram justificadas as faltas:";

                faltasNãoAceites.ForEach(x =>
                {
                    msg.Mensagem += Environment.NewLine + x.Dia.To_ddmmyyyy_ZeroPadded() + ", " + GetDayOfWeek(x.Dia) + ", " + x.HoraInicio + " - " + x.HoraFim + ", " + x.Disciplina;
                });
            }

            // The reason text is appended whenever it is non-empty, whatever the outcome.
            if (!string.IsNullOrEmpty(razao))
            {
                msg.Mensagem += Environment.NewLine + Environment.NewLine + "O indeferimento deve-se a:" + Environment.NewLine + razao;
            }

            // Saving the message is the last step, after every absence has been processed.
            MensagensAlunosService.SaveMensagem(msg, "", "", "");
        }

        public bool VerificaSePedidoProcessado(int idPedido)
        {
            // True when the id is among the currently loaded requests, whatever their state.
            return pedidos.Select(x => x.Id).Contains(idPedido);
        }

        public void LoadPedidoEspecifico(int idPedido)
        {
            // Appends without checking for an id already present; with duplicates
            // SetSelectedPedido returns the first copy.
            pedidos.Add(Service.GetById(idPedido)); 
        }

        string GetDayOfWeek(DateTime d)
        {
            // Portuguese weekday names for the message lines; the empty fallback is never reached
            // for defined DayOfWeek values.
            if (d.DayOfWeek == DayOfWeek.Monday) return "segunda-feira";
            else if (d.DayOfWeek == DayOfWeek.Tuesday) return "terça-feira";
            else if (d.DayOfWeek == DayOfWeek.Wednesday) return "quarta-feira";
            else if (d.DayOfWeek == DayOfWeek.Thursday) return "quinta-feira";
            else if (d.DayOfWeek == DayOfWeek.Friday) return "sexta-feira";
            else if (d.DayOfWeek == DayOfWeek.Saturday) return "sabado";
            else if (d.DayOfWeek == DayOfWeek.Sunday) return "domingo";
            else return "";
        }
    }
}
