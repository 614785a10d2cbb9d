using System;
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

        /// <summary>The game of an integrator's channel (its own id for the game).</summary>
        public static Games Load(string channel, DataServer ds)
        {
            throw new NotImplementedException("issue 7: Evolution and Altenar");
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
}
