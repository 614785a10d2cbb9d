using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Web;
using System.Web.Http.Filters;

namespace PriraLia
{
    /// <summary>
    /// An action that ends the response itself (HttpResponse.Redirect, as EvolutionRedirect does) aborts its thread;
    /// ASP.NET on IIS then sends what the action set, but on Mono the abort reaches Web API as an error and became a
    /// 500. This answers what the action set instead: its status and its redirect location.
    /// </summary>
    public class ResponseEndFilter : ExceptionFilterAttribute
    {
        public override void OnException(HttpActionExecutedContext context)
        {
            HttpResponse response = HttpContext.Current?.Response;
            if (!(context.Exception is ThreadAbortException) || response == null)
                return;
            context.Response = new HttpResponseMessage((HttpStatusCode)response.StatusCode);
            if (response.RedirectLocation != null)
                context.Response.Headers.Location = new Uri(response.RedirectLocation, UriKind.RelativeOrAbsolute);
        }
    }
}
