/*
 * Accepts multipart uploads of barcode-keyed files from the user stored in HttpContext.Items under
 * "user". It writes each file into that user's upload directory and queues the batch as one
 * UploadJob on ISendQueue. ParseFiles picks the accepted form files, and Upload refuses any
 * barcode whose path would land outside the upload root.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Service.Ezdrp;
using Service.Models;
using Service.Services;

namespace Service.Controllers
{
	[Route("app")]
	[ApiController]
	public class AppController : ControllerBase
	{
		private readonly ISendQueue _queue;
		private readonly ILogger<AppController> _logger;
		private readonly ServiceOptions _options;

		public AppController(ILogger<AppController> logger, ISendQueue queue, IOptions<ServiceOptions> options)
		{
			_logger = logger;
			_queue = queue;
			_options = options.Value;
		}

		[HttpGet("validate")]
		public IActionResult Validate()
		{
			return Ok();
		}

		[HttpPost("upload")]
		public async Task<IActionResult> Upload()
		{
			var user = Request.HttpContext.Items["user"] as EzdrpUser;
			if(user == null)
				return BadRequest();

			// ParseFiles yields an empty dictionary when the form cannot be read, so a broken form
			// also ends in 400.
			var files = ParseFiles();
			_logger.LogInformation("{user} sent {count} files", user, files.Count);
			if(files.Count == 0)
				return BadRequest();

			try
			{ 
				var uploadDir = user.GetUploadPath(_options.UploadPath);
				var uploadJob = new UploadJob(user, uploadDir);
				// The trailing separator makes the prefix check exact: with root "/up/a/", a path
				// such as "/up/ab/x.pdf" does not match.
				var uploadRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(uploadDir)) + Path.DirectorySeparatorChar;
				foreach (var (barcode, file) in files)
				{
					var extension = Path.GetExtension(file.FileName);
					var filePath = Path.GetFullPath(Path.Combine(uploadDir, barcode + extension));
					// A barcode such as "../x" resolves outside the root, so the whole request is
					// rejected.
					if (!filePath.StartsWith(uploadRoot, StringComparison.Ordinal))
					{
						_logger.LogWarning("[{guid}] Barcode {barcode} does not resolve to a file in {path}", uploadJob.Id, barcode, uploadRoot);
						return BadRequest();
					}

					_logger.LogInformation("[{guid}] Uploading {barcode} to {path}", uploadJob.Id, barcode, filePath);

					// FileMode.Create overwrites an earlier file with the same barcode and
					// extension.
					using var stream = new FileStream(filePath, FileMode.Create);
					await file.CopyToAsync(stream);
					_logger.LogInformation("[{guid}] Uploading {barcode} has been finished", uploadJob.Id, barcode);
					uploadJob.Items.Add(new UploadItem(barcode, filePath));
				}

				// The job is queued only after every file has been copied.
				await _queue.Add(uploadJob);
			}
			catch (Exception e)
			{
				_logger.LogError(e, "Cannot finish request");
				return StatusCode(500);
			}
		   
			return Ok();
		}

		private Dictionary<string, IFormFile> ParseFiles()
		{
			var result = new Dictionary<string, IFormFile>(0);
			try
			{
				// A part named "files[ABC]" becomes key "ABC". Parts are kept only if their name
				// has one '[', they are non-empty, and their dotless extension is in Extensions,
				// which is case-sensitive. Repeated names make ToDictionary throw, and the catch
				// returns an empty result.
				result = Request.Form.Files
					.Where(x => x.Name.StartsWith("files[")
								&& x.Name.Count(c => c == '[') == 1
								&& x.Length > 0
								&& _options.Extensions.Contains(Path.GetExtension(x.FileName).Replace(".", "")))
					.ToDictionary(x => x.Name.Replace("files[", "").Replace("]", ""), x => x);
			}
			catch (Exception e)
			{
				_logger.LogError(e, "Cannot parse files from request");
			}

			return result;
		}
	}
}
