/*
 * Re-serializes JSON response bodies after the action result has written them, normalising every
 * date to UTC. Dates are written as ISO strings, or as Unix seconds when the request's DateFormat
 * header is "unix". A body that cannot be read is swapped for a MemoryStream so the output can be
 * captured, rewritten and copied back to the original stream; a readable body is rewritten in
 * place. AddEncoding labels the content type with the UTF-8 charset that GetJsonData's bytes use.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Evvotor.AspNetCore.Readers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Controllers;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Evvotor.AspNetCore.Filters  {
    public sealed class JsonResultRewriterAttribute : ActionFilterAttribute {
        public override async Task OnResultExecutionAsync(ResultExecutingContext context, ResultExecutionDelegate next) {
            Stream responseStream = null;
            // A non-readable body cannot be read back after the result writes it, so the original
            // is kept aside and a buffer takes its place until the result has run.
            if (!context.HttpContext.Response.Body.CanRead) {
                responseStream = context.HttpContext.Response.Body;
                context.HttpContext.Response.Body = new MemoryStream();
            }
            await base.OnResultExecutionAsync(context, next);
            if (responseStream != null) {
                // 204 and 302 responses are not rewritten: the buffer is dropped and the original
                // stream is restored below without copying anything.
                if (context.HttpContext.Response.StatusCode != StatusCodes.Status204NoContent && context.HttpContext.Response.StatusCode != StatusCodes.Status302Found) {
                    byte[] buffer;
                    using var body = context.HttpContext.Response.Body;
                    body.Seek(0, SeekOrigin.Begin);
                    if (context.HttpContext.Response.ContentType?.StartsWith("application/json") == true) {
                        context.HttpContext.Response.ContentType = AddEncoding(context.HttpContext.Response.ContentType);
                        buffer = GetJsonData(body, context);
                    }
                    else {
                        buffer = new byte[body.Length];
                        body.Read(buffer, 0, buffer.Length);
                    }

                    // The length comes from the final bytes, which can differ in size from what
                    // the result wrote once the JSON is re-serialized.
                    context.HttpContext.Response.ContentLength = buffer.Length;
                    context.HttpContext.Response.Body = responseStream;
                    await context.HttpContext.Response.BodyWriter.WriteAsync(buffer);
                    return;
                }
                context.HttpContext.Response.Body = responseStream;
            }
            else {
                if (context.HttpContext.Response.ContentType?.StartsWith("application/json") == true 
                    && context.HttpContext.Response.StatusCode != StatusCodes.Status204NoContent) {
                    context.HttpContext.Response.ContentType = AddEncoding(context.HttpContext.Response.ContentType);
                    var body = context.HttpContext.Response.Body;
                    body.Seek(0, SeekOrigin.Begin);
                    var buffer = new byte[body.Length];
                    body.Read(buffer, 0, buffer.Length);                    
                    body.Seek(0, SeekOrigin.Begin);
                    // The copy is parsed from its own MemoryStream because the StreamReader in
                    // GetJsonData disposes the stream it reads, which would otherwise be the
                    // response body.
                    using var stream = new MemoryStream(buffer);
                    await context.HttpContext.Response.BodyWriter.WriteAsync(GetJsonData(stream, context));
                    // Cuts off leftover original bytes when the rewritten JSON is shorter than
                    // what the result first wrote.
                    body.SetLength(body.Position);
                }
            }
        }

        private static string AddEncoding(string contentType)
        {
            // Example: "application/json;" has no charset part, so it is trimmed to
            // "application/json" and returned as "application/json; charset=utf-8". A type that
            // already names any charset is returned unchanged.
            if (contentType.Split(';').Any(x => x.Contains("charset", System.StringComparison.CurrentCultureIgnoreCase)))
                return contentType;
            return contentType.TrimEnd(';', ' ') + "; charset=utf-8";
        }

        private static byte[] GetJsonData(Stream body, ResultExecutingContext context) {
            // Only an exact "unix" value, in any letter case, selects Unix seconds; a missing or
            // different header falls back to ISO UTC strings.
            bool useUnixTimeFormat = context.HttpContext.Request.Headers.TryGetValue("DateFormat", out var header) 
                                     && string.Equals(header, "unix", System.StringComparison.CurrentCultureIgnoreCase);
            using var reader = new StreamReader(body);
            using var wrapper = new JsonUtcTextReader(reader, useUnixTimeFormat); 
            return Encoding.UTF8.GetBytes(
                JToken.ReadFrom(wrapper).ToString(Formatting.None, useUnixTimeFormat
                    ? unixTimeFormatter 
                    : utcTimeFormatter));
        }

        private static readonly JsonConverter utcTimeFormatter = new IsoDateTimeConverter {
            DateTimeStyles = System.Globalization.DateTimeStyles.AdjustToUniversal
        };

        private static readonly JsonConverter unixTimeFormatter = new UnixDateTimeConverter();
    }
}
