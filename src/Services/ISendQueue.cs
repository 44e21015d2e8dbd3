using Service.Models;

namespace Service.Services
{
	public interface ISendQueue
	{
		ValueTask Add(UploadJob job);
		/// <summary>
		/// Returns the work for the next job; the caller runs it with its own token.
		/// </summary>
		ValueTask<Func<CancellationToken, ValueTask>> Get(CancellationToken cancellationToken);
		Task Reload(CancellationToken cancellationToken);
	}
}
