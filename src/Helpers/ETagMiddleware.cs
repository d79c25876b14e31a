/*
 * Buffers each response in memory so its bytes can be hashed into an ETag. InvokeAsync swaps the
 * response body for a MemoryStream and runs the rest of the pipeline. For a small 200 response
 * without its own ETag, it then sets a SHA-1 based ETag and answers 304 with no body when the
 * request's If-None-Match equals it; otherwise it copies the buffer to the real stream. UseETagger
 * registers it, so only responses produced by components after it in the pipeline are covered.
 */
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;
using Microsoft.AspNetCore.WebUtilities;
using System.IO;

namespace SmartLibrary.NetCore.Helpers
{
    public class ETagMiddleware
    {
        private readonly RequestDelegate _next;

        public ETagMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            var response = context.Response;
            var originalStream = response.Body;

            using (var ms = new MemoryStream())
            {
                response.Body = ms;
                try
                {
                    await _next.Invoke(context);

                    // At this point response.Body is still the MemoryStream, so IsEtagSupported
                    // measures the buffered length.
                    if (IsEtagSupported(response))
                    {
                        var checksum = CalculateChecksum(ms);

                        // The header is set before the comparison, so a 304 carries the same ETag.
                        response.Headers[HeaderNames.ETag] = checksum;

                        if (context.Request.Headers.TryGetValue(HeaderNames.IfNoneMatch, out var etag))
                        {
                            // The comparison is on exact text, quotes included, so a weak W/
                            // prefix or a comma-separated list of tags does not match.
                            if (checksum == etag)
                            {
                                response.StatusCode = StatusCodes.Status304NotModified;
                                // Returning here skips the copy below, so the buffered body is
                                // discarded and the client receives no content.
                                return;
                            }
                        }
                    }

                    // Rewinds because both the pipeline's writes and CalculateChecksum leave the
                    // position at the end of the buffer.
                    ms.Position = 0;
                    await ms.CopyToAsync(originalStream);
                }
                finally
                {
                    // Later writers, an exception handler among them, write to the client again.
                    response.Body = originalStream;
                }
            }
        }

        private static bool IsEtagSupported(HttpResponse response)
        {
            if (response.StatusCode != StatusCodes.Status200OK)
                return false;

            // 20480 bytes; larger bodies are still sent, just without an ETag.
            if (response.Body.Length > 20480) // 20 KB
                return false;

            if (response.Headers.ContainsKey(HeaderNames.ETag))
                return false;

            return true;
        }

        private static string CalculateChecksum(MemoryStream ms)
        {
            var checksum = "";
            using (SHA1 sha = SHA1.Create())
            {
                ms.Position = 0;
                var hash = sha.ComputeHash(ms);
                // The surrounding quotes make the value a strong entity tag, and Base64Url keeps
                // it to characters that are valid in a header.
                checksum = $"\"{WebEncoders.Base64UrlEncode(hash)}\"";
            }

            return checksum;
        }
    }

    public static class ApplicationBuilderExtensions
    {
        public static void UseETagger(this IApplicationBuilder app)
        {
            app.UseMiddleware<ETagMiddleware>();
        }
    }
}
