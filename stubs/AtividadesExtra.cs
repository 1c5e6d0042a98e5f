/*
 * Stand-in for the maker's i9.Services.AtividadesExtra assembly, which no registry serves: the
 * name of an extra activity, from table AtividadeExtra.
 */
using System.Linq;
using InovarDal;

namespace i9.Services.AtividadesExtra.Services
{
    public static class AtividadeService
    {
        public static string GetNomeAtividade(int idAtividadeExtra)
            => IdentDataConnection.Query("SELECT \"Nome\" FROM \"AtividadeExtra\" WHERE \"Id\" = $1", r => r.GetString(0), idAtividadeExtra).FirstOrDefault();
    }
}
