-- The casino's database, in PostgreSQL behind the SQL Server stand-in: schema dbo, found first.
CREATE SCHEMA dbo;
ALTER DATABASE landetix SET search_path = dbo, public;
SET search_path = dbo, public;

CREATE TABLE AplicationParameters (
    IdAplication smallint NOT NULL,
    Name varchar(100) NOT NULL,
    Value text,
    PRIMARY KEY (IdAplication, Name)
);

CREATE TABLE MailSettings (
    MailDirection varchar(200) NOT NULL,
    Host varchar(200) NOT NULL,
    Port int NOT NULL,
    UseCredentials boolean NOT NULL DEFAULT false,
    UserCredentials varchar(200),
    Password varchar(200)
);

-- Bodies of the mails the site sends, URL-encoded as the code decodes them; %Name%, %LastName%, %Username%, %Password% filled in.
CREATE TABLE Landetix_MailsBody (
    IdMail int PRIMARY KEY,
    Subject varchar(200),
    BodyHTML text
);

CREATE TABLE Client_Country (IdCountry smallint PRIMARY KEY, Name varchar(100) NOT NULL, CountryDefault boolean NOT NULL DEFAULT false);
CREATE TABLE Client_State (IdState smallint PRIMARY KEY, IdCountry smallint NOT NULL, Name varchar(100) NOT NULL);
CREATE TABLE Client_Town (IdTown smallint PRIMARY KEY, IdState smallint NOT NULL, Name varchar(100) NOT NULL);
CREATE TABLE DocumentTypes (IdDocumentType smallint PRIMARY KEY, Name varchar(100) NOT NULL, ShortName varchar(20) NOT NULL);
CREATE TABLE Levels (IdLevel smallint PRIMARY KEY, Name varchar(100) NOT NULL);
CREATE TABLE CivilStatus (IdCivilStatus smallint PRIMARY KEY, Name varchar(100) NOT NULL);
CREATE TABLE Ocupations (IdOcupation smallint PRIMARY KEY, Name varchar(100) NOT NULL);

CREATE TABLE Clients (
    IdClient bigserial PRIMARY KEY,
    UserLogin varchar(100) NOT NULL UNIQUE,
    PasswordEnc varchar(200),
    Name varchar(100),
    LastName varchar(100),
    LastNameMother varchar(100),
    IdDocumentType smallint NOT NULL DEFAULT 0,
    DocumentNumber varchar(30),
    DocumentExpirationDate timestamp,
    Sex varchar(1),
    BirthDate timestamp,
    CreateDate timestamp NOT NULL DEFAULT now(),
    Status varchar(1) NOT NULL,
    ActivationCode varchar(20),
    IdCasino smallint NOT NULL DEFAULT 1,
    CurrentLanguage smallint NOT NULL DEFAULT 1,
    CBU varchar(30),
    AliasCBU varchar(60),
    Email varchar(200),
    CellPhone varchar(40),
    Phone varchar(40),
    WelcomeCelPhone boolean NOT NULL DEFAULT false,
    WelcomePhone boolean NOT NULL DEFAULT false,
    WelcomeEmail boolean NOT NULL DEFAULT false,
    WelcomeMail boolean NOT NULL DEFAULT false,
    AddAddress varchar(200),
    AddPC varchar(20),
    IdCountryAddress smallint NOT NULL DEFAULT 0,
    IdState smallint NOT NULL DEFAULT 0,
    IdTown smallint NOT NULL DEFAULT 0,
    IdCountryBorn smallint NOT NULL DEFAULT 0,
    IdCivilStatus smallint NOT NULL DEFAULT 0,
    IdLevel smallint NOT NULL DEFAULT 0,
    IdOcupation smallint NOT NULL DEFAULT 0,
    UserCreate varchar(100),
    Photo bytea,
    DocumentFront bytea,
    DocumentBack bytea
);

CREATE TABLE ClientOptions (
    IdClient bigint PRIMARY KEY REFERENCES Clients,
    Active boolean NOT NULL DEFAULT true,
    Closed boolean NOT NULL DEFAULT false,
    Bloqued boolean NOT NULL DEFAULT false,
    Disabled boolean NOT NULL DEFAULT false,
    TermsAccepted boolean NOT NULL DEFAULT false,
    Online boolean NOT NULL DEFAULT false,
    CanDeposit boolean NOT NULL DEFAULT true,
    CanDepositCC boolean NOT NULL DEFAULT true,
    CanCollect boolean NOT NULL DEFAULT true,
    ThirdPartyDebitCard boolean NOT NULL DEFAULT false,
    ThirdPartyCreditCard boolean NOT NULL DEFAULT false,
    UserUpdate varchar(100),
    TSUpdate timestamp
);

CREATE TABLE ClientNotes (
    IdNote bigserial PRIMARY KEY,
    IdClient bigint NOT NULL,
    Text text,
    UserName varchar(100),
    TSNote timestamp NOT NULL DEFAULT now()
);

CREATE TABLE Balances (
    IdClient bigint NOT NULL,
    IdAccountType smallint NOT NULL,
    Amount numeric(18,2) NOT NULL DEFAULT 0,
    AmountBloqued numeric(18,2),
    TSMvt timestamp,
    PRIMARY KEY (IdClient, IdAccountType)
);

