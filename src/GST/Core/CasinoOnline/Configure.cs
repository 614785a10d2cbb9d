/*
 * Serves the site's settings by name from a dictionary built out of dbo.AplicationParameters rows.
 * The first property read loads the LandeTix rows when nothing is cached yet, and Refresh replaces
 * the cache as a whole. Each property looks up its own name; a missing name gives null for strings
 * and 0 for numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GST.Core.Security;

namespace GST.Core.CasinoOnline
{
    /// <summary>The site's settings: the rows of dbo.AplicationParameters of the LandeTix application.</summary>
    public static class Configure
    {
        /// <summary>
        /// Null until the first Refresh. After that it is only ever replaced, never changed in
        /// place.
        /// </summary>
        private static Dictionary<string, string> values;

        /// <summary>Takes the settings as just read.</summary>
        public static void Refresh(List<AplicationParameter> parameters)
        {
            // Keys ignore case, so a row named "limit" answers Limit. When two rows share a name,
            // the later one in the list wins.
            Dictionary<string, string> fresh = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (AplicationParameter p in parameters)
                fresh[p.Name] = p.Value;
            // The new dictionary is filled before it is assigned, so a reader sees either the old
            // set or the complete new one, never a half-filled one.
            values = fresh;
        }

        private static string Get(string name)
        {
            // Settings are read from the database on the first lookup only; later lookups use the
            // cache until Refresh is called again.
            if (values == null)
                Refresh(AplicationParameter.LoadAll(IdAplication.LandeTix));
            string value;
            return values.TryGetValue(name, out value) ? value : null;
        }

        /// <summary>
        /// Parses with Convert.ToInt16's current-culture rules. A missing name reads as "0", and a
        /// value outside the short range throws OverflowException.
        /// </summary>
        private static short Short(string name) { return Convert.ToInt16(Get(name) ?? "0"); }
        /// <summary>
        /// The invariant culture makes "1.5" read as one and a half whatever the server's culture
        /// is; a missing name gives 0.
        /// </summary>
        private static decimal Dec(string name) { return Convert.ToDecimal(Get(name) ?? "0", CultureInfo.InvariantCulture); }

        public static string ActivationMessage => Get("ActivationMessage");
        public static short CurrencyOfBalance => Short("CurrencyOfBalance");
        public static string EvolutionAuthToken => Get("EvolutionAuthToken");
        public static string EvolutionLobbyPath => Get("EvolutionLobbyPath");
        public static string EvolutionLoginPath => Get("EvolutionLoginPath");
        public static string EvolutionTokenExternalLobby => Get("EvolutionTokenExternalLobby");
        public static string EvolutionUrl => Get("EvolutionUrl");
        public static string EvolutionUserName => Get("EvolutionUserName");
        /// <summary>
        /// Typed int but read through Short, so the stored value must fit in a short.
        /// </summary>
        public static int HourMaxCancelPay => Short("HourMaxCancelPay");
        public static short IdCasino => Short("IdCasino");
        public static short IdGamingProperty => Short("IdGamingProperty");
        public static string InitialClientStatus => Get("InitialClientStatus");
        public static decimal Limit => Dec("Limit");
        public static short LoguinAttemp => Short("LoguinAttemp");
        public static string MPCallBack => Get("MPCallBack");
        public static string MPCheckoutproAccessToken => Get("MPCheckoutproAccessToken");
        public static string MPCheckoutproAccessTokenNew => Get("MPCheckoutproAccessTokenNew");
        public static string MPCheckoutproBackUrlBase => Get("MPCheckoutproBackUrlBase");
        public static string MPCheckoutproBackUrlBaseNew => Get("MPCheckoutproBackUrlBaseNew");
        public static string MPCheckoutproEmailTo => Get("MPCheckoutproEmailTo");
        public static string MPCheckoutproName => Get("MPCheckoutproName");
        public static string MPCheckoutproNotificationUrlBase => Get("MPCheckoutproNotificationUrlBase");
        public static string MPClientId => Get("MPClientId");
        public static string MPClientSecret => Get("MPClientSecret");
        public static string MPDescription => Get("MPDescription");
        public static string MPExternalReference => Get("MPExternalReference");
        public static string MPStatementDescriptor => Get("MPStatementDescriptor");
        public static string MPToken => Get("MPToken");
        public static string MercadoPagoPaymentsURL => Get("MercadoPagoPaymentsURL");
        public static decimal MinAmountPay => Dec("MinAmountPay");
        public static string PrismaApikeyPrivate => Get("PrismaApikeyPrivate");
        public static string PrismaApikeyPublic => Get("PrismaApikeyPublic");
        public static string PrismaUrl => Get("PrismaUrl");
        public static string ShowCountries => Get("ShowCountries");
        public static string ShowState => Get("ShowState");
        public static string ShowTown => Get("ShowTown");
        public static string SiteCategoryImagePath => Get("SiteCategoryImagePath");
        public static string SiteGameImagePath => Get("SiteGameImagePath");
        public static string Terms => Get("Terms");
        public static string UserCreate => Get("UserCreate");
    }
}
