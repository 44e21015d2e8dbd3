/*
 * Pairs a document barcode with the path of its scanned file.
 */
namespace Service.Models;

public record UploadItem(string Barcode, string FilePath);
