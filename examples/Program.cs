// Does the host program's part: puts a small school into PostgreSQL, then runs every job of the
// library through its real classes and prints what each returned.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Gizmox.WebGUI.Forms;
using InovarDal;
using InovarDal.IdentOrmModel;
using InovarMais.Core.Shared;
using Npgsql;
using PedidosJustificacaoFaltas;
using PedidosJustificacaoFaltas.DTOs;

// A class (5) whose director (10) has user 100, a pupil (1) enrolled (50) with a guardian (40),
// two subjects, an extra activity, the pupil's absences and three reasons, one inactive.
Sql("INSERT INTO \"Aluno\" VALUES ($1, $2, $3)", 1, "Ana Silva", new DateTime(2012, 3, 4));
Sql("INSERT INTO \"Professor\" VALUES ($1, $2)", 10, 100);
// Values go by column position: class 5, application EnsinoBasico, director 10, year 2026. The
// director's user 100, inserted above, is who the request's message should reach.
Sql("INSERT INTO \"Turma\" VALUES ($1, $2, $3, $4)", 5, (int)AppItem.EnsinoBasico, 10, 2026);
Sql("INSERT INTO \"Disciplina\" VALUES ($1, $2), ($3, $4)", 20, "Matemática", 21, "Português");
Sql("INSERT INTO \"AtividadeExtra\" VALUES ($1, $2)", 30, "Clube de Robótica");
Sql("INSERT INTO \"EncarregadoEducacao\" VALUES ($1, $2, $3)", 40, "mae.silva@example.com", "Mãe");
Sql("INSERT INTO \"Matricula\" VALUES ($1, $2, $3)", 50, 1, 40);
// Reason 3 has Activo false, so DaListaMotivos(true) leaves it out through its `Activo OR NOT $1`
// filter.
Sql("INSERT INTO \"MotivoJustificacaoFalta\" VALUES ($1, $2, $3), ($4, $5, $6), ($7, $8, $9)",
    1, "Doença", true, 2, "Consulta médica", true, 3, "Motivo antigo", false);
// The same list is written as Falta rows below and sent in the request, so day, start, end and
// subject match between the two when absences are justified or their status is looked up.
var faltas = new List<PedidoJustificaoFaltas_Falta>
{
    new() { Dia = new DateTime(2026, 12, 14), HoraInicio = "08:30", HoraFim = "09:20", IdDisciplina = 20 },
    new() { Dia = new DateTime(2026, 12, 15), HoraInicio = "10:00", HoraFim = "10:50", IdDisciplina = 21 },
    new() { Dia = new DateTime(2026, 12, 16), HoraInicio = "15:00", HoraFim = "16:00", IdAtividadeExtra = 30 },
};
// Only IdDisciplina goes into Falta, so the activity absence is stored with IdDisciplina 0, the
// int default of its DTO.
foreach (var f in faltas)
    Sql("INSERT INTO \"Falta\" (\"IdMatricula\", \"IdDisciplina\", \"Aplicacao\", \"Dia\", \"HoraInicio\", \"HoraFim\") VALUES ($1, $2, $3, $4, $5, $6)",
        50, f.IdDisciplina, (int)AppItem.EnsinoBasico, f.Dia, f.HoraInicio, f.HoraFim);

Console.WriteLine("== 1. The guardian submits a request");
// Id is left 0, so the request is saved as new; the returned object is read for its Id and
// CreatedOn below.
var pedido = Service.SavePedido(new PedidoJustificaoFaltas
{
    IdMatricula = 50, IdAluno = 1, IdTurma = 5, Aplicacao = (int)AppItem.EnsinoBasico, Estado = (int)EstadoPedido.Pendente,
    Data = new DateTime(2026, 12, 17), MotivoEE = "Esteve doente com febre", Faltas = faltas,
}, "ee@127.0.0.1");
Console.WriteLine($"Request {pedido.Id} saved on {pedido.CreatedOn}; message to the director:");
// A string passed to Print is run as SQL; here it lists the Mensagem rows that SavePedido wrote.
Print("SELECT \"IdUtilizador\", \"Assunto\", \"Texto\" FROM \"Mensagem\"");

Console.WriteLine("== 2. Its attachment");
Service.SaveAnexos(new List<InovarServices.DALDTOs.Ficheiro> { new() { ID = 7, Nome = "atestado.pdf", File = new byte[] { 37, 80, 68, 70 } } }, "ee@127.0.0.1");
// length() prints the stored byte count rather than the bytes themselves.
Print("SELECT \"Id\", \"Nome\", length(\"FicheiroX\") FROM \"Ficheiro\"");

Console.WriteLine("== 3. History of the enrolment");
foreach (var p in Service.GetHistoricoMatricula(50, AppItem.EnsinoBasico)) Show(p);
Console.WriteLine("== 4. The request by id");
Show(Service.GetById(pedido.Id));
Console.WriteLine("== 5. Pending requests of the class");
Service.GetPedidos(5, (int)AppItem.EnsinoBasico, (int)EstadoPedido.Pendente).ForEach(Show);

