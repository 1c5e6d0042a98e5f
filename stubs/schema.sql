-- Stand-in database of the school-management system: the tables that the stubs in stubs/ read and
-- write in place of the maker's assemblies. Loading it again empties every table.
DROP SCHEMA IF EXISTS public CASCADE;
CREATE SCHEMA public;

-- InovarDal.IdentOrmModel
CREATE TABLE "PedidoJustificaoFaltas" (
  "Id" serial PRIMARY KEY, "IdMatricula" int NOT NULL, "IdAluno" int NOT NULL, "IdTurma" int NOT NULL,
  "Aplicacao" int NOT NULL, "Estado" int NOT NULL, "Data" timestamp NOT NULL, "MotivoEE" text,
  "RazaoDT" text, "CreatedOn" timestamp NOT NULL);
CREATE TABLE "PedidoJustificaoFaltas_Falta" (
  "Id" serial PRIMARY KEY, "IdPedido" int NOT NULL REFERENCES "PedidoJustificaoFaltas",
  "Dia" timestamp NOT NULL, "HoraInicio" text, "HoraFim" text, "IdDisciplina" int NOT NULL,
  "IdAtividadeExtra" int NOT NULL, "IdAtividadeProf" int NOT NULL, "GrupoApoio" text,
  "IdMotivoPosProcessamento" int NOT NULL);

-- InovarDal.DALIMAGENS
CREATE TABLE "Ficheiro" ("Id" int PRIMARY KEY, "Nome" text, "FicheiroX" bytea);

-- InovarServices, InovarProfissionalDAL and AtividadesExtra lookups
CREATE TABLE "Aluno" ("Id" int PRIMARY KEY, "Nome" text NOT NULL, "DataNascimento" timestamp NOT NULL);
CREATE TABLE "Professor" ("Id" int PRIMARY KEY, "IdUtilizador" int);
CREATE TABLE "Turma" (
  "Id" int NOT NULL, "Aplicacao" int NOT NULL, "IdDirectorTurma" int NOT NULL, "IdAnoLectivo" int NOT NULL,
  PRIMARY KEY ("Id", "Aplicacao"));
CREATE TABLE "Disciplina" ("Id" int PRIMARY KEY, "Nome" text NOT NULL);
CREATE TABLE "DisciplinaCurso" ("Id" int PRIMARY KEY, "Nome" text NOT NULL);
CREATE TABLE "AtividadeExtra" ("Id" int PRIMARY KEY, "Nome" text NOT NULL);
CREATE TABLE "MotivoJustificacaoFalta" ("Id" int PRIMARY KEY, "Motivo" text NOT NULL, "Activo" boolean NOT NULL);
CREATE TABLE "EncarregadoEducacao" ("Id" int PRIMARY KEY, "Email" text, "Tipo" text);
CREATE TABLE "Matricula" ("Id" int PRIMARY KEY, "IdAluno" int NOT NULL, "IdEncarregadoEducacao" int REFERENCES "EncarregadoEducacao");
CREATE TABLE "EncarregadoEducacaoProfissional" ("Id" int PRIMARY KEY, "Email" text, "Tipo" text);
CREATE TABLE "MatriculaProfissional" ("Id" int PRIMARY KEY, "IdEncarregadoEducacao" int REFERENCES "EncarregadoEducacaoProfissional");

-- A pupil's absences; JustificaFalta marks one justified with a reason.
CREATE TABLE "Falta" (
  "Id" serial PRIMARY KEY, "IdMatricula" int NOT NULL, "IdDisciplina" int NOT NULL, "Aplicacao" int NOT NULL,
  "Dia" date NOT NULL, "HoraInicio" text NOT NULL, "HoraFim" text NOT NULL,
  "Justificada" boolean NOT NULL DEFAULT false, "IdMotivo" int);

-- Messages: to users of the program (EnviaMensagemByInovar) and to a pupil's guardian (SaveMensagem).
CREATE TABLE "Mensagem" (
  "Id" serial PRIMARY KEY, "IdUtilizador" int NOT NULL, "Assunto" text, "Texto" text, "Json" text);
CREATE TABLE "MensagemAluno" (
  "Id" text PRIMARY KEY, "IdAnoLectivo" int, "IdAluno" int, "IdTurma" int, "Aplicacao" int,
  "Assunto" text, "Data" timestamp, "IdUtilizadorEmissor" int, "IdProfessorEmissor" int,
  "EmailDestinatario" text, "TipoDestinatario" text, "Mensagem" text);
