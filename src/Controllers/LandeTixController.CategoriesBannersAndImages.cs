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
            ResponseCategories dataSet;
            string Live = ((dynamic)jsonData).category.Value;

            using (SqlDataReader SDR = DS.GetReaderSQL(string.Format("select * from LANDETIX_Categories where Type='F' and visible=1 and IsLiveGame ={0} order by OrderCategory"
                                                                              , (Live == "L") ? "1" : "0")))
            {
                while (SDR.Read())
                {
                    dataSet = new ResponseCategories();
                    dataSet.IdCategory = Convert.ToInt32(SDR["IdCategory"]);
                    dataSet.Name = SDR["Name"].ToString();
                    dataSet.ShortName = SDR["ShortName"].ToString();                
                    dataSet.IsLive = SDR["IsLiveGame"].ToString();
                    dataSet.Type = SDR["Type"].ToString();

                    switch (SDR["ContentType"])
                    {
                        case "image/jpeg":
                            dataSet.imagen = dataSet.IdCategory.ToString() + ".jpg";
                            break;
                        case "image/png":
                            dataSet.imagen = dataSet.IdCategory.ToString() + ".png";
                            break;
                        case "image/gif":
                            dataSet.imagen = dataSet.IdCategory.ToString() + ".gif";
                            break;
                    }


                    dataResult.Add(dataSet);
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
            ResponseCategories dataSet;

            using (SqlDataReader SDR = DS.GetReaderSQL(string.Format("select * from LANDETIX_Categories where Type='T' and visible=1  order by OrderCategory")))
            {
                while (SDR.Read())
                {
                    dataSet = new ResponseCategories();
                    dataSet.IdCategory = Convert.ToInt32(SDR["IdCategory"]);
                    dataSet.Name = SDR["Name"].ToString();
                    dataSet.ShortName = SDR["ShortName"].ToString();
                    dataSet.IsLive = SDR["IsLiveGame"].ToString();
                    dataSet.Type = SDR["Type"].ToString();

                    switch (SDR["ContentType"])
                    {
                        case "image/jpeg":
                            dataSet.imagen = dataSet.IdCategory.ToString() + ".jpg";
                            break;
                        case "image/png":
                            dataSet.imagen = dataSet.IdCategory.ToString() + ".png";
                            break;
                        case "image/gif":
                            dataSet.imagen = dataSet.IdCategory.ToString() + ".gif";
                            break;
                    }


                    dataResult.Add(dataSet);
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
            int IdCategory = 0;
            string Like = string.Empty;

            try
            {
                Like = ((dynamic)jsonData).IdClient.Value;
                IdClient = Convert.ToInt64(Like);
                Like = ((dynamic)jsonData).IdMachine.Value;
                IdCategory = Convert.ToInt32(Like);
                Like = ((dynamic)jsonData).Like.Value;
            }
            catch { return; }

            if (Like == "1")
                ClientFavorites.Insert(IdClient, IdCategory);
            else
                ClientFavorites.Delete(IdClient, IdCategory);
        }

        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/LoadBanners")]
        [HttpPost]
        public List<ResponseBanners> LoadBanners()
        {
            DataServer DS = new MsSQLServer(DataAccess.DSN);

            List<ResponseBanners> dataResult = new List<ResponseBanners>();
            ResponseBanners dataSet;

            using (SqlDataReader SDR = DS.GetReaderSQL(string.Format("LANDETIX_P_S_LANDETIX_AdvertisingShow")))
            {
                while (SDR.Read())
                {
                    dataSet = new ResponseBanners();

                    dataSet.Name = SDR["Name"].ToString();
                    dataSet.imagen = (SDR["FileName"] == DBNull.Value) ? string.Empty : SDR["FileName"].ToString();
                    dataSet.ContentType = string.Empty;
                    dataSet.URL = (SDR["URL"] == DBNull.Value) ? string.Empty : SDR["URL"].ToString();

                    dataResult.Add(dataSet);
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
                string UType = ((dynamic)jsonData).Format.Value;
                string Image64 = ((dynamic)jsonData).Image.Value;
                string imgName = ((dynamic)jsonData).IdImage.Value;

                byte[] image = Convert.FromBase64String(Image64);
                               
                Path = (Type == "C") ? GST.Core.CasinoOnline.Configure.SiteCategoryImagePath : Configure.SiteGameImagePath;
               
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
                        name = imgName + UType;
                        break;
                }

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
            string ll_nombreLog = @"LandeTix" + DateTime.Now.ToString("yyyyMMdd") + ".log";
            string ll_path = @"c:\GST\@Logs\APIS";

            try
            {
                if (!Directory.Exists(ll_path))
                    Directory.CreateDirectory(ll_path);

                using (FileStream fs = new FileStream(ll_path + @"\" + ll_nombreLog, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    using (StreamWriter sw = new StreamWriter(fs))
                    {
                        sw.WriteLine(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + "," + Text);
                    }
            }
            catch
            {
            }
        }

    }
}
