using System;
using System.Data.SqlClient;
using GST.Core.AccessControl;

namespace GST.Core.CasinoOnline
{
    /// <summary>A game of the catalogue, a row of dbo.LANDETIX_Games.</summary>
    public class Games
    {
        public int IdGame { get; set; }
        public int IdIntegrator { get; set; }
        public string IntegratorGameId { get; set; }

        public static Games Load(int idGame, DataServer ds)
        {
            throw new NotImplementedException("issue 6: game providers' wallets");
        }

        /// <summary>The game of an integrator's channel (its own id for the game), or null.</summary>
        public static Games Load(string channel, DataServer ds)
        {
            using (SqlDataReader r = ds.GetReaderSQL("SELECT IdGame, IdIntegrator, IntegratorGameId FROM dbo.LANDETIX_Games WHERE IntegratorGameId = " + DataServer.Str(channel) + " ORDER BY IdGame"))
            {
                if (!r.Read())
                    return null;
                return new Games { IdGame = Convert.ToInt32(r["IdGame"]), IdIntegrator = Convert.ToInt32(r["IdIntegrator"]), IntegratorGameId = r["IntegratorGameId"] as string };
            }
        }
    }

    /// <summary>A company whose games the casino offers, a row of dbo.Integrators.</summary>
    public class Integrators
    {
        public int IdIntegrator { get; set; }
        public string ShortName { get; set; }

        public static Integrators Load(int id, DataServer ds)
        {
            throw new NotImplementedException("issue 6: game providers' wallets");
        }
    }

    /// <summary>The totals of a day's movements.</summary>
    public class DayStats
    {
        public static DayStats Load(DateTime day)
        {
            throw new NotImplementedException("issue 3: SQL Server stand-in, data access, settings, lists, catalogue and history");
        }
    }
}
