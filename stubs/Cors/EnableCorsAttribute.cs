// Stand-in for Microsoft.AspNet.WebApi.Cors, which this machine's NuGet does not serve.
// Only what the controllers use: [EnableCors(origins, headers, methods)] adds the
// Access-Control-Allow-* headers to the response of the action it marks.
using System.Web.Http.Filters;

namespace System.Web.Http.Cors
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
    public sealed class EnableCorsAttribute : ActionFilterAttribute
    {
        private readonly string origins;
        private readonly string headers;
        private readonly string methods;

        public EnableCorsAttribute(string origins, string headers, string methods)
        {
            this.origins = origins;
            this.headers = headers;
            this.methods = methods;
        }

        public override void OnActionExecuted(HttpActionExecutedContext context)
        {
            if (context.Response == null)
                return;
            context.Response.Headers.Remove("Access-Control-Allow-Origin");
            context.Response.Headers.Add("Access-Control-Allow-Origin", origins);
            context.Response.Headers.Add("Access-Control-Allow-Headers", headers);
            context.Response.Headers.Add("Access-Control-Allow-Methods", methods);
        }
    }
}
