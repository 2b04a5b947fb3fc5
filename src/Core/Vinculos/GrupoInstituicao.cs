/*
 * Institution groups: SemBloqueios as 0, then groups A through E numbered 1 to 5.
 */
namespace BelviLor.Core.Vinculos
{
    public enum GrupoInstituicao
    {
        SemBloqueios = 0,
        A_Aneel = 1,
        B_TipoAnaliticoSintetico = 2,
        C_Cvm = 3,
        D_SpedPjFinanceira = 4,
        E_BancoCentral2025 = 5,
    }
}
