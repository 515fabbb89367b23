/*
 * Per request, picks a database name from the request's host and stores it in an AsyncLocal, so
 * code running later in the same asynchronous flow reads it through DatabaseName. The constructor
 * keeps the hosting environment in a static field, which getDatabaseFromHost needs for the web
 * root.
 */
using System;
using System.Dynamic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using System.IO;
using System.Threading;

namespace EvdeBex
{
    public class RequestDatabaseMiddleware
    {
        private readonly RequestDelegate next;
        private readonly ILogger<RequestDatabaseMiddleware> logger;
        private static IHostingEnvironment _env;
        /// <summary>
        /// AsyncLocal gives each request flow its own value; a value set before awaiting next is
        /// visible to the rest of the pipeline.
        /// </summary>
        private static readonly AsyncLocal<string> databaseName = new AsyncLocal<string>();
        public static string DatabaseName => databaseName.Value;

        public RequestDatabaseMiddleware(RequestDelegate Next, ILogger<RequestDatabaseMiddleware> Logger, IHostingEnvironment env )
        {
            _env = env;
            next = Next;
            logger = Logger;
        }

        public async Task Invoke(HttpContext httpContext)
        {
            databaseName.Value = getDatabaseFromHost(httpContext);
            await next(httpContext);
        }
        public static string getDatabaseFromHost(HttpContext HttpContext)
        {
            var host = HttpContext.Request.Host.Host;
            string tempDatabaseName = "";
            var path = Path.Join(_env.WebRootPath, "files") + Path.DirectorySeparatorChar;
            // Any other host maps to its own name only if files/<host>.txt exists under the web
            // root; otherwise the result is an empty string. Localhost always gets a fixed name.
            if (host != "localhost")
            {
                if (File.Exists(path + host + ".txt"))
                {
                    tempDatabaseName = host;
                } 
            }
            else
            {
                tempDatabaseName = "denemeDrabenia1";
            }

            return tempDatabaseName;
        }
    }

    public static class MiddlewareExtensions
    {
        public static IApplicationBuilder UseEvdeBex(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<RequestDatabaseMiddleware>();
        }
    }
}
