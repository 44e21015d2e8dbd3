/*
 * Rejects any request without a valid set of Ezd- headers; otherwise it passes the request on with
 * the matching configured user stored in HttpContext.Items under "user". Checks run in order: all
 * four headers present, a known computer and login, a round-trip date within 12 hours of server
 * time, and a hash equal to SHA-256 of auth plus computer, login and date.
 */
using Microsoft.Extensions.Options;
using Service.Ezdrp;

namespace Service.Util;

public class HeaderAuthorizationMiddleware {
  private readonly RequestDelegate _next;
  private readonly ServiceOptions _options;
  private readonly ILogger<HeaderAuthorizationMiddleware> _logger;

  public const string ComputerHeader = "Ezd-Computer";
  public const string LoginHeader = "Ezd-Login";
  public const string DateHeader = "Ezd-Date";
  public const string HashHeader = "Ezd-Hash";

  public HeaderAuthorizationMiddleware(RequestDelegate next, IOptions<ServiceOptions> options,
                                       ILogger<HeaderAuthorizationMiddleware> logger) {
    _next = next;
    _options = options.Value;
    _logger = logger;
  }

  public async Task InvokeAsync(HttpContext context) {
    var computer = context.Request.Headers[ComputerHeader].ToString().ToLower();
    var login = context.Request.Headers[LoginHeader].ToString().ToLower();
    var date = context.Request.Headers[DateHeader].ToString();
    var hash = context.Request.Headers[HashHeader].ToString();

    // Computer and login are lowercased before lookup and hashing, so PC1 and Jan are hashed as
    // authpc1jan followed by the date string exactly as sent.
    if (new[] { computer, login, date, hash }.Any(string.IsNullOrEmpty)) {
      await Abort(context, "NO_AUTH");
      return;
    }

    var user = _options
               .GetUsers()
               .FirstOrDefault(x =>
                                   x.Computer == computer &&
                                   x.Login == login);
    if (user == null) {
      await Abort(context, "BAD_AUTH");
      return;
    }

    if (!DateTime.TryParseExact(date, "O", null,
                                System.Globalization.DateTimeStyles.None,
                                out var requestDate)) {
      await Abort(context, "INVALID_DATE");
      return;
    }

    var timeDiff = DateTime.Now.Subtract(requestDate);
    if (timeDiff.TotalHours < -12 || timeDiff.TotalHours > 12) {
      await Abort(context, "INVALID_TIME");
      return;
    }

    var check = Cryptography.Hash("auth" + computer + login + date);
    if (hash != check) {
      await Abort(context, "INVALID_AUTH");
      return;
    }

    context.Items["user"] = user;
    await _next(context);
  }

  /// <summary>
  /// Each rejection returns status 400 with a body naming the failed check, and the pipeline ends
  /// there.
  /// </summary>
  private static async Task Abort(HttpContext context, string message = "") {
    context.Response.StatusCode = 400;
    await context.Response.WriteAsync(message);
  }
}
