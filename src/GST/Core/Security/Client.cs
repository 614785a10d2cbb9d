/*
 * Models a casino client with contact and address parts, loads one from dbo.Clients joined to its
 * reference tables, and saves it back. Passwords are kept only as a salted PBKDF2 hash. The
 * PasswordEnc setter produces that hash and PassOk checks a plain password against it, while Load
 * and Columns carry it to and from the PasswordEnc column unchanged. Images are held as JPEG
 * bytes, set through write-only properties. Every lookup goes through Load, which throws
 * ClientNotExistException when no row matches, and Update writes the values that Columns renders
 * as SQL literals.
 */
using System;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;
using GST.Core.Security.Exceptions;

namespace GST.Core.Security
{
    /// <summary>How a client is reached.</summary>
    public class ClientContact
    {
        public string Email { get; set; }
        public string CelPhone { get; set; }
        public string Phone { get; set; }
        public bool WelcomeCelPhone { get; set; }
        public bool WelcomePhone { get; set; }
        public bool WelcomeEmail { get; set; }
        public bool WelcomeMail { get; set; }
    }

    /// <summary>Where a client lives.</summary>
    public class ClientAddress
    {
        public string AddAddress { get; set; }
        public string AddPC { get; set; }
        public Country CountryAddress { get; set; }
        public State State { get; set; }
        public Town Town { get; set; }
    }

    /// <summary>A client of the casino, a row of dbo.Clients.</summary>
    public class Client
    {
        /// <summary>
        /// Set only by Load or by a derived class; a client built in code keeps 0 until it is
        /// loaded.
        /// </summary>
        public long IdClient { get; protected set; }
        public string UserLogin { get; set; }
        public string Name { get; set; }
        public string LastName { get; set; }
        public string LastNameMother { get; set; }
        public DocumentType DocumentType { get; set; }
        public string DocumentNumber { get; set; }
        public DateTime? DocumentExpirationDate { get; set; }
        public EnClientSex Sex { get; set; }
        public DateTime? BirthDate { get; set; }
        public DateTime? CreateDate { get; protected set; }
        public EnStatusClient Status { get; set; }
        public string ActivationCode { get; set; }
        public short IdCasino { get; set; }
        /// <summary>
        /// The default of 1 applies to clients built in code; Load replaces it with the stored
        /// value.
        /// </summary>
        public short CurrentLanguage { get; set; } = 1;
        public string CBU { get; set; }
        public string AliasCBU { get; set; }
        public Level Level { get; set; }
        public Country CountryBorn { get; set; }
        public CivilStatus CivilStatus { get; set; }
        public Ocupation Ocupation { get; set; }
        public UserBasic User { get; set; }
        /// <summary>
        /// Created with the client and never replaced, so ContactData and Address are never null,
        /// and Load fills them in place.
        /// </summary>
        public ClientContact ContactData { get; } = new ClientContact();
        public ClientAddress Address { get; } = new ClientAddress();

        /// <summary>
        /// Stored in the form "&lt;base64 salt&gt;:&lt;base64 hash&gt;". Base64 contains no ':', so
        /// splitting a value this class wrote on ':' yields exactly two parts.
        /// </summary>
        protected string PasswordHash;
        /// <summary>
        /// Photo and document images as JPEG bytes, or null when there are none; they reach the
        /// database only through Columns.
        /// </summary>
        protected byte[] PhotoBytes;
        protected byte[] DocumentFrontBytes;
        protected byte[] DocumentBackBytes;

        /// <summary>Takes the plain password and keeps only its salted hash.</summary>
        public string PasswordEnc
        {
            set
            {
                // A fresh 16-byte random salt is drawn on every set, so the same password saved
                // twice yields different stored values.
                byte[] salt = new byte[16];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                    rng.GetBytes(salt);
                PasswordHash = Convert.ToBase64String(salt) + ":" + Hash(salt, value);
            }
        }

        /// <summary>
        /// Write-only: the image is converted at once, and only the bytes are kept.
        /// </summary>
        public System.Drawing.Image Photo { set { PhotoBytes = ImageBytes(value); } }
        public System.Drawing.Image DocumentFront { set { DocumentFrontBytes = ImageBytes(value); } }
        public System.Drawing.Image DocumentBack { set { DocumentBackBytes = ImageBytes(value); } }

