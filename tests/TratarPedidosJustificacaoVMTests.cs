/*
 * Tests the view model for handling absence-justification requests against a database. Each test
 * seeds reason and absence rows with SQL, saves requests through the shared service, builds the
 * view model with id 5 and checks its data sources, selection, reload and decision behaviour.
 * Decide runs the full decision path: it saves a two-absence request, inserts matching absence
 * rows, selects the request, assigns a reason to each absence and calls UpdatePedido. The later
 * tests then read back the stored request, the absence rows and the single guardian message. The
 * last tests check the ComboBox extension that sizes a drop-down to its texts.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Gizmox.WebGUI.Forms;
using InovarMais.Core.Shared;
using PedidosJustificacaoFaltas.DTOs;
using Xunit;

namespace PedidosJustificacaoFaltas.Tests
{
    public class TratarPedidosJustificacaoVMTests : DatabaseTest
    {
        /// <summary>
        /// The tests expect the accept entry of the reasons list to carry 88888 and the refuse
        /// entry to carry the view model's own constant, so both serve as expected keys and as
        /// reasons assigned to absences.
        /// </summary>
        const int Aceitar = 88888, NaoAceitar = TratarPedidosJustificacaoVM.NAOACEITAR_KEY;

        /// <summary>
        /// Reads the Key column of every row in order; the cast throws if a key is not boxed as
        /// int.
        /// </summary>
        static int[] Keys(DataTable dt) => dt.Rows.Cast<DataRow>().Select(r => (int)r["Key"]).ToArray();

        [Fact]
        public void Screen_lists_pending_requests_and_active_reasons_and_selects_reloads_and_loads()
        {
            // Only the active reason 1 should be listed; the inactive reason 3 is seeded to show
            // that it is filtered out.
            Sql("INSERT INTO \"MotivoJustificacaoFalta\" VALUES (1, 'Doença', true), (3, 'Antigo', false)");
            var a = Service.SavePedido(Pedido(5, 2, Falta(14)), "ee");
            var b = Service.SavePedido(Pedido(5, 2, Falta(15)), "ee");
            var processado = Service.SavePedido(Pedido(5, 2, Falta(16)), "ee");
            // Marking the third request processed leaves only a and b, after a leading 0 entry, in
            // the default list.
            Service.AlterarEstadoPedido(processado.Id, EstadoPedido.Processado);

            var vm = new TratarPedidosJustificacaoVM(5, AppItem.EnsinoBasico, "dt", "127.0.0.1");

            var pedidos = vm.GetPedidosDataSource();
            Assert.Equal(new[] { 0, a.Id, b.Id }, Keys(pedidos));
            Assert.EndsWith("   Ana Silva", (string)pedidos.Rows[1]["Value"]);
            Assert.True(vm.UsaMotivos());
            // Expected order: a 0 entry, active reason 1, a second 0 entry, then accept and
            // refuse.
            Assert.Equal(new[] { 0, 1, 0, Aceitar, NaoAceitar }, Keys(vm.GetMotivosJustificacaoDataSource()));
            vm.SetSelectedPedido(b.Id);
            Assert.Equal(15, vm.GetSelectedPedido().Faltas.Single().Dia.Day);
            // The answer depends on which requests the view model has loaded: the processed one
            // reports true only after ReloadPedidos, and a reports true after
            // LoadPedidoEspecifico.
            Assert.False(vm.VerificaSePedidoProcessado(processado.Id));
            vm.ReloadPedidos(EstadoPedido.Processado);
            Assert.True(vm.VerificaSePedidoProcessado(processado.Id));
            Assert.False(vm.VerificaSePedidoProcessado(a.Id));
            vm.LoadPedidoEspecifico(a.Id);
            Assert.True(vm.VerificaSePedidoProcessado(a.Id));
        }

        [Fact]
        public void Reasons_fall_back_to_accept_or_refuse_without_active_reasons()
        {
            // With only an inactive reason, UsaMotivos is false and the list keeps just the 0
            // entry plus accept and refuse.
            Sql("INSERT INTO \"MotivoJustificacaoFalta\" VALUES (3, 'Antigo', false)");

            var vm = new TratarPedidosJustificacaoVM(5, AppItem.EnsinoBasico, "dt", "127.0.0.1");

            Assert.False(vm.UsaMotivos());
            var motivos = vm.GetMotivosJustificacaoDataSource();
            Assert.Equal(new[] { 0, Aceitar, NaoAceitar }, Keys(motivos));
            Assert.Equal("Aceitar", motivos.Rows[1]["Value"]);
        }

        TratarPedidosJustificacaoVM Decide(int aplicacao, string razao, params int[] motivos)
        {
            var pedido = Service.SavePedido(Pedido(5, aplicacao, Falta(14), Falta(15)), "ee");
            // Inserts absence rows for days 14 and 15 so UpdatePedido has rows to mark;
            // Justificadas reads them back ordered by day.
            foreach (var dia in new[] { 14, 15 })
                Sql("INSERT INTO \"Falta\" (\"IdMatricula\", \"IdDisciplina\", \"Aplicacao\", \"Dia\", \"HoraInicio\", \"HoraFim\") VALUES (50, 20, $1, $2, '08:30', '09:20')",
                    aplicacao, new System.DateTime(2026, 12, dia));
            var vm = new TratarPedidosJustificacaoVM(5, (AppItem)aplicacao, "dt", "127.0.0.1");
            vm.SetSelectedPedido(pedido.Id);
            var faltas = vm.GetSelectedPedido().Faltas;
            // Reasons are assigned by position, so an absence without a matching argument keeps
            // its loaded value.
            for (int i = 0; i < motivos.Length; i++) faltas[i].IdMotivoPosProcessamento = motivos[i];
            vm.UpdatePedido(razao, faltas);
            return vm;
        }

        /// <summary>
        /// Single() fails the test unless exactly one message row was written.
        /// </summary>
        static DataRow Mensagem() => Query("SELECT * FROM \"MensagemAluno\"").Rows.Cast<DataRow>().Single();

        static object[][] Justificadas() => Query("SELECT \"Justificada\", \"IdMotivo\" FROM \"Falta\" ORDER BY \"Dia\"").Rows.Cast<DataRow>().Select(r => r.ItemArray).ToArray();

        [Fact]
        public void UpdatePedido_processes_the_request_justifies_accepted_absences_and_messages_the_guardian()
        {
            Sql("INSERT INTO \"MotivoJustificacaoFalta\" VALUES (1, 'Doença', true)");
            // Absence 14 gets active reason 1 and absence 15 is refused, which gives the partly
            // accepted case.
            var vm = Decide(2, "Sem comprovativo", 1, NaoAceitar);

            var pedido = Service.GetById(vm.GetSelectedPedido().Id);
            Assert.Equal(((int)EstadoPedido.Processado, "Sem comprovativo"), (pedido.Estado, pedido.RazaoDT));
            Assert.Equal(new[] { 1, NaoAceitar }, pedido.Faltas.Select(f => f.IdMotivoPosProcessamento));
            // An absence with a real reason is justified and stores that reason; a refused one
            // stays unjustified with no reason.
            Assert.Equal(new[] { new object[] { true, 1 }, new object[] { false, System.DBNull.Value } }, Justificadas());
            var msg = Mensagem();
            Assert.Equal(("mae@example.com", "Mãe", 100, 1, 5, 2026), (msg["EmailDestinatario"], msg["TipoDestinatario"], msg["IdUtilizadorEmissor"], msg["IdAluno"], msg["IdTurma"], msg["IdAnoLectivo"]));
            Assert.Equal(string.Join(System.Environment.NewLine,
                "O pedido de justificação de faltas, submetido a 17/12/2026, com o motivo 'Doente' e relativo ao aluno Ana Silva, foi analisado e parcialmente aceite pelo diretor de turma.", "",
                "Foram justificadas as faltas:", "14/12/2026, segunda-feira, 08:30 - 09:20, Matemática", "",
                "Não foram justificadas as faltas:", "15/12/2026, terça-feira, 08:30 - 09:20, Matemática", "",
                "O indeferimento deve-se a:", "Sem comprovativo"), msg["Mensagem"]);
        }

        [Theory]
        [InlineData(Aceitar, "aceite", true)]
        [InlineData(NaoAceitar, "não aceite", false)]
        [InlineData(0, "não aceite", false)]
        public void UpdatePedido_tells_the_guardian_the_outcome(int motivo, string resultado, bool justificada)
        {
            // The same key on both absences gives a fully accepted or fully refused outcome; 0
            // counts as refused, and accept justifies the rows without storing a reason id.
            Decide(2, "", motivo, motivo);

            Assert.Contains($"foi analisado e {resultado} pelo diretor de turma.", (string)Mensagem()["Mensagem"]);
            Assert.Equal(new object[] { justificada, justificada }, Justificadas().Select(r => r[0]));
            Assert.All(Justificadas(), r => Assert.Equal(System.DBNull.Value, r[1]));
        }

        [Fact]
        public void UpdatePedido_finds_the_EnsinoSuperior_guardian_through_InovarProfissionalDAL()
        {
            // Application 3 makes the lookup return the father, where application 2 returned the
            // mother.
            Decide(3, "", Aceitar, Aceitar);

            Assert.Equal(("pai@example.com", "Pai"), (Mensagem()["EmailDestinatario"], Mensagem()["TipoDestinatario"]));
        }

        static ComboBox Combo(object source, int width) => new() { DataSource = source, DisplayMember = "Value", Width = width };

        static DataTable Textos(params int[] lengths)
        {
            var dt = new DataTable();
            dt.Columns.Add("Value");
            foreach (var n in lengths) dt.Rows.Add(new string('x', n) + "  ");
            return dt;
        }

        [Fact]
        public void TrySetAutoDropDownWidth_sizes_the_drop_down_to_the_longest_text()
        {
            // A DataView source is used here and a DataTable in the next test, so both source
            // kinds are covered.
            var cmb = Combo(new DataView(Textos(10, 40, 25)), 100);
            cmb.TrySetAutoDropDownWidth();
            // The 40-character row sets the width; the shorter rows do not change it.
            Assert.Equal(240, cmb.DropDownWidth);
        }

        /// <summary>
        /// 10 characters fit inside the 100-wide box, so the box width is kept; 400 characters
        /// exceed the limit and are held at 1000.
        /// </summary>
        [Theory]
        [InlineData(10, 100, 100)]
        [InlineData(400, 100, 1000)]
        public void TrySetAutoDropDownWidth_keeps_the_box_width_as_floor_and_1000_as_cap(int length, int width, int expected)
        {
            var cmb = Combo(Textos(length), width);
            cmb.TrySetAutoDropDownWidth();
            Assert.Equal(expected, cmb.DropDownWidth);
        }
    }
}
