/*
 * Web API endpoints for a game lobby that read categories and banners from SQL Server, toggle a
 * client's favourite machine, save uploaded images to disk and append to a daily log. Each read
 * endpoint opens its own DataServer, streams rows through a SqlDataReader and maps each row into a
 * response object, in the order the query or procedure returns them. Input comes as a JObject read
 * through dynamic member access, so a missing property surfaces as an exception at the point of
 * access. The write endpoints catch failures and report them only as a silent return or a false
 * result.
 */
using GST.Core.AccessControl;
using GST.Core.CasinoOnline;
using GST.Core.FWK.DataAccess;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Cors;

namespace PriraLia.Controllers
{
    public partial class LandeTixController : ApiController
    {
        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/GetFeatures")]
        [HttpPost]
        public List<ResponseCategories> GetFeatures(JObject jsonData)
        {
            DataServer DS = new MsSQLServer(DataAccess.DSN);

            List<ResponseCategories> dataResult = new List<ResponseCategories>();
            ResponseCategories category;
            // Only the exact value "L" selects rows with IsLiveGame = 1; any other string selects
            // 0. A body without a category property throws here, and nothing in this method
            // catches it.
            string Live = ((dynamic)jsonData).category.Value;

            // The flag is formatted into the SQL text as a literal 1 or 0, and rows come back
            // sorted by OrderCategory.
            using (SqlDataReader SDR = DS.GetReaderSQL(string.Format("select * from LANDETIX_Categories where Type='F' and visible=1 and IsLiveGame ={0} order by OrderCategory"
                                                                              , (Live == "L") ? "1" : "0")))
            {
                while (SDR.Read())
                {
                    category = new ResponseCategories();
                    category.IdCategory = Convert.ToInt32(SDR["IdCategory"]);
                    category.Name = SDR["Name"].ToString();
                    category.ShortName = SDR["ShortName"].ToString();                
                    category.IsLive = SDR["IsLiveGame"].ToString();
                    category.Type = SDR["Type"].ToString();

                    // Switching on the raw column object with string constants matches only when
                    // the value is one of these three strings; DBNull or any other content type
                    // leaves imagen as the new object set it. For example, IdCategory 7 with
                    // "image/png" gives "7.png".
                    switch (SDR["ContentType"])
                    {
                        case "image/jpeg":
                            category.imagen = category.IdCategory.ToString() + ".jpg";
                            break;
                        case "image/png":
                            category.imagen = category.IdCategory.ToString() + ".png";
                            break;
                        case "image/gif":
                            category.imagen = category.IdCategory.ToString() + ".gif";
                            break;
                    }


                    dataResult.Add(category);
                }
            }
            

            return dataResult;
        }

        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/GetTematics")]
        [HttpPost]
        public List<ResponseCategories> GetTematics(JObject jsonData)
        {
            DataServer DS = new MsSQLServer(DataAccess.DSN);

            List<ResponseCategories> dataResult = new List<ResponseCategories>();
            ResponseCategories category;

            // Same row mapping as GetFeatures, but with no live filter, so live and non-live
            // categories of this type are returned together.
            using (SqlDataReader SDR = DS.GetReaderSQL("select * from LANDETIX_Categories where Type='T' and visible=1  order by OrderCategory"))
            {
                while (SDR.Read())
                {
                    category = new ResponseCategories();
                    category.IdCategory = Convert.ToInt32(SDR["IdCategory"]);
                    category.Name = SDR["Name"].ToString();
                    category.ShortName = SDR["ShortName"].ToString();
                    category.IsLive = SDR["IsLiveGame"].ToString();
                    category.Type = SDR["Type"].ToString();

                    switch (SDR["ContentType"])
                    {
                        case "image/jpeg":
                            category.imagen = category.IdCategory.ToString() + ".jpg";
                            break;
                        case "image/png":
                            category.imagen = category.IdCategory.ToString() + ".png";
                            break;
                        case "image/gif":
                            category.imagen = category.IdCategory.ToString() + ".gif";
                            break;
                    }


                    dataResult.Add(category);
                }
            }


            return dataResult;
        }

        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/SetLiked")]
        [HttpPost]
        public void SetLiked(JObject jsonData)
        {
            DataServer DS = new MsSQLServer(DataAccess.DSN);

            long IdClient = 0;
            int IdMachine = 0;
            string Like = string.Empty;

            // Like is reused as a scratch string for each numeric field before it receives the
            // real flag, so a missing property or a non-numeric id leaves the method early without
            // touching favourites.
            try
            {
                Like = ((dynamic)jsonData).IdClient.Value;
                IdClient = Convert.ToInt64(Like);
                Like = ((dynamic)jsonData).IdMachine.Value;
                IdMachine = Convert.ToInt32(Like);
                Like = ((dynamic)jsonData).Like.Value;
            }
            catch { return; }

            // Only the string "1" adds the favourite; any other value, including "0" or an empty
            // string, removes it.
            if (Like == "1")
                ClientFavorites.Insert(IdClient, IdMachine);
            else
                ClientFavorites.Delete(IdClient, IdMachine);
        }

        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/LoadBanners")]
        [HttpPost]
        public List<ResponseBanners> LoadBanners()
        {
            DataServer DS = new MsSQLServer(DataAccess.DSN);

            List<ResponseBanners> dataResult = new List<ResponseBanners>();
            ResponseBanners banner;

            // The reader is built from a stored procedure name rather than a query, so the columns
            // read below depend on that procedure's result set.
            using (SqlDataReader SDR = DS.GetReaderSQL("LANDETIX_P_S_LANDETIX_AdvertisingShow"))
            {
                while (SDR.Read())
                {
                    banner = new ResponseBanners();

                    banner.Name = SDR["Name"].ToString();
                    // Null FileName and URL columns become empty strings, while ContentType is
                    // always empty for banners.
                    banner.imagen = (SDR["FileName"] == DBNull.Value) ? string.Empty : SDR["FileName"].ToString();
                    banner.ContentType = string.Empty;
                    banner.URL = (SDR["URL"] == DBNull.Value) ? string.Empty : SDR["URL"].ToString();

                    dataResult.Add(banner);
                }
            }


            return dataResult;
        }

        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/UploadImage")]
        [HttpPost]
        public bool UploadImage(JObject jsonData)
        {
            string Path = "";
            string name = "";
         
            try
            {
                string Type = ((dynamic)jsonData).Type.Value;
                string Format = ((dynamic)jsonData).Format.Value;
                string Image64 = ((dynamic)jsonData).Image.Value;
                string imgName = ((dynamic)jsonData).IdImage.Value;

                byte[] image = Convert.FromBase64String(Image64);
                               
                // "C" selects the category image folder; every other Type uses the game image
                // folder.
                Path = (Type == "C") ? GST.Core.CasinoOnline.Configure.SiteCategoryImagePath : Configure.SiteGameImagePath;
               
                // Types "1" to "3" insert a suffix before the first dot of IdImage, so "55.png"
                // with Type "2" becomes "55-2.png". If IdImage has no dot, IndexOf returns -1 and
                // Substring throws, which the catch turns into false. Any other Type, "C"
                // included, simply appends Format, so "12" with ".jpg" gives "12.jpg".
                switch (Type)
                {
                    case "1":
                        name = imgName.Substring(0, imgName.IndexOf(".")) + "-1" + imgName.Substring(imgName.IndexOf("."));
                        break;

                    case "2":
                        name = imgName.Substring(0, imgName.IndexOf(".")) + "-2" + imgName.Substring(imgName.IndexOf("."));
                        break;

                    case "3":
                        name = imgName.Substring(0, imgName.IndexOf(".")) + "-3" + imgName.Substring(imgName.IndexOf("."));
                        break;
                    default:
                        name = imgName + Format;
                        break;
                }

                // GetFileName keeps only the last path segment of the built name before it is
                // joined to the folder, and FileMode.Create overwrites an existing file of that
                // name.
                using (Stream fs = new FileStream(Path + System.IO.Path.GetFileName(name), FileMode.Create))
                {
                    fs.Write(image, 0, image.Length);
                }

                return true;
            }
            catch { return false; }
        }

        public static void AddLog(string Text)
        {
            // The current date in the name makes a new log file start each day.
            string ll_nombreLog = @"LandeTix" + DateTime.Now.ToString("yyyyMMdd") + ".log";
            string ll_path = @"c:\GST\@Logs\APIS";

            try
            {
                if (!Directory.Exists(ll_path))
                    Directory.CreateDirectory(ll_path);

                // Append mode adds to the end of the day's file, and FileShare.ReadWrite lets
                // other handles keep the file open for reading or writing while this line is
                // written.
                using (FileStream fs = new FileStream(ll_path + @"\" + ll_nombreLog, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    using (StreamWriter sw = new StreamWriter(fs))
                    {
                        // Each entry is a millisecond timestamp, a comma, then the text; any
                        // failure, including creating the folder, is swallowed so logging never
                        // throws to the caller.
                        sw.WriteLine(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + "," + Text);
                    }
            }
            catch
            {
            }
        }

    }
}
