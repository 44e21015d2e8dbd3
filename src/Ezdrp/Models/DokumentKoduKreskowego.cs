namespace Service.Ezdrp.Models
{
	/// <summary>
	/// One scanned file reported to skanAktualizuj, identified by barcode.
	/// </summary>
	public class DokumentKoduKreskowego
	{
		/// <summary>
		/// Kod Kreskowy
		/// </summary>
		public string KodKreskowy { get; set; } = string.Empty;
		/// <summary>
		/// Id uploadu pdf'a na storage ezdrp-api Przyjmujemy wartość pdf_id z pliku storage.json
		/// </summary>
		public string IdPlikStorage { get; set; } = string.Empty;
		/// <summary>
		/// Suma SHA-256 pliku wyjściowego
		/// </summary>
		public string CheckSum { get; set; } = string.Empty;
		/// <summary>
		/// Rozmiar pliku wyjściowego
		/// </summary>
		public int Size { get; set; }
		/// <summary>
		/// Oryginalna nazwa pliku
		/// </summary>
		public string NazwaPliku { get; set; } = string.Empty;
	}
}