-- Operations of MvtGame.IdOperation, and their name in the client's history.
CREATE TABLE Operations (IdOperation smallint PRIMARY KEY, Name varchar(100) NOT NULL);

CREATE TABLE MvtGame (
    NoMvtGame serial PRIMARY KEY,
    IdClient bigint NOT NULL,
    IdCasino smallint NOT NULL DEFAULT 1,
    CasinoID varchar(50),
    IdOperation smallint NOT NULL,
    IdSession int NOT NULL DEFAULT 0,
    IdMachine int,
    ProviderGameplayId varchar(100),
    ProviderSessionId varchar(100),
    ProviderTransaccionId varchar(400),
    Balance numeric(18,2) NOT NULL DEFAULT 0,
    Amount numeric(18,2) NOT NULL DEFAULT 0,
    TSMvt timestamp NOT NULL DEFAULT now(),
    Ip varchar(60),
    BonusCode varchar(60)
);
CREATE INDEX MvtGame_Client ON MvtGame (IdClient, NoMvtGame);
CREATE INDEX MvtGame_Transaction ON MvtGame (ProviderTransaccionId);

CREATE TABLE MvtGameAccount (
    NoMvtGame int PRIMARY KEY REFERENCES MvtGame,
    Provider varchar(60),
    Status smallint NOT NULL,
    Obs text,
    NoMvtTeller int NOT NULL DEFAULT 0,
    DateTimeCancel timestamp,
    NroCard varchar(40)
);

-- Teller: operations with their sign, means of payment and values, taxes, users and movements.
CREATE TABLE TellerValues (
    IdValue int PRIMARY KEY,
    Name varchar(100) NOT NULL,
    IdCurrency smallint NOT NULL,
    IdTypeValue smallint NOT NULL,
    Denomination numeric(18,2) NOT NULL DEFAULT 1,
    Sign int NOT NULL DEFAULT 1,
    IsPrimaryCurrency boolean NOT NULL DEFAULT false
);
CREATE TABLE TellerOperations (IdOperation smallint PRIMARY KEY, Name varchar(100) NOT NULL, Sign int NOT NULL);
CREATE TABLE TellerOperationMeans (IdOperation smallint NOT NULL, IdMeans smallint NOT NULL, IdValue int NOT NULL, PRIMARY KEY (IdOperation, IdMeans));
CREATE TABLE TellerOperationValues (IdOperation smallint NOT NULL, Position smallint NOT NULL, IdValue int NOT NULL, PRIMARY KEY (IdOperation, Position));
CREATE TABLE Taxes (
    IdTax smallint PRIMARY KEY,
    IdOperation smallint NOT NULL,
    Name varchar(100) NOT NULL,
    ShortName varchar(20) NOT NULL,
    Percentage numeric(9,4) NOT NULL,
    IdValue int NOT NULL
);
CREATE TABLE TellerUsers (UserName varchar(100) PRIMARY KEY, IdPointSale int NOT NULL);
CREATE TABLE MvtTeller (
    NoMvtTeller serial PRIMARY KEY,
    IdTeller smallint NOT NULL,
    IdOperation smallint NOT NULL,
    UserName varchar(100),
    DateApplication timestamp,
    NoTurn int NOT NULL,
    Amount numeric(18,2) NOT NULL,
    Status smallint NOT NULL,
    Obs text,
    Sign int NOT NULL,
    IdPointSale int NOT NULL,
    IdMeans smallint NOT NULL,
    TSMvt timestamp NOT NULL DEFAULT now()
);
CREATE TABLE MvtTellerItem (
    IdItem serial PRIMARY KEY,
    NoMvtTeller int NOT NULL REFERENCES MvtTeller,
    IdCurrency smallint NOT NULL,
    IdValue int NOT NULL,
    IdTypeValue smallint NOT NULL,
    Amount numeric(18,2) NOT NULL,
    ValidateInventory boolean NOT NULL,
    Sign int NOT NULL,
    Quantity int NOT NULL
);

-- Profiles of clients and the limits they set (NULL: no limit).
CREATE TABLE Profiles (
    IdProfile int PRIMARY KEY,
    Name varchar(100) NOT NULL,
    IsDefault boolean NOT NULL DEFAULT false,
    MaxDeposit numeric(18,2),
    MaxDepositDay numeric(18,2),
    MaxPayWithoutApproval numeric(18,2)
);
CREATE TABLE ClientProfiles (IdClient bigint NOT NULL, IdProfile int NOT NULL REFERENCES Profiles, PRIMARY KEY (IdClient, IdProfile));
CREATE TABLE ClientPointSale (IdClient bigint PRIMARY KEY, IdPointSale int NOT NULL);
CREATE TABLE ClientFavorites (IdClient bigint NOT NULL, IdMachine int NOT NULL, PRIMARY KEY (IdClient, IdMachine));
CREATE TABLE ClientDocuments (
    IdDocument serial PRIMARY KEY,
    IdClient bigint NOT NULL,
    ContentType varchar(60),
    Description varchar(200),
    FileName varchar(200),
    Status smallint NOT NULL,
    UserName varchar(100),
    Photo bytea,
    TSCreate timestamp NOT NULL DEFAULT now()
);
