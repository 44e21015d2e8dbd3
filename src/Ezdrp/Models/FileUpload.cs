namespace Service.Ezdrp.Models
{
	/// <summary>
	/// One entry of the JSON array answered by the file repository's file-upload.
	/// </summary>
	public class FileUpload
	{
		/// <summary>
		/// Id pliku w repozytorium plików
		/// </summary>
		public string Index { get; set; } = string.Empty;
		/// <summary>
		/// Nazwa pliku
		/// </summary>
		public string Name { get; set; } = string.Empty;
		/// <summary>
		/// Suma SHA-256 pliku
		/// </summary>
		public string Checksum { get; set; } = string.Empty;
		/// <summary>
		/// Rozmiar pliku
		/// </summary>
		public int Size { get; set; }
	}
}
