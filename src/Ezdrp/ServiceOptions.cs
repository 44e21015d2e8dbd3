/*
 * Holds settings bound from the "Config" section and checked by data-annotation attributes.
 * GetUsers turns the Users strings into EzdrpUser objects once. Generate builds the form fields of
 * an api_credentials token request.
 */
using System.ComponentModel.DataAnnotations;
using Service.Util;

namespace Service.Ezdrp
{
	public class ServiceOptions
	{
		public const string Section = "Config";

		[Range(1, 65535)] public int Port { get; set; } = 5071;
		[Required] public string UploadPath { get; set; } = string.Empty;
		[Required] public string ApiUrl { get; set; } = string.Empty;
		[Required] public string ApiKey { get; set; } = string.Empty;
		[Required] public string IdKey { get; set; } = string.Empty;
		[Required] public string BusinessKey { get; set; } = string.Empty;
		[Required] public List<string> Users { get; set; } = new List<string>(0);
		public readonly IReadOnlyList<string> Extensions = ["pdf", "docx"];

		private List<EzdrpUser> _users = new List<EzdrpUser>(0);
		private bool _usersInitialized;
		/// <summary>
		/// Each entry is lowercased and split on ':'. Entries without exactly one colon are
		/// skipped, and repeats with the same Computer and Login are dropped. The list is cached
		/// after the first call, so later changes to Users are not seen.
		/// </summary>
		public List<EzdrpUser> GetUsers()
		{
			if (!_usersInitialized)
			{
				foreach (var item in Users)
				{
					var data = item.ToLower().Split(':');
					if (data.Length != 2)
						continue;

					var user = new EzdrpUser(data[0], data[1]);
					if(!_users.Any(x => x.Computer == user.Computer && x.Login == user.Login))
						_users.Add(user);
				}

				_usersInitialized = true;
			}

			return _users;
		}

		public Dictionary<string, string> Generate(string? uid = null)
		{
			// The same round-trip timestamp is sent as "rt" and hashed with ApiKey into "akh", so
			// both fields must use this one value.
			var now = DateTime.Now.ToString("O");

			var result = new Dictionary<string, string>
			{
				{ "client_id", $"api_{Cryptography.Hash($"ezdrp-web.{ApiUrl}")}" },
				{ "grant_type", "api_credentials" },
				{ "scope", "api.ezdrp.gov.pl" },
				{ "pid", BusinessKey },
				{ "aki", IdKey },
				{ "rt", now },
				{ "akh", Cryptography.Hash(now + ApiKey) },
			};

			// "uid" is added only for a non-empty value.
			if (!string.IsNullOrEmpty(uid))
			{
				result.Add("uid", uid);
			}

			return result;
		}
	}
}
