using System;
using System.Data.SqlClient;
using GST.Core.AccessControl;

namespace GST.Core.CasinoOnline
{
    /// <summary>A game of the catalogue, a row of dbo.LANDETIX_Games.</summary>
    public class Games
    {
        public int IdGame { get; set; }
        public string Name { get; set; }
        public int IdIntegrator { get; set; }
        public string IntegratorGameId { get; set; }

        /// <summary>The game, or null when there is none.</summary>
        public static Games Load(int idGame, DataServer ds)
        {
            return Read("IdGame = " + idGame, ds);
        }

        /// <summary>The game of an integrator's channel (its own id for the game), or null.</summary>
        public static Games Load(string channel, DataServer ds)
        {
            return Read("IntegratorGameId = " + DataServer.Str(channel), ds);
        }

        private static Games Read(string where, DataServer ds)
        {
            using (SqlDataReader r = ds.GetReaderSQL("SELECT IdGame, Name, IdIntegrator, IntegratorGameId FROM dbo.LANDETIX_Games WHERE " + where + " ORDER BY IdGame"))
            {
                if (!r.Read())
                    return null;
                return new Games
                {
                    IdGame = Convert.ToInt32(r["IdGame"]),
                    Name = r["Name"] as string,
                    IdIntegrator = Convert.ToInt32(r["IdIntegrator"]),
                    IntegratorGameId = r["IntegratorGameId"] as string
                };
            }
        }
    }

    /// <summary>A company whose games the casino offers, a row of dbo.Integrators.</summary>
    public class Integrators
    {
        public int IdIntegrator { get; set; }
        public string Name { get; set; }
        public string ShortName { get; set; }

        /// <summary>The integrator, or null when there is none.</summary>
        public static Integrators Load(int id, DataServer ds)
        {
            using (SqlDataReader r = ds.GetReaderSQL("SELECT IdIntegrator, Name, ShortName FROM dbo.Integrators WHERE IdIntegrator = " + id))
            {
                if (!r.Read())
                    return null;
                return new Integrators { IdIntegrator = id, Name = r["Name"] as string, ShortName = r["ShortName"] as string };
            }
        }
    }
}
