/*
 * Fetches the live-table lobby from the Evolution HTTP endpoint, turns each table in the JSON
 * reply into an EvolutionTables object and keeps only a fixed set of game types. Each kept table
 * gets a category id from the LANDETIX_Categories table, matched by short name. LoadAll reports
 * progress and errors through AddLog, which appends to a daily file under a fixed folder.
 * AddErrorLog writes to a separate daily error file in the same folder and ignores its own write
 * failures.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Net;


using GST.Core.AccessControl;
using GST.Core.CasinoOnline;
using GST.Core.FWK.DataAccess;
using Newtonsoft.Json;

namespace PriraLia.Controllers
{
    /// <summary>
    /// One lobby table as shown to clients; LoadAll fills it from the lobby JSON and the database.
    /// </summary>
    public class EvolutionTables
    {
        public string gameVertical { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public string gameTypeUnified { get; set; }
        public string tableId { get; set; }
        public string gameProvider { get; set; }
        public string image { get; set; }
        public bool open { get; set; }
        /// <summary>
        /// Holds the IdCategory found for gameVertical; it stays 0 when no category row matches.
        /// </summary>
        public int features { get; set; }
        public decimal betMin { get; set; }
        public decimal betMax { get; set; }
        public string Dealer { get; set; }
        public int Players { get; set; }

        /// <summary>
        /// Returns the filtered table list; it never throws, and on failure it returns whatever was
        /// collected so far.
        /// </summary>
        public static List<EvolutionTables> LoadAll()
        {
            DataServer Server = new MsSQLServer(DataAccess.DSN);
            HttpWebResponse WR;
            string SResult = "";
            // A copy of the invariant culture, so bet limits are parsed with '.' as the decimal
            // separator whatever the server locale is.
            CultureInfo culturaConPuntos = CultureInfo.InvariantCulture.Clone() as CultureInfo;
            List<EvolutionTables> Tablas = new List<EvolutionTables>();
            try
            {
                string Url = Configure.EvolutionUrl;
                HttpWebRequest Req = (HttpWebRequest)WebRequest.Create(Url + Configure.EvolutionLobbyPath);
                Req.Method = "GET";
                // Timeout is in milliseconds, so the request waits at most 45 seconds.
                Req.Timeout = 45000;
                Req.Credentials = new NetworkCredential(Configure.EvolutionUserName, Configure.EvolutionTokenExternalLobby);

                AddLog(Url+Configure.EvolutionLobbyPath);

                try
                {
                    // Any network or HTTP error status lands in the catch below and yields an
                    // empty list.
                    WR = (HttpWebResponse)Req.GetResponse();
                    //  receve response as stream
                    using (StreamReader Reader = new StreamReader(WR.GetResponseStream()))
                    {
                        // get response string  
                        SResult = Reader.ReadToEnd();
                    }
                }
                catch (Exception ex)
                {
                    AddLog(string.Format("Error al buscar mesas: {0}", ex.ToString()));
                    return Tablas;
                }
                dynamic Json = JsonConvert.DeserializeObject(SResult);
                // Each entry is read through First, so its fields come from the entry's first
                // child token, the table object itself.
                foreach (var Tabla in Json.tables)
                {
                    EvolutionTables Tab = new EvolutionTables();
                    Tab.gameProvider = Tabla.First.gameProvider.Value;
                    Tab.name = Tabla.First.name.Value;
                    Tab.gameTypeUnified = Tabla.First.gameTypeUnified.Value;
                    Tab.tableId = Tabla.First.tableId.Value;
                    Tab.open = Tabla.First.open.Value;
                    Tab.image = string.Empty;
                    try
                    {
                        // Each optional JSON field has its own try, so a missing path leaves the
                        // earlier value in place instead of dropping the table.
                        Tab.image = Tabla.First.videoSnapshot.thumbnails.L.Value;
                    }
                    catch { }
                    try
                    {
                        // When present, the links image replaces the thumbnail set just above;
                        // when it is missing, the thumbnail or the empty string stays.
                        Tab.image = Tabla.First.videoSnapshot.links.L.Value;
                    }
                    catch { }
                    Tab.gameVertical = Tabla.First.gameTypeUnified.Value;
                    // Only the ARS limits are read; if they are missing, the exception skips every
                    // remaining table and goes to the outer catch.
                    Tab.betMin = Convert.ToDecimal(Tabla.First.betLimits.ARS.min.Value, culturaConPuntos);
                    Tab.betMax = Convert.ToDecimal(Tabla.First.betLimits.ARS.max.Value, culturaConPuntos);
                    try
                    {
                        Tab.Dealer = Tabla.First.dealer.name.Value;
                    }
                    catch { }
                    // The player count passes through a 16-bit conversion, so values above 32767
                    // throw and end the loop.
                    Tab.Players = Convert.ToInt16(Tabla.First.players.Value);
                    // Only these unified game types are kept; tables of any other type are read
                    // but never added.
                    if (Tab.gameTypeUnified == "baccarat" || Tab.gameTypeUnified == "poker" || Tab.gameTypeUnified == "americanroulette" || Tab.gameTypeUnified == "TCP" || Tab.gameTypeUnified == "blackjack" || Tab.gameTypeUnified == "monopoly" || Tab.gameTypeUnified == "roulette" )
                    {
                        // Single quotes are doubled so that the short name stays inside the SQL
                        // literal; gameVertical equals gameTypeUnified.
                        using (SqlDataReader Reader = Server.GetReaderSQL("select * from LANDETIX_Categories where ShortName='" + (Tab.gameVertical ?? string.Empty).Replace("'", "''") + "'"))
                        {
                            // Only the first matching row is used.
                            if (Reader.Read())
                            {
                                Tab.features = Convert.ToInt32(Reader["IdCategory"]);
                            }
                        }
                        Tablas.Add(Tab);
                    }
                }
                AddLog(string.Format("Mesas Leidas:{0}", Tablas.Count));
            }
            catch (Exception ex)
            {
                AddLog(string.Format("Error al buscar mesas: {0}", ex.ToString()));
                // Tables already added before the failing entry are returned.
                return Tablas;
            }
            return Tablas;        
        }

        /// <summary>
        /// Agrega log de Eventos
        /// </summary>
        /// <param name="Text"></param>
        public static void AddLog(string Text)
        {
            // One file per day, named "EvolutionTables" followed by the yyyyMMdd date and ".log".
            string LogName = string.Format("{0}{1}{2}", "EvolutionTables", DateTime.Now.ToString("yyyyMMdd"), ".log");
            string Path = @"c:\GST\@Logs\APIS";

            try
            {
                if (!System.IO.Directory.Exists(Path))
                    System.IO.Directory.CreateDirectory(Path);

                // Append creates the file if needed, and ReadWrite sharing lets other writers and
                // readers keep it open.
                using (FileStream fs = new FileStream(Path + @"\" + LogName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    using (StreamWriter w = new StreamWriter(fs))
                    {
                        w.WriteLine(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + "," + Text);
                    }
                }
            }

            catch
            {
                // Error al guardar archivo, no se hace nada
            }
        }

        /// <summary>
        /// Registra en log Error
        /// </summary>
        /// <param name="Text"></param>
        public static void AddErrorLog(string Text)
        {
            // The same daily naming, but with the "Error.log" suffix, keeps errors apart from the
            // event log.
            string LogName = String.Format("{0}{1}{2}", "EvolutionTables", DateTime.Now.ToString("yyyyMMdd"), "Error.log");
            string Path = @"c:\GST\@Logs\APIS";

            try
            {
                if (!System.IO.Directory.Exists(Path))
                    System.IO.Directory.CreateDirectory(Path);

                using (FileStream fs = new FileStream(Path + @"\" + LogName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    using (StreamWriter w = new StreamWriter(fs))
                    {
                        w.WriteLine(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + "," + Text);
                    }
                }
            }

            catch
            {
            }

        }

        /// <summary>
        /// Envía al log error una excepción
        /// </summary>
        /// <param name="Exc"></param>
        public static void AddErrorLog(Exception Exc)
        {
            // Exception.ToString includes the type, message and stack trace, so the whole text
            // goes into the error log.
            AddErrorLog(Exc.ToString());
        } 
    }
}