Console.WriteLine("== 9. The director's screen");
var vm = new TratarPedidosJustificacaoVM(5, AppItem.EnsinoBasico, "dt", "127.0.0.1");
Print(vm.GetPedidosDataSource());
// The reasons table is kept because its Key/Value rows supply the keys chosen at step 10 and the
// combo box's data at step 11.
var motivos = vm.GetMotivosJustificacaoDataSource();
Print(motivos);
vm.SetSelectedPedido(pedido.Id);
Console.WriteLine($"Uses reasons: {vm.UsaMotivos()}; selected: {vm.GetSelectedPedido().Id}; loaded: {vm.VerificaSePedidoProcessado(pedido.Id)}");

Console.WriteLine("== 10. The director accepts, refuses, accepts without reason");
var decididas = vm.GetSelectedPedido().Faltas;
decididas[0].IdMotivoPosProcessamento = 1;
decididas[1].IdMotivoPosProcessamento = TratarPedidosJustificacaoVM.NAOACEITAR_KEY;
// Finds the Key of the row whose Value is "Aceitar (sem motivo)"; Single throws unless exactly one
// row has that text.
decididas[2].IdMotivoPosProcessamento = motivos.AsEnumerable().Single(r => (string)r["Value"] == "Aceitar (sem motivo)").Field<int>("Key");
vm.UpdatePedido("Sem comprovativo para Português", decididas);
Print("SELECT \"EmailDestinatario\", \"Mensagem\" FROM \"MensagemAluno\"");
// An absence justified through the stub's JustificaFalta stores IdMotivo as NULLIF(reason, 0), so
// reason 0 shows as an empty IdMotivo here.
Print("SELECT \"Dia\", \"HoraInicio\", \"IdDisciplina\", \"Justificada\", \"IdMotivo\" FROM \"Falta\" ORDER BY \"Id\"");
vm.ReloadPedidos(EstadoPedido.Processado);
Console.WriteLine($"Processed requests: {vm.GetPedidosDataSource().Rows.Count - 1}");

Console.WriteLine("== 6, 7. The request set to refused, and the pupil's absences marked");
Service.AlterarEstadoPedido(pedido.Id, EstadoPedido.Rejeitado);
// Maps each absence to Service.Falta and appends one on 18/12 that no request covers, so the
// result also shows an absence without a request.
var status = Service.GetStatusFaltas(1, 5, faltas.Select(f => new Service.Falta { dia = f.Dia, inicio = f.HoraInicio, fim = f.HoraFim, idDisciplina = f.IdDisciplina })
    .Append(new Service.Falta { dia = new DateTime(2026, 12, 18), inicio = "08:30", fim = "09:20", idDisciplina = 20 }).ToList());
status.ForEach(f => Console.WriteLine($"{f.dia:dd/MM} {f.inicio} {f.idDisciplina}: {f.estado} {f.motivo}"));
vm.LoadPedidoEspecifico(pedido.Id);
Console.WriteLine($"Loaded again by id: {vm.VerificaSePedidoProcessado(pedido.Id)}");

Console.WriteLine("== 8. Names shown for the absence rows");
Service.GetById(pedido.Id).Faltas.ForEach(f => Console.WriteLine(Service.GetNomeDisciplinaApoioAtividade(f)));

Console.WriteLine("== 11. Drop-down width of the reasons combo box");
var combo = new ComboBox { DataSource = motivos, DisplayMember = "Value", Width = 100 };
combo.TrySetAutoDropDownWidth();
Console.WriteLine($"Width {combo.Width}, drop-down {combo.DropDownWidth}");
return 0;

static void Show(PedidoJustificaoFaltas p)
{
    Console.WriteLine($"Request {p.Id} ({p.NomeAluno}), state {p.Estado}, '{p.MotivoEE}'");
    p.Faltas.ForEach(f => Console.WriteLine($"  {f.Dia:dd/MM/yyyy} {f.HoraInicio}-{f.HoraFim} {f.Disciplina}"));
}

// Binds each argument in order to $1, $2 and so on; every call opens its own connection and
// disposes it when the method ends.
static void Sql(string sql, params object[] args)
{
    using var db = (NpgsqlConnection)IdentDataConnection.DBFactory.OpenDbConnection();
    using var cmd = new NpgsqlCommand(sql, db);
    foreach (var a in args) cmd.Parameters.Add(new NpgsqlParameter { Value = a });
    cmd.ExecuteNonQuery();
}

// Takes either a DataTable, printed as is, or an SQL string, which is run and loaded into a new
// table. Any other object leaves an empty table and prints nothing.
static void Print(object source)
{
    var table = source as DataTable ?? new DataTable();
    if (source is string sql)
    {
        using var db = (NpgsqlConnection)IdentDataConnection.DBFactory.OpenDbConnection();
        table.Load(new NpgsqlCommand(sql, db).ExecuteReader());
    }
    // Each row prints as its values joined by " | ", e.g. 7 | atestado.pdf | 4 for step 2.
    foreach (DataRow row in table.Rows) Console.WriteLine("  " + string.Join(" | ", row.ItemArray));
}
