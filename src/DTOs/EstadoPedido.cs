/*
 * Request states, passed as their integer codes when requests are queried or saved.
 */
using InovarDal.IdentOrmModel;

namespace PedidosJustificacaoFaltas.DTOs
{
    public enum EstadoPedido { Processado = 1, Pendente = 2, Rejeitado = 3 }
}
