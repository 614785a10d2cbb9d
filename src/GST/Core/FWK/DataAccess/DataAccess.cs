using System.Configuration;

namespace GST.Core.FWK.DataAccess
{
    /// <summary>Where the casino's database is: the connection string "DSN" of Web.config.</summary>
    public static class DataAccess
    {
        public static string DSN
        {
            get { return ConfigurationManager.ConnectionStrings["DSN"].ConnectionString; }
        }
    }
}
