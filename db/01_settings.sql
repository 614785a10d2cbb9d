-- The rows a run starts with: settings (pointing at this machine), mail, reference lists.
-- psql variable :run is the run's folder (start.sh passes it), for the image folders.
SET search_path = dbo, public;

INSERT INTO AplicationParameters (IdAplication, Name, Value) VALUES
 (1, 'IdCasino', '1'),
 (1, 'IdGamingProperty', '1'),
 (1, 'CurrencyOfBalance', '1'),
 (1, 'UserCreate', 'webuser'),
 (1, 'InitialClientStatus', 'P'),
 (1, 'ActivationMessage', 'Su código de activación es: '),
 (1, 'LoguinAttemp', '3'),
 (1, 'Terms', 'Términos y condiciones del sitio'),
 (1, 'Limit', '100000'),
 (1, 'MinAmountPay', '100'),
 (1, 'HourMaxCancelPay', '24'),
 (1, 'ShowCountries', '12'),
 (1, 'ShowState', '1|2'),
 (1, 'ShowTown', '1|2|3'),
 (1, 'SiteCategoryImagePath', :'run' || '/images/categories/'),
 (1, 'SiteGameImagePath', :'run' || '/images/games/'),
 (1, 'EvolutionUrl', 'http://127.0.0.1:8091/evolution'),
 (1, 'EvolutionLoginPath', '/ua/v1/landetix00000001/evo-token'),
 (1, 'EvolutionLobbyPath', '/api/lobby/v1/landetix00000001/state?gameProvider=evolution'),
 (1, 'EvolutionUserName', 'landetix00000001'),
 (1, 'EvolutionTokenExternalLobby', 'lobby-token'),
 (1, 'PrismaUrl', 'http://127.0.0.1:8091/prisma'),
 (1, 'PrismaApikeyPublic', 'prisma-public-key'),
 (1, 'PrismaApikeyPrivate', 'prisma-private-key'),
 (1, 'MercadoPagoPaymentsURL', 'http://127.0.0.1:8091/mercadopago/v1/payments/'),
 (1, 'MPClientId', 'mp-client-id'),
 (1, 'MPClientSecret', 'mp-client-secret'),
 (1, 'MPToken', 'mp-card-access-token'),
 (1, 'MPCallBack', 'http://127.0.0.1:8080/api/LandeTix/MPWebHook'),
 (1, 'MPDescription', 'Depósito en cuenta'),
 (1, 'MPExternalReference', 'LandeTix'),
 (1, 'MPStatementDescriptor', 'LANDETIX'),
 (1, 'MPCheckoutproAccessToken', 'mp-checkout-access-token'),
 (1, 'MPCheckoutproAccessTokenNew', 'mp-checkout-access-token-new'),
 (1, 'MPCheckoutproName', 'LandeTix'),
 (1, 'MPCheckoutproBackUrlBase', 'http://127.0.0.1:8080'),
 (1, 'MPCheckoutproBackUrlBaseNew', 'http://127.0.0.1:8080'),
 (1, 'MPCheckoutproNotificationUrlBase', 'http://127.0.0.1:8080'),
 (1, 'MPCheckoutproEmailTo', 'pagos@landetix.local');

INSERT INTO MailSettings (MailDirection, Host, Port, UseCredentials, UserCredentials, Password)
 VALUES ('no-reply@landetix.local', '127.0.0.1', 2525, true, 'landetix', 'landetix');

INSERT INTO Landetix_MailsBody (IdMail, Subject, BodyHTML) VALUES
 (1, 'Recupero de clave', '%3Cp%3EHola%20%25Name%25%20%25LastName%25%3A%20la%20nueva%20clave%20del%20usuario%20%25Username%25%20es%20%3Cb%3E%25Password%25%3C%2Fb%3E%3C%2Fp%3E'),
 (2, 'Recupero de usuario', '%3Cp%3EHola%20%25Name%25%20%25LastName%25%3A%20su%20usuario%20es%20%3Cb%3E%25Username%25%3C%2Fb%3E%3C%2Fp%3E');

INSERT INTO DocumentTypes VALUES (1, 'Documento Nacional de Identidad', 'DNI'), (2, 'Pasaporte', 'PAS');
INSERT INTO Levels VALUES (1, 'Inicial');
INSERT INTO CivilStatus VALUES (1, 'Soltero'), (2, 'Casado');
INSERT INTO Ocupations VALUES (1, 'Sin especificar');
INSERT INTO Client_Country VALUES (12, 'Argentina', true), (13, 'Uruguay', false);
INSERT INTO Client_State VALUES (1, 12, 'Buenos Aires'), (2, 12, 'Córdoba'), (3, 13, 'Montevideo');
INSERT INTO Client_Town VALUES (1, 1, 'La Plata'), (2, 1, 'Mar del Plata'), (3, 2, 'Córdoba'), (4, 3, 'Montevideo');

INSERT INTO Operations VALUES
 (1000, 'Apuesta'), (1050, 'Premio'), (1051, 'Jackpot 1'), (1052, 'Jackpot 2'), (1053, 'Jackpot 3'), (1054, 'Jackpot 4'), (1055, 'Jackpot 5'),
 (1010, 'Depósito Mercado Pago'), (1011, 'Recarga Mercado Pago'), (1012, 'Devolución Mercado Pago'),
 (1013, 'Depósito Prisma crédito'), (1014, 'Depósito Prisma débito'), (1063, 'Devolución Prisma'),
 (1060, 'Retiro de fondos');

INSERT INTO Profiles (IdProfile, Name, IsDefault, MaxDeposit, MaxDepositDay, MaxPayWithoutApproval) VALUES
 (1, 'General', true, 500000, 1000000, 50000);
