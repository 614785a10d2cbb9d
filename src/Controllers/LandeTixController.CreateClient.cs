/*
 * Registers a new client from a posted JSON object and returns a ResponseCode with a description.
 * Inside one transaction on a single DataServer, it first rejects a document number, user login,
 * cell phone or email that is already in dbo.Clients. It then builds the client, creates it with
 * its options and default profiles, and adds any document images and point of sale. The
 * transaction is committed before the client notes and activation mail are attempted, so failures
 * in those last steps are logged or ignored and do not undo the registration. The codes are 0 for
 * success, 1 for a registered document, 2 for a user or cell phone problem, 3 for a duplicate
 * email and 99 for any exception.
 */
using GST.Core.AccessControl;
using GST.Core.CasinoOnline;
using GST.Core.FWK.DataAccess;
using GST.Core.Security;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Cors;

namespace PriraLia.Controllers
{
  public partial class LandeTixController : ApiController
  {




    [EnableCors(origins: "*", headers: "*", methods: "*")]
    [Route("api/LandeTix/CreateClient")]
    [HttpPost()]
    public ResponseCreate CreateClient([FromBody] JObject Obj)
    {
      // Every early return below calls AbortTransaccion on this instance before returning, so a
      // started transaction is never left open on the rejection paths.
      DataServer _dts = new MsSQLServer(DataAccess.DSN);
      ResponseCreate cr = new ResponseCreate();


      // These fields are read outside the try block. A missing key makes the Value call throw
      // here, so the caller gets an unhandled error instead of ResponseCode 99. A key that is
      // present with a JSON null value yields a null string.
      string DocumentNumber = Obj["DocumentNumber"].Value<string>();
      string documentType = Obj["IdDocumentType"].Value<string>();
      string password = Obj["Password"].Value<string>();
      string email = Obj["Email"].Value<string>();
      string firstname = Obj["Name"].Value<string>();
      string LastName = Obj["LastName"].Value<string>();
      string Sex = Obj["Sex"].Value<string>();
      string BirthDate = Obj["BirthDate"].Value<string>();
      string expirationdate = Obj["DocumentExpirationDate"].Value<string>();
      string CivilState = Obj["IdCivilStatus"].Value<string>();
      string country = Obj["CountryBorn"].Value<string>();
      string celphone = Obj["CelPhone"].Value<string>();
      string phone = Obj["Phone"].Value<string>();
      string address = Obj["AddAddress"].Value<string>();
      string cp = Obj["AddPC"].Value<string>();
      string countryaddress = Obj["CountryAddress"].Value<string>();
      string state = Obj["IdState"].Value<string>();
      string town = Obj["IdTown"].Value<string>();
      string nickname = Obj["UserName"].Value<string>();

      // The image and point-of-sale fields are optional. A missing or unreadable key leaves the
      // field as String.Empty, and later steps skip it.
      string photo = String.Empty;
      string photo1 = String.Empty;
      string photo2 = String.Empty;
      try
      {
        photo = Obj["Photo"].Value<string>();
      }
      catch { }
      try { photo1 = Obj["DocumentFront"].Value<string>(); } catch { }
      try { photo2 = Obj["DocumentBack"].Value<string>(); } catch { }
      string pointsale = String.Empty;
      try
      {
        pointsale = Obj["PointSale"].Value<string>();
      }
      catch { }

      _dts.BeginTransaction();

      try
      {
        // Validemos.
        string memo = "X";
        // Single quotes are doubled so the value stays inside the SQL string literal. A null value
        // is searched as an empty string.
        using (SqlDataReader row = _dts.GetReaderSQL(String.Format("SELECT cl.Status FROM dbo.Clients cl WHERE cl.DocumentNumber = '{0}'",
                                                      (DocumentNumber ?? String.Empty).Replace("'", "''"))))
        {
          if (row.Read())
          {
            memo = row["Status"].ToString();
          }
        }
        if (memo != "X")
        {
          _dts.AbortTransaccion();
          cr.ResponseCode = 1;
          cr.ResponseDesc = "El Documento ingresado se encuetra registrado";
          return cr;
        };


        // An empty login is rejected with code 2. Otherwise memo is still "X" here, and it becomes
        // "E" only if the login is already taken.
        if (nickname != String.Empty)
        {
          using (SqlDataReader row = _dts.GetReaderSQL(String.Format("SELECT cl.Email FROM dbo.Clients cl WHERE cl.UserLogin = '{0}'",
                                                      (nickname ?? String.Empty).Replace("'", "''"))))
          {
            if (row.Read())
            {
              memo = "E";
            }
          }
        }
        else
        {
          _dts.AbortTransaccion();
          cr.ResponseCode = 2;
          cr.ResponseDesc = "El usuario no se encuentra definido";
          return cr;
        };

        if (memo == "E")
        {
          _dts.AbortTransaccion();
          cr.ResponseCode = 2;
          cr.ResponseDesc = "El usuario ya existe.";
          return cr;
        };

        // Each duplicate check returns as soon as memo becomes "E", so memo is back at "X" when
        // the next check starts. An empty cell phone or email skips its check.
        if (celphone != String.Empty)
        {
          using (SqlDataReader row = _dts.GetReaderSQL(String.Format("SELECT cl.Email FROM dbo.Clients cl WHERE cl.CellPhone = '{0}'",
                                                      (celphone ?? String.Empty).Replace("'", "''"))))
          {
            if (row.Read())
            {
              memo = "E";
            }
          }
        }

        if (memo == "E")
        {
          _dts.AbortTransaccion();
          cr.ResponseCode = 2;
          cr.ResponseDesc = "El Celular ingresado ya existe.";
          return cr;
        };


        if (email != String.Empty)
        {
          using (SqlDataReader row = _dts.GetReaderSQL(String.Format("SELECT cl.Email FROM dbo.Clients cl WHERE cl.Email = '{0}'",
                                                      (email ?? String.Empty).Replace("'", "''"))))
          {
            if (row.Read())
            {
              memo = "E";
            }
          }
        }

        if (memo == "E")
        {
          _dts.AbortTransaccion();
          cr.ResponseCode = 3;
          cr.ResponseDesc = "El Email ingresado ya existe.";
          return cr;
        };




        GST.Core.CasinoOnline.Client _c = new GST.Core.CasinoOnline.Client();
        // The configured initial status is converted to a char and then cast to the enum. Its
        // value decides later whether an activation code is generated and mailed.
        _c.Status = (EnStatusClient)Convert.ToChar(Configure.InitialClientStatus);
        _c.Name = firstname;
        _c.LastName = LastName;
        _c.LastNameMother = string.Empty;
        _c.Level = Level.Load(1, _dts);
        _c.DocumentType = DocumentType.Load(Convert.ToInt16(documentType), _dts);
        // Defaults fill unset inputs. An empty birth country loads country 12, civil state "0"
        // loads 1, an empty expiration date uses the current time, and town "0" loads town 1.
        if (country != String.Empty)
          _c.CountryBorn = GST.Core.Security.Country.Load(Convert.ToInt16(country), _dts);
        else
          _c.CountryBorn = GST.Core.Security.Country.Load(12, _dts);

        _c.Sex = (EnClientSex)Convert.ToChar(Sex);
        if (CivilState != "0")
          _c.CivilStatus = CivilStatus.Load(Convert.ToInt16(CivilState), _dts);
        else
          _c.CivilStatus = CivilStatus.Load(1, _dts);

        if (expirationdate != String.Empty)
          _c.DocumentExpirationDate = Convert.ToDateTime(expirationdate);
        else
          _c.DocumentExpirationDate = DateTime.Now;

        _c.Ocupation = Ocupation.Load(1, _dts);
        _c.PasswordEnc = password;
        // When country address or state is "0", that address property is not assigned.
        if (countryaddress != "0")
          _c.Address.CountryAddress = GST.Core.Security.Country.Load(Convert.ToInt16(countryaddress), _dts);
        _c.Address.AddAddress = address;
        _c.Address.AddPC = cp;
        if (state != "0")
          _c.Address.State = GST.Core.Security.State.Load(Convert.ToInt16(state), _dts);
        if (town != "0")
          _c.Address.Town = GST.Core.Security.Town.Load(Convert.ToInt16(town), _dts);
        else _c.Address.Town = Town.Load(1, _dts);
        _c.ContactData.CelPhone = celphone;
        _c.ContactData.Phone = phone;
        _c.ContactData.WelcomeCelPhone = false;
        _c.ContactData.WelcomePhone = false;
        _c.ContactData.WelcomeEmail = false;
        _c.ContactData.WelcomeMail = false;
        _c.DocumentNumber = DocumentNumber;
        _c.BirthDate = Convert.ToDateTime(BirthDate); ;
        _c.ContactData.Email = email;
        _c.User = UserBasic.LoadUser(Configure.UserCreate, _dts);
        _c.IdCasino = Configure.IdCasino;
        _c.UserLogin = nickname;

        // An activation code is only generated for clients created with the Activate status. The
        // same condition later decides whether the code is mailed.
        if (_c.Status == EnStatusClient.Activate)
        { _c.ActivationCode = GetRandom(4); }

        // The child records that follow are keyed on _c.IdClient, which is read after this call.
        _c.Create();

        ClientOptions _ops = new ClientOptions(_c.IdClient);
        _ops.Create();

        // Each default profile is given the new client id and created through _dts.
        List<ClientProfile> _p = GST.Core.CasinoOnline.ClientProfile.LoadAllDefault();
        foreach (ClientProfile _cp in _p)
        {
          _cp.IdClient = _c.IdClient;
          _cp.Create(_dts);
        }

        if (photo1 != String.Empty)
        {
          ClientDocuments _cd = new ClientDocuments();
          _cd.IdClient = _c.IdClient;
          _cd.ContentType = "image/jpeg";
          _cd.Description = "Documento 1";
          _cd.FileName = "Doc1.jpg";
          _cd.Status = EnStatusClientOLDocument.Activate;
          _cd.UserName = Configure.UserCreate;
          // The image is expected as base64 text. An invalid string throws FormatException, which
          // aborts the transaction and returns code 99.
          _cd.Photo = Convert.FromBase64String(photo1);
          _cd.Insert(_dts);
        }

        if (photo2 != String.Empty)
        {
          ClientDocuments _cd = new ClientDocuments();
          _cd.IdClient = _c.IdClient;
          _cd.ContentType = "image/jpeg";
          _cd.Description = "Documento 2";
          _cd.FileName = "Doc2.jpg";
          _cd.Status = EnStatusClientOLDocument.Activate;
          _cd.UserName = Configure.UserCreate;
          _cd.Photo = Convert.FromBase64String(photo2);
          _cd.Insert(_dts);
        }

        // The point of sale is skipped when it is empty or "0". Any other value must parse as
        // Int32, or the request fails with code 99.
        if (pointsale != String.Empty && pointsale != "0")
          GST.Core.CasinoOnline.ClientPointSale.Create(Convert.ToInt32(pointsale), _c.IdClient);

        // Everything after this commit runs outside the transaction, so a failure here cannot roll
        // back the created client.
        _dts.EndTransaction();
        try
        {
          // If inserting a note fails, the error is written to the log and the request still
          // succeeds.
          GST.Core.CasinoOnline.ClientNotes.Insert(_c.IdClient, "Alta por Plataforma Web", Configure.UserCreate);
          GST.Core.CasinoOnline.ClientNotes.Insert(_c.IdClient, "Se aceptaron los terminos y condiciones por Plataforma Web", Configure.UserCreate);
        }
        catch (Exception ne)
        {
          AddErrorLog(ne);
        }

        if (_c.Status == EnStatusClient.Activate)
        {
          try
          {
            // The mail body is the configured activation message followed by the code in bold. Any
            // exception while sending is swallowed.
            SendMail(_c.ContactData.Email, "Código de Activación", String.Concat(Configure.ActivationMessage, " <b>", _c.ActivationCode, "</b>"));
          }
          catch { }
        }

        cr.ResponseCode = 0;
        cr.ResponseDesc = String.Empty;
        cr.IdClient = _c.IdClient;
        return cr;


      }
      catch (Exception e)
      {
        // Any exception in the try block rolls back the transaction and is logged. The exception
        // message is returned to the caller after the "Error: " prefix.
        _dts.AbortTransaccion();
        AddErrorLog(e);
        cr.ResponseCode = 99;
        cr.ResponseDesc = "Error: " + e.Message;
      }

      // This line is only reached from the catch block, because the success path returns earlier.
      return cr;
    }
  }
}
