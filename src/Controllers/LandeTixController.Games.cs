/*
 * Serves game catalogue data over POST routes: one game's details and image file names, filtered
 * game lists, and the visible categories. GetGames takes one of three paths: the cached
 * lMorePlayed list for category "HOT", the cached lEvolutionTables list for "LIVE", or a
 * stored-procedure query for anything else. The first GetGames call starts one background thread
 * running StartMesas, which refreshes lEvolutionTables. lMorePlayed is reloaded inline through
 * LoadMorePlayed once its ten-minute deadline passes. Image names join an id, a slot number and an
 * extension taken from the row's ContentType, so IdMachine 42 with image/png gives "42-1.png".
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using GST.Core.AccessControl;
using System.Threading;
using GST.Core.FWK.DataAccess;
using static PriraLia.Controllers.LandeTixController;
using System.Data.Common;
using System.Web;
using System.ComponentModel.Design;
using System.Security.Cryptography;
using GST.Core.CasinoOnline;

namespace PriraLia.Controllers
{
    public partial class LandeTixController : ApiController
    {
        [System.Web.Http.Cors.EnableCorsAttribute(origins: "*", methods: "*", headers: "*")]
        [Route("api/LandeTix/TEST")]
        [HttpPost]
        public void test( JObject jsonData)
        {
            // Loads DayStats for the current moment; the endpoint sends back no body.
            DayStats.Load(DateTime.Now);

        }
        /// <summary>
        /// Runs for the life of the process on the thread GetGames starts, waking once a minute. It
        /// reloads when the 15-minute deadline in tEvolutionTables has passed, or when the list is
        /// null or empty, so an empty list is retried every minute rather than every 15.
        /// </summary>
        private static void StartMesas()
        {
            while (true)
            {
                if (tEvolutionTables < DateTime.Now || lEvolutionTables == null || lEvolutionTables.Count<1)
                {
                    // The deadline is moved before loading, so a slow load isn't repeated on the
                    // next wake-up unless the list is still null or empty.
                    tEvolutionTables = DateTime.Now.AddMinutes(15);
                    var x = EvolutionTables.LoadAll();
                    // An empty result doesn't replace tables already held, so GetGames keeps
                    // serving the previous list.
                    if (x.Count > 0) lEvolutionTables = x;
                }
                // The one-minute sleep bounds how late a refresh can start after its deadline.
                Thread.Sleep(60000);
            }
        }

         
       
        
        [System.Web.Http.Cors.EnableCorsAttribute(origins: "*", methods: "*", headers: "*")]
        [Route("api/LandeTix/GetGame")]
        [HttpPost]
        public ResponseGames GetGame(JObject jsonData)
        {
            // A second server object is needed because the image reader below is opened while this
            // first reader is still open.
            DataServer srAPI = new MsSQLServer(DataAccess.DSN);
            DataServer srAPIx = new MsSQLServer(DataAccess.DSN);
            ResponseGames rGames = new ResponseGames();
            // Throws if the body has no IdGame property; the id is then embedded in the SQL
            // literal with its single quotes doubled.
            string idGame = ((dynamic)jsonData).IdGame.Value;
            using (DbDataReader reader = srAPI.GetReaderSQL($"dbo.LANDETIX_P_S_Games  '{idGame?.Replace("'", "''")}'"))
            {
                // Only the first row is used. With no row, rGames keeps its defaults, and the
                // image names below are built from IdMachine 0.
                if (reader.Read())
                {
                    rGames.IdMachine = Convert.ToInt32(reader["idmachine"]);
                    rGames.Name = reader["Name"].ToString();
                    rGames.IntegratorGameId = reader["IntegratorGameId"].ToString();
                    if (reader["SubIntegratorGameId"] != DBNull.Value)
                    {
                        // For IntegratorGameId "abc" and SubIntegratorGameId "7" the result is
                        // "abc-7"; a null or empty sub id leaves the id unchanged.
                        if (reader["SubIntegratorGameId"].ToString() != string.Empty) rGames.IntegratorGameId = rGames.IntegratorGameId + "-" + reader["SubIntegratorGameId"].ToString();
                    }
                    rGames.Description = reader["Description"].ToString();
                    rGames.Categories = ResponseCategories.LoadxGame(rGames.IdMachine);
                }
                // The image query runs even when no game row was found, keyed by the same request
                // id.
                using (DbDataReader readerx = srAPIx.GetReaderSQL($"dbo.LANDETIX_P_S_GamesImages  '{idGame?.Replace("'", "''")}'"))
                {
                    // ix numbers the image rows from 1, and rows 1 to 3 fill imagen, imagen2 and
                    // imagen3. Later rows are read but ignored. A row with an unlisted ContentType
                    // leaves its slot unset but still uses up its position.
                    int ix = 1;
                    while (readerx.Read())
                    {
                        if (ix == 1)
                        {
                            switch (readerx["ContentType"] as string)
                            {
                                case "image/jpeg":
                                    rGames.imagen = rGames.IdMachine.ToString() + "-1.jpg";
                                    break;
                                case "image/png":
                                    rGames.imagen = rGames.IdMachine.ToString() + "-1.png";
                                    break;
                                case "image/gif":
                                    rGames.imagen = rGames.IdMachine.ToString() + "-1.gif";
                                    break;
                                
                            }
                        }
                        if (ix == 2)
                        {
                            switch (readerx["ContentType"] as string)
                            {
                                case "image/jpeg":
                                    rGames.imagen2 = rGames.IdMachine.ToString() + "-2.jpg";
                                    break;
                                case "image/png":
                                    rGames.imagen2 = rGames.IdMachine.ToString() + "-2.png";
                                    break;
                                case "image/gif":
                                    rGames.imagen2 = rGames.IdMachine.ToString() + "-2.gif";
                                    break;
                               
                            }
                        }
                        if (ix == 3)
                        {
                            switch (readerx["ContentType"] as string)
                            {
                                case "image/jpeg":
                                    rGames.imagen3 = rGames.IdMachine.ToString() + "-3.jpg";
                                    break;
                                case "image/png":
                                    rGames.imagen3 = rGames.IdMachine.ToString() + "-3.png";
                                    break;
                                case "image/gif":
                                    rGames.imagen3 = rGames.IdMachine.ToString() + "-3.gif";
                                    break;
                                
                            }
                        }
                        
                        ix++;
                    }
                }
           }
            return rGames;
        }
        [System.Web.Http.Cors.EnableCorsAttribute(origins: "*", methods: "*", headers: "*")]
        [Route("api/LandeTix/GetGames")]
        [HttpPost]
        public List<ResponseGames> GetGames(JObject jsonData)
        {
            DataServer srAPI = new MsSQLServer(DataAccess.DSN);
            List<ResponseGames> xrGames = new List<ResponseGames>();
            ResponseGames rGames;
            long idClient = 0;
            bool onlyLiked = false;
            string cLiked = string.Empty;
            // The refresher thread is created on the first call. CompareExchange only stores it if
            // HiloMesas is still null, and only that thread is started, so concurrent first calls
            // run a single refresh loop.
            if (HiloMesas == null)
            {
                Thread hilo = new Thread(() => StartMesas());
                if (Interlocked.CompareExchange(ref HiloMesas, hilo, null) == null) hilo.Start();

            }
            // The reload runs on whichever request sees the expired deadline. The deadline is
            // pushed forward first, so other requests keep using the previous list meanwhile.
            if (tMorePlayed< DateTime.Now)
            {
                tMorePlayed = DateTime.Now.AddMinutes(10);
                lMorePlayed = LoadMorePlayed();

            }
            // IdClient and liked are optional, and any failure is swallowed. For {"IdClient":"15"}
            // with no liked, idClient stays 15 and onlyLiked stays false. A missing or non-numeric
            // IdClient leaves 0, and only the text "1" turns onlyLiked on.
            try
            {
                string dClient = ((dynamic)jsonData).IdClient.Value;
                idClient = Convert.ToInt64(dClient);
                cLiked = ((dynamic)jsonData).liked.Value;
                onlyLiked = cLiked == "1" ? true : false;
            }
            catch { }


            // These three properties are required; a missing one throws before any branch runs.
            string category = ((dynamic)jsonData).category.Value;
            string features = ((dynamic)jsonData).features.Value;
            string id = ((dynamic)jsonData).gameType.Value;
            if (category == "HOT")
            {
                // Returns the shared cached list itself, ignoring features, gameType and the
                // client.
                return lMorePlayed;
            }else 
            if (category == "LIVE")
            {
                string EvolutionUrl = Configure.EvolutionUrl;
                try {
                    // An empty gameType lists every table; otherwise only tables whose
                    // gameTypeUnified equals it are listed. If lEvolutionTables is still null, the
                    // catch below leaves the result empty.
                    foreach (EvolutionTables t in lEvolutionTables) {
                    if (id== string.Empty || t.gameTypeUnified== id)
                    {
                        rGames = new ResponseGames();
                        // Live tables carry IdMachine 0, and their id is gameTypeUnified and
                        // tableId joined by a dash.
                        rGames.IdMachine = 0;
                        rGames.Name = t.name;
                        rGames.Manufacturer = t.gameProvider;
                        rGames.IntegratorGameId =t.gameTypeUnified+ "-" + t.tableId;
                        rGames.Description = t.name;
                        // An image starting with "http" in any case is used as given; any other
                        // non-empty value is prefixed with EvolutionUrl. An image shorter than
                        // four characters throws in Substring, and the catch ends the loop with
                        // only the tables added so far.
                        if (t.image != "")
                            if (t.image.Substring(0,4).ToUpper() == "HTTP")
                                rGames.imagen = t.image;
                            else
                                rGames.imagen = EvolutionUrl + t.image;
                        rGames.Integrator = "EV";
                        rGames.Features = t.features.ToString();
                        // With betMin 1000 and betMax 250000, and comma grouping in the current
                        // culture, this gives "$ 1,000 - $ 250,000".
                        rGames.BetLimits = $"$ {t.betMin:#,##0} - $ {t.betMax:#,##0}";
                        rGames.Dealer = t.Dealer;
                        rGames.Players = t.Players.ToString();
                        xrGames.Add(rGames);
                        }
                    }
                 }
                catch { }
            } else
            {
                // The two strings have their quotes doubled inside literals, and idClient is
                // written as a bare number.
                using (DbDataReader reader = srAPI.GetReaderSQL($"dbo.LANDETIX_P_S_Landetix_RenderGames  '{category?.Replace("'", "''")}', '{features?.Replace("'", "''")}',{idClient}"))
                {
                    while (reader.Read())
                    {
                        // When onlyLiked is set, rows with a null Liked column are skipped. Any
                        // non-null Liked marks the game as liked.
                        if (!onlyLiked || reader["Liked"] != DBNull.Value)
                        {
                            rGames = new ResponseGames();
                            rGames.IdMachine = Convert.ToInt32(reader["idmachine"]);
                            rGames.Name = reader["Name"].ToString();
                            rGames.Manufacturer = reader["Manufacturer"].ToString();
                            rGames.IntegratorGameId = reader["IntegratorGameId"].ToString();
                            if (reader["SubIntegratorGameId"] != DBNull.Value)
                            {
                                if (reader["SubIntegratorGameId"].ToString() != string.Empty) 
                                    rGames.IntegratorGameId = rGames.IntegratorGameId + "-" + reader["SubIntegratorGameId"].ToString();
                            }
                            rGames.Description = reader["Description"].ToString();
                            rGames.imagen = reader["imagen"] == DBNull.Value ? string.Empty : reader["imagen"].ToString();
                            rGames.ContentType = reader["ContentType"] == DBNull.Value ? string.Empty : reader["ContentType"].ToString();
                            rGames.Integrator = reader["Integrator"].ToString();
                            rGames.Liked = reader["Liked"] == DBNull.Value ? false : true;
                            rGames.Features = reader["Features"] == DBNull.Value ? string.Empty : reader["Features"].ToString();
                            // imagen holds the row's base name, and "-1" plus the extension is
                            // appended to it. An unlisted or empty ContentType leaves the base
                            // name without an extension.
                            switch (rGames.ContentType)
                            {
                                case "image/jpeg":
                                    rGames.imagen += "-1.jpg";
                                    break;
                                case "image/png":
                                    rGames.imagen += "-1.png";
                                    break;
                                case "image/gif":
                                    rGames.imagen += "-1.gif";
                                    break;
                            }
                            xrGames.Add(rGames);
                        }
                    }
                }
            }
            return xrGames;
        }
        /// <summary>
        /// Builds the "HOT" list with the same row mapping as GetGames' query branch, minus Liked
        /// and without filtering. GetGames calls it when tMorePlayed expires.
        /// </summary>
        public static List<ResponseGames> LoadMorePlayed()
        {

            DataServer srAPI = new MsSQLServer(DataAccess.DSN);
            List<ResponseGames> xrGames = new List<ResponseGames>();
            ResponseGames rGames;

            using (DbDataReader reader = srAPI.GetReaderSQL($"dbo.LANDETIX_P_S_Landetix_RenderGamesMorePlayed"))
            {
                while (reader.Read())
                {

                    rGames = new ResponseGames();
                    rGames.IdMachine = Convert.ToInt32(reader["idmachine"]);
                    rGames.Name = reader["Name"].ToString();
                    rGames.Manufacturer = reader["Manufacturer"].ToString();
                    rGames.IntegratorGameId = reader["IntegratorGameId"].ToString();
                    if (reader["SubIntegratorGameId"] != DBNull.Value)
                    {
                        if (reader["SubIntegratorGameId"].ToString() != string.Empty)
                            rGames.IntegratorGameId = rGames.IntegratorGameId + "-" + reader["SubIntegratorGameId"].ToString();
                    }
                    rGames.Description = reader["Description"].ToString();
                    rGames.imagen = reader["imagen"] == DBNull.Value ? string.Empty : reader["imagen"].ToString();
                    rGames.ContentType = reader["ContentType"] == DBNull.Value ? string.Empty : reader["ContentType"].ToString();
                    rGames.Integrator = reader["Integrator"].ToString();
                    rGames.Features = reader["Features"] == DBNull.Value ? string.Empty : reader["Features"].ToString();
                    switch (rGames.ContentType)
                    {
                        case "image/jpeg":
                            rGames.imagen += "-1.jpg";
                            break;
                        case "image/png":
                            rGames.imagen += "-1.png";
                            break;
                        case "image/gif":
                            rGames.imagen += "-1.gif";
                            break;
                    }
                    xrGames.Add(rGames);
                }
            }
            return xrGames;
        }
        [System.Web.Http.Cors.EnableCorsAttribute(origins: "*", methods: "*", headers: "*")]
        [Route("api/LandeTix/GetCategories")]
        [HttpPost]
        public List<ResponseCategories> GetCategories(JObject jsonData)
        {
            DataServer srAPI = new MsSQLServer(DataAccess.DSN);
            List<ResponseCategories> categories = new List<ResponseCategories>();
            ResponseCategories category;
            // The request body is not read. Only visible categories of Type 'C' are returned, in
            // OrderCategory order.
            using (DbDataReader reader = srAPI.GetReaderSQL($"select * from LANDETIX_Categories where Type='C' and visible=1 order by OrderCategory"))
            {
                while (reader.Read())
                {
                    category = new ResponseCategories();

                    category.IdCategory = Convert.ToInt32(reader["IdCategory"]);
                    category.Name = reader["Name"].ToString();
                    category.ShortName = reader["ShortName"].ToString();
                    category.IsLive = reader["IsLiveGame"].ToString();
                    category.Type = reader["Type"].ToString();
                    // Category images take no slot suffix, so IdCategory 3 with image/png gives
                    // "3.png". A null or unlisted ContentType leaves imagen unset.
                    switch (reader["ContentType"] as string)
                    {
                        case "image/jpeg":
                            category.imagen = category.IdCategory.ToString() + ".jpg";
                            break;
                        case "image/png":
                            category.imagen = category.IdCategory.ToString()+ ".png";
                            break;
                        case "image/gif":
                            category.imagen = category.IdCategory.ToString() + ".gif";
                            break;
                    }
                    categories.Add(category);

                }
            }
            return categories;
        }
    }
}
