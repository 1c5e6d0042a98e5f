/*
 * Checks the request service against the seeded database: saving a request with its absences and
 * the message to the class director, storing attachments, reading requests by enrolment, by id and
 * by class and state, writing a new state alone, and reporting each marked absence as pending,
 * refused or without request, plus the name shown for an absence row. Each test acts through
 * Service and checks either Service's answers or raw rows read with Query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InovarDal.IdentOrmModel;
using InovarMais.Core.Shared;
using PedidosJustificacaoFaltas.DTOs;
using Xunit;

namespace PedidosJustificacaoFaltas.Tests
{
    public class ServiceTests : DatabaseTest
    {
        [Fact]
        public void SavePedido_stores_a_new_request_and_messages_the_class_director()
        {
            // Class 5 under application 2 has director 10, whose user is 100, so the single
            // message is expected for user 100.
            var pedido = Service.SavePedido(Pedido(5, 2, Falta(14), Falta(15)), "ee");

            Assert.NotEqual(0, pedido.Id);
            Assert.Equal(2, Query("SELECT 1 FROM \"PedidoJustificaoFaltas_Falta\" WHERE \"IdPedido\" = $1", pedido.Id).Rows.Count);
            var msg = Query("SELECT * FROM \"Mensagem\"").Rows.Cast<System.Data.DataRow>().Single();
            Assert.Equal(100, msg["IdUtilizador"]);
            Assert.Equal(Service.AssuntoMensagemDT, msg["Assunto"]);
            // The text begins with the request date as dd/MM/yyyy and the pupil's name, then a CR
            // LF line break before the guardian's reason.
            Assert.StartsWith("A 17/12/2026 foi submetido um pedido de justificação de faltas relativo ao aluno Ana Silva.\r\nA justificação apresentada foi: Doente", (string)msg["Texto"]);
            // The Json column holds the request with its newly given Id.
            Assert.Contains($"\"Id\":{pedido.Id},", (string)msg["Json"]);
        }

        [Fact]
        public void SavePedido_sends_no_message_for_an_edit_or_a_director_without_user()
        {
            // Saving again with a nonzero Id is an edit, and class 6's director has no user, so
            // neither adds a message; only the first save's message remains.
            var pedido = Service.SavePedido(Pedido(5, 2, Falta(14)), "ee");
            pedido.MotivoEE = "Consulta";
            Service.SavePedido(pedido, "ee");
            var semUtilizador = Service.SavePedido(Pedido(6, 2, Falta(14)), "ee");

            Assert.Single(Query("SELECT 1 FROM \"Mensagem\"").Rows);
            Assert.Equal("Consulta", Service.GetById(pedido.Id).MotivoEE);
            // Without a message, the request and its absence are still stored.
            Assert.Single(Service.GetById(semUtilizador.Id).Faltas);
        }

        [Fact]
        public void SaveAnexos_stores_each_attachment_under_its_id()
        {
            Service.SaveAnexos(new List<InovarServices.DALDTOs.Ficheiro>
            {
                new() { ID = 7, Nome = "atestado.pdf", File = new byte[] { 1, 2, 3 } },
                new() { ID = 9, Nome = "receita.png", File = new byte[] { 4 } },
            }, "ee");

            var rows = Query("SELECT \"Id\", \"Nome\", \"FicheiroX\" FROM \"Ficheiro\" ORDER BY \"Id\"").Rows;
            // The bytea column reads back as byte[], so whole rows compare as arrays of values.
            Assert.Equal(new object[] { 7, "atestado.pdf", new byte[] { 1, 2, 3 } }, rows[0].ItemArray);
            Assert.Equal(new object[] { 9, "receita.png", new byte[] { 4 } }, rows[1].ItemArray);
        }

        [Fact]
        public void GetHistoricoMatricula_names_subjects_per_application()
        {
            Service.SavePedido(Pedido(5, 2, Falta(14), Falta(15, 0, 30)), "ee");
            // This is an application-1 request: subject 20 is named from DisciplinaCurso there,
            // but from Disciplina in application 2.
            Service.SavePedido(Pedido(5, 1, Falta(16)), "ee");

            var basico = Assert.Single(Service.GetHistoricoMatricula(50, AppItem.EnsinoBasico));
            // The activity absence (subject 0, activity 30) gets the activity's name.
            Assert.Equal(new[] { "Matemática", "Xadrez" }, basico.Faltas.Select(f => f.Disciplina));
            var profissional = Assert.Single(Service.GetHistoricoMatricula(50, AppItem.Profissional));
            Assert.Equal("Redes", Assert.Single(profissional.Faltas).Disciplina);
            Assert.Empty(Service.GetHistoricoMatricula(51, AppItem.EnsinoBasico));
        }

        [Fact]
        public void GetById_loads_the_request_with_its_absences_and_pupil()
        {
            var id = Service.SavePedido(Pedido(5, 2, Falta(14), Falta(15, 0, 30)), "ee").Id;

            var pedido = Service.GetById(id);

            Assert.Equal(("Ana Silva", "Doente"), (pedido.NomeAluno, pedido.MotivoEE));
            Assert.Equal(new[] { "Matemática", "Xadrez" }, pedido.Faltas.Select(f => f.Disciplina));
        }

        [Fact]
        public void GetPedidos_returns_the_class_requests_in_a_state_each_with_its_own_absences()
        {
            var a = Service.SavePedido(Pedido(5, 2, Falta(14)), "ee");
            var b = Service.SavePedido(Pedido(5, 2, Falta(15), Falta(16, 0, 30)), "ee");
            Service.SavePedido(Pedido(6, 2, Falta(14)), "ee");
            // Once moved to Processado, this class-5 request drops out of the pending list, as
            // does the class-6 request by its class.
            Service.AlterarEstadoPedido(Service.SavePedido(Pedido(5, 2, Falta(17)), "ee").Id, EstadoPedido.Processado);

            var pedidos = Service.GetPedidos(5, 2, (int)EstadoPedido.Pendente);

            // Expects Id order, with a before b.
            Assert.Equal(new[] { a.Id, b.Id }, pedidos.Select(p => p.Id));
            Assert.All(pedidos, p => Assert.Equal("Ana Silva", p.NomeAluno));
            // Each request carries only its own absences, not the other's.
            Assert.Equal(new[] { 14 }, pedidos[0].Faltas.Select(f => f.Dia.Day));
            Assert.Equal(new[] { "Matemática", "Xadrez" }, pedidos[1].Faltas.Select(f => f.Disciplina));
            Assert.Empty(Service.GetPedidos(5, 1, (int)EstadoPedido.Pendente));
        }

        [Fact]
        public void AlterarEstadoPedido_writes_only_the_state()
        {
            var id = Service.SavePedido(Pedido(5, 2, Falta(14)), "ee").Id;

            Service.AlterarEstadoPedido(id, EstadoPedido.Rejeitado);

            var pedido = Service.GetById(id);
            // Rejeitado reads back as 3, while the reason and the class stay as saved.
            Assert.Equal((3, "Doente", 5), (pedido.Estado, pedido.MotivoEE, pedido.IdTurma));
        }

        /// <summary>
        /// The 10:00 time differs from the midnight Dia of saved absences, so the pending result
        /// expected below needs days compared by date only.
        /// </summary>
        static Service.Falta Marcada(int dia, int idDisciplina = 20)
            => new() { dia = new DateTime(2026, 12, dia, 10, 0, 0), inicio = "08:30", fim = "09:20", idDisciplina = idDisciplina };

        [Fact]
        public void GetStatusFaltas_marks_pending_and_unrequested_absences()
        {
            Service.SavePedido(Pedido(5, 2, Falta(14)), "ee");

            var faltas = Service.GetStatusFaltas(1, 5, new List<Service.Falta> { Marcada(14), Marcada(15), Marcada(14, 21) });

            Assert.Equal(Service.Falta.status.pendente, faltas[0].estado);
            // The date is today's, the day the request was saved in this test.
            Assert.Equal($"Pedido pendente, submetido a {DateTime.Now:dd/MM/yyyy}", faltas[0].motivo);
            Assert.Equal(Service.Falta.status.semPedido, faltas[1].estado);
            // Day 15 has no request, and day 14 with subject 21 matches no requested absence
            // either.
            Assert.Equal(Service.Falta.status.semPedido, faltas[2].estado);
        }

        [Fact]
        public void GetStatusFaltas_takes_the_newest_request_and_keeps_absences_without_requests()
        {
            var antigo = Service.SavePedido(Pedido(5, 2, Falta(14)), "ee");
            var novo = Service.SavePedido(Pedido(5, 2, Falta(14)), "ee");
            Sql("UPDATE \"PedidoJustificaoFaltas\" SET \"RazaoDT\" = $1 WHERE \"Id\" = $2", "Sem comprovativo", novo.Id);
            // Both requests cover day 14; only the newer, higher-Id one is refused, with its
            // reason set by raw SQL.
            Service.AlterarEstadoPedido(novo.Id, EstadoPedido.Rejeitado);

            var falta = Assert.Single(Service.GetStatusFaltas(1, 5, new List<Service.Falta> { Marcada(14) }));
            Assert.Equal(Service.Falta.status.rejeitado, falta.estado);
            // The refusal text quotes RazaoDT after today's date.
            Assert.Equal($"Indeferido a {DateTime.Now:dd/MM/yyyy} pela seguinte razão: Sem comprovativo", falta.motivo);

            Service.AlterarEstadoPedido(antigo.Id, EstadoPedido.Rejeitado);
            Service.AlterarEstadoPedido(novo.Id, EstadoPedido.Pendente);
            // With the states swapped, the newer request, now pending, still decides, so the
            // newest request wins whatever its state.
            Assert.Equal(Service.Falta.status.pendente, Service.GetStatusFaltas(1, 5, new List<Service.Falta> { Marcada(14) })[0].estado);
            // Class 6 has no requests, yet the absence is still returned, marked semPedido.
            Assert.Equal(Service.Falta.status.semPedido, Assert.Single(Service.GetStatusFaltas(1, 6, new List<Service.Falta> { Marcada(14) })).estado);
        }

        [Fact]
        public void GetNomeDisciplinaApoioAtividade_shows_the_support_group_or_the_subject()
        {
            Assert.Equal("Apoio", Service.GetNomeDisciplinaApoioAtividade(new PedidoJustificaoFaltas_Falta { GrupoApoio = "Apoio", Disciplina = "Matemática" }));
            // A nonzero IdAtividadeProf gives null even when a subject name is set.
            Assert.Null(Service.GetNomeDisciplinaApoioAtividade(new PedidoJustificaoFaltas_Falta { IdAtividadeProf = 5, Disciplina = "Matemática" }));
            // An empty GrupoApoio counts as none, so the subject name is shown.
            Assert.Equal("Matemática", Service.GetNomeDisciplinaApoioAtividade(new PedidoJustificaoFaltas_Falta { GrupoApoio = "", Disciplina = "Matemática" }));
        }
    }
}
