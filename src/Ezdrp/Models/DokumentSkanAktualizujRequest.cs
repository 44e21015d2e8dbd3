namespace Service.Ezdrp.Models
{
	/// <summary>
	/// Request potrzebny do wysłania działaniu skanAktualizuj
	/// </summary>
	public class DokumentSkanAktualizujRequest
	{
		/// <summary>
		/// [Wymagane] Sugeruje się by była to nazwa maszyny skanującej 
		/// </summary>
		public string Zrodlo { get; set; } = "Skaner";
		/// <summary>
		/// [Wymagane] Lista dokumentów, które podlegają aktualizacji plik 
		/// </summary>
		public List<DokumentKoduKreskowego> DokumentyKoduKreskowego { get; set; } = new();
	}
}