        public bool PassOk(string plainPassword)
        {
            // With no stored hash or a null password the check fails without hashing, so a client
            // with an empty PasswordEnc column can never log in.
            if (string.IsNullOrEmpty(PasswordHash) || plainPassword == null)
                return false;
            string[] parts = PasswordHash.Split(':');
            // The salt is recovered from the first part and the password is hashed again with it.
            // A malformed salt part makes Convert.FromBase64String throw FormatException.
            return parts.Length == 2 && Hash(Convert.FromBase64String(parts[0]), plainPassword) == parts[1];
        }

        /// <summary>PBKDF2 with HMAC-SHA256, stretched by HashIterations rounds.</summary>
        private static string Hash(byte[] salt, string password)
        {
            // Produces 32 bytes, Base64-encoded into a 44-character string. Changing
            // HashIterations or the algorithm makes every stored hash fail PassOk.
            using (Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(password ?? string.Empty, salt, HashIterations, HashAlgorithmName.SHA256))
                return Convert.ToBase64String(pbkdf2.GetBytes(32));
        }

        private const int HashIterations = 10000;

        private static byte[] ImageBytes(System.Drawing.Image image)
        {
            if (image == null)
                return null;
            using (MemoryStream ms = new MemoryStream())
            {
                // Re-encodes every image as JPEG, whatever its source format.
                image.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }

        public static Client LoadClientUserName(string userName)
        {
            // Opens its own connection on DataAccess.DSN; the overload that takes ds lets a caller
            // read inside its own transaction.
            return LoadClientUserName(userName, new MsSQLServer(DataAccess.DSN));
        }

        public static Client LoadClientUserName(string userName, DataServer ds)
        {
            // The username passes through DataServer.Str before it reaches the WHERE clause; this
            // text is handed to ClientNotExistException when nothing matches.
            return Load("c.UserLogin = " + DataServer.Str(userName), ds, "Usuario inexistente: " + userName);
        }

        public static Client LoadClientEmail(string email)
        {
            return Load("c.Email = " + DataServer.Str(email), new MsSQLServer(DataAccess.DSN), "Email inexistente: " + email);
        }

        public static Client LoadClientByID(long idClient, DataServer ds)
        {
            return Load("c.IdClient = " + idClient, ds, "Cliente inexistente: " + idClient);
        }

        private static Client Load(string where, DataServer ds, string notFound)
        {
            Client c = new GST.Core.CasinoOnline.Client();
            // Reference tables are LEFT JOINed so that a client whose ids match no reference row
            // is still found, with empty names. ORDER BY makes the lowest IdClient win when
            // several clients share an email or username.
            using (SqlDataReader r = ds.GetReaderSQL(
                "SELECT c.*, dt.Name AS DocumentTypeName, dt.ShortName AS DocumentTypeShortName, ca.Name AS CountryAddressName, " +
                "st.Name AS StateName, tw.Name AS TownName, cb.Name AS CountryBornName, cs.Name AS CivilStatusName, " +
                "lv.Name AS LevelName, oc.Name AS OcupationName FROM dbo.Clients c " +
                "LEFT JOIN dbo.DocumentTypes dt ON dt.IdDocumentType = c.IdDocumentType " +
                "LEFT JOIN dbo.Client_Country ca ON ca.IdCountry = c.IdCountryAddress " +
                "LEFT JOIN dbo.Client_State st ON st.IdState = c.IdState " +
                "LEFT JOIN dbo.Client_Town tw ON tw.IdTown = c.IdTown " +
                "LEFT JOIN dbo.Client_Country cb ON cb.IdCountry = c.IdCountryBorn " +
                "LEFT JOIN dbo.CivilStatus cs ON cs.IdCivilStatus = c.IdCivilStatus " +
                "LEFT JOIN dbo.Levels lv ON lv.IdLevel = c.IdLevel " +
                "LEFT JOIN dbo.Ocupations oc ON oc.IdOcupation = c.IdOcupation " +
                "WHERE " + where + " ORDER BY c.IdClient"))
            {
                // Groove's Getaccount catches this exception and answers without a city.
                if (!r.Read())
                    throw new ClientNotExistException(notFound);
                c.IdClient = Convert.ToInt64(r["IdClient"]);
                c.UserLogin = r["UserLogin"] as string;
                c.PasswordHash = r["PasswordEnc"] as string;
                c.Name = r["Name"] as string;
                c.LastName = r["LastName"] as string;
                c.LastNameMother = r["LastNameMother"] as string;
                c.DocumentNumber = r["DocumentNumber"] as string;
                c.DocumentExpirationDate = r["DocumentExpirationDate"] as DateTime?;
                // A NULL Sex reads as 'M'; a stored value must be a single character, or
                // Convert.ToChar throws.
                c.Sex = (EnClientSex)Convert.ToChar(r["Sex"] as string ?? "M");
                c.BirthDate = r["BirthDate"] as DateTime?;
                c.CreateDate = r["CreateDate"] as DateTime?;
                // Status has no NULL fallback: a NULL column throws here.
                c.Status = (EnStatusClient)Convert.ToChar(r["Status"]);
                c.ActivationCode = r["ActivationCode"] as string;
                c.IdCasino = Convert.ToInt16(r["IdCasino"]);
                c.CurrentLanguage = Convert.ToInt16(r["CurrentLanguage"]);
                c.CBU = r["CBU"] as string;
                c.AliasCBU = r["AliasCBU"] as string;
                c.ContactData.Email = r["Email"] as string;
                c.ContactData.CelPhone = r["CellPhone"] as string;
                c.ContactData.Phone = r["Phone"] as string;
                c.ContactData.WelcomeCelPhone = Convert.ToBoolean(r["WelcomeCelPhone"]);
                c.ContactData.WelcomePhone = Convert.ToBoolean(r["WelcomePhone"]);
                c.ContactData.WelcomeEmail = Convert.ToBoolean(r["WelcomeEmail"]);
                c.ContactData.WelcomeMail = Convert.ToBoolean(r["WelcomeMail"]);
                c.Address.AddAddress = r["AddAddress"] as string;
                c.Address.AddPC = r["AddPC"] as string;
                c.PhotoBytes = r["Photo"] as byte[];
                c.DocumentFrontBytes = r["DocumentFront"] as byte[];
                c.DocumentBackBytes = r["DocumentBack"] as byte[];
                c.DocumentType = new DocumentType
                {
                    IdDocumentType = Convert.ToInt16(r["IdDocumentType"]),
                    Name = Text(r["DocumentTypeName"]),
                    ShortName = Text(r["DocumentTypeShortName"])
                };
                // The ids come from dbo.Clients and must be non-NULL for Convert.ToInt16; only the
                // joined names may be missing.
                c.Address.CountryAddress = new Country { IdCountry = Convert.ToInt16(r["IdCountryAddress"]), Name = Text(r["CountryAddressName"]) };
                c.Address.State = new State { IdState = Convert.ToInt16(r["IdState"]), Name = Text(r["StateName"]) };
                c.Address.Town = new Town { IdTown = Convert.ToInt16(r["IdTown"]), Name = Text(r["TownName"]) };
                c.CountryBorn = new Country { IdCountry = Convert.ToInt16(r["IdCountryBorn"]), Name = Text(r["CountryBornName"]) };
                c.CivilStatus = new CivilStatus { IdCivilStatus = Convert.ToInt16(r["IdCivilStatus"]), Name = Text(r["CivilStatusName"]) };
                c.Level = new Level { IdLevel = Convert.ToInt16(r["IdLevel"]), Name = Text(r["LevelName"]) };
                c.Ocupation = new Ocupation { IdOcupation = Convert.ToInt16(r["IdOcupation"]), Name = Text(r["OcupationName"]) };
            }
            return c;
        }

        /// <summary>The name of a reference row, empty when the client names none.</summary>
        private static string Text(object name)
        {
            // Turns the DBNull from an unmatched LEFT JOIN into an empty string.
            return name as string ?? string.Empty;
        }

        /// <summary>The column list and values of this client, for INSERT and UPDATE.</summary>
        protected string[,] Columns()
        {
            // Each row pairs a column name with a ready SQL literal. A missing reference object
            // writes 0, matching the ids that Load reads.
            return new string[,]
            {
                { "UserLogin", DataServer.Str(UserLogin) }, { "PasswordEnc", DataServer.Str(PasswordHash) },
                { "Name", DataServer.Str(Name) }, { "LastName", DataServer.Str(LastName) },
                { "LastNameMother", DataServer.Str(LastNameMother) },
                { "IdDocumentType", (DocumentType?.IdDocumentType ?? 0).ToString() },
                { "DocumentNumber", DataServer.Str(DocumentNumber) },
                { "DocumentExpirationDate", DataServer.Date(DocumentExpirationDate) },
                { "Sex", DataServer.Str(((char)Sex).ToString()) }, { "BirthDate", DataServer.Date(BirthDate) },
                { "Status", DataServer.Str(((char)Status).ToString()) }, { "ActivationCode", DataServer.Str(ActivationCode) },
                { "IdCasino", IdCasino.ToString() }, { "CurrentLanguage", CurrentLanguage.ToString() },
                { "CBU", DataServer.Str(CBU) }, { "AliasCBU", DataServer.Str(AliasCBU) },
                { "Email", DataServer.Str(ContactData.Email) }, { "CellPhone", DataServer.Str(ContactData.CelPhone) },
                { "Phone", DataServer.Str(ContactData.Phone) },
                { "WelcomeCelPhone", DataServer.Bool(ContactData.WelcomeCelPhone) },
                { "WelcomePhone", DataServer.Bool(ContactData.WelcomePhone) },
                { "WelcomeEmail", DataServer.Bool(ContactData.WelcomeEmail) },
                { "WelcomeMail", DataServer.Bool(ContactData.WelcomeMail) },
                { "AddAddress", DataServer.Str(Address.AddAddress) }, { "AddPC", DataServer.Str(Address.AddPC) },
                { "IdCountryAddress", (Address.CountryAddress?.IdCountry ?? 0).ToString() },
                { "IdState", (Address.State?.IdState ?? 0).ToString() },
                { "IdTown", (Address.Town?.IdTown ?? 0).ToString() },
                { "IdCountryBorn", (CountryBorn?.IdCountry ?? 0).ToString() },
                { "IdCivilStatus", (CivilStatus?.IdCivilStatus ?? 0).ToString() },
                { "IdLevel", (Level?.IdLevel ?? 0).ToString() },
                { "IdOcupation", (Ocupation?.IdOcupation ?? 0).ToString() },
                { "UserCreate", DataServer.Str(User?.UserName) },
                { "Photo", DataServer.Bytes(PhotoBytes) }, { "DocumentFront", DataServer.Bytes(DocumentFrontBytes) },
                { "DocumentBack", DataServer.Bytes(DocumentBackBytes) }
            };
        }

        /// <summary>Saves the client.</summary>
        public void Update(DataServer ds, string userName = null, string obs = null)
        {
            // PasswordEnc is written from PasswordHash, so a loaded client saves its hash
            // unchanged, while one whose PasswordEnc was set saves the new hash.
            string[,] columns = Columns();
            StringBuilder sql = new StringBuilder("UPDATE dbo.Clients SET ");
            for (int i = 0; i < columns.GetLength(0); i++)
            {
                // UserCreate is left out, so saving never changes who created the client.
                if (columns[i, 0] == "UserCreate")
                    continue;
                // The comma rule relies on the first entry, UserLogin, never being skipped;
                // skipping index 0 would leave a leading comma.
                sql.Append(i == 0 ? "" : ", ").Append(columns[i, 0]).Append(" = ").Append(columns[i, 1]);
            }
            // Only the row with this IdClient is changed; a client that was never loaded has
            // IdClient 0.
            sql.Append(" WHERE IdClient = ").Append(IdClient);
            ds.ExecuteSQL(sql.ToString());
        }
    }
}
