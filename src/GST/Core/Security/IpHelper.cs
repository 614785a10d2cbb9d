using System.Web;

namespace GST.Core.Security
{
    public static class IpHelper
    {
        /// <summary>The address of the caller of the current request, as a proxy forwards it or as seen.</summary>
        public static string GetClientIPAddress()
        {
            HttpContext context = HttpContext.Current;
            if (context == null)
                return string.Empty;
            string forwarded = context.Request.Headers["X-Forwarded-For"];
            if (!string.IsNullOrEmpty(forwarded))
                return forwarded.Split(',')[0].Trim();
            return context.Request.UserHostAddress ?? string.Empty;
        }
    }
}
