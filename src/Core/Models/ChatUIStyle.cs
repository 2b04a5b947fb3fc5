/*
 * Chat UI styles with explicit integer values 0 through 9, stored as int.
 */
namespace BelviLor.Core.Models
{
    public enum ChatUIStyle : int
    {
        Padrao = 0,
        Rubricas = 1,
        Formulas = 2,
        Consultorias = 3,
        AnalisadorRelatorios = 4,
        PlanejadorTributario = 5,
        Orquestrador = 6,
        DemonstrativoINSSEsocial = 7,
        VinculoContas = 8,
        Dashboard = 9
    }
}
