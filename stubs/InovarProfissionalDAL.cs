/*
 * Stand-in for the maker's InovarProfissionalDAL assembly, which no registry serves: course
 * subject names and the guardians of the professional and higher-education enrolments (tables
 * DisciplinaCurso, MatriculaProfissional, EncarregadoEducacaoProfissional).
 */
using System.Collections.Generic;
using System.Linq;
using InovarDal;

namespace InovarProfissionalDAL.DAL
{
    public class CursoService
    {
        public string GetNomeDisciplina(int idDisciplina)
            => IdentDataConnection.Query("SELECT \"Nome\" FROM \"DisciplinaCurso\" WHERE \"Id\" = $1", r => r.GetString(0), idDisciplina).FirstOrDefault();
    }

    public class MatriculaService
    {
        public List<int> GetPKEncarregadoEducacao(List<int> idsMatricula)
            => IdentDataConnection.Query("SELECT \"IdEncarregadoEducacao\" FROM \"MatriculaProfissional\" WHERE \"Id\" = ANY($1) AND \"IdEncarregadoEducacao\" IS NOT NULL",
                r => r.GetInt32(0), idsMatricula.ToArray());
    }

    public class EncarregadoEducacao
    {
        public string Email { get; set; }
        public string Tipo { get; set; }

        public EncarregadoEducacao(int id)
        {
            IdentDataConnection.Query("SELECT \"Email\", \"Tipo\" FROM \"EncarregadoEducacaoProfissional\" WHERE \"Id\" = $1", r =>
            {
                Email = r["Email"] as string;
                Tipo = r["Tipo"] as string;
                return 0;
            }, id);
        }
    }
}
