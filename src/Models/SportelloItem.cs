/*
 * Holds one counter entry read from the list_sportelli response by ApiClient.ListSportelliAsync,
 * which never sets SottoRepartoId, so it stays 0.
 */
namespace SyveZo.Models
{
    public class SportelloItem
    {
        public int Id { get; set; }
        public string Nome { get; set; } = string.Empty;
        public int SottoRepartoId { get; set; }
        public string SottoRepartoNome { get; set; } = string.Empty;
        public string RepartoNome { get; set; } = string.Empty;
        public string Sigla { get; set; } = string.Empty;
    }
}
