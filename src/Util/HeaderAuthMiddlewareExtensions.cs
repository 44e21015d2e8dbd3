/*
 * Adds the header authorization middleware to the request pipeline through an extension method.
 */
namespace Service.Util;

public static class HeaderAuthMiddlewareExtensions {
  public static IApplicationBuilder UseHeaderAuthorization(this IApplicationBuilder builder) {
    return builder.UseMiddleware<HeaderAuthorizationMiddleware>();
  }
}
