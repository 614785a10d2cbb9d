-- The game catalogue, banners and the client's history: tables and the procedures the controllers call.
SET search_path = dbo, public;

-- Type: C category, F feature, T tematic. visible and IsLiveGame are 0/1.
CREATE TABLE LANDETIX_Categories (
    IdCategory int PRIMARY KEY,
    Name varchar(100) NOT NULL,
    ShortName varchar(40) NOT NULL,
    Type varchar(1) NOT NULL,
    visible int NOT NULL DEFAULT 1,
    IsLiveGame int NOT NULL DEFAULT 0,
    OrderCategory int NOT NULL DEFAULT 0,
    ContentType varchar(40)
);

CREATE TABLE Integrators (IdIntegrator int PRIMARY KEY, Name varchar(100) NOT NULL, ShortName varchar(20) NOT NULL);

CREATE TABLE LANDETIX_Games (
    IdGame int PRIMARY KEY,
    Name varchar(100) NOT NULL,
    IdIntegrator int NOT NULL REFERENCES Integrators,
    IntegratorGameId varchar(100) NOT NULL,
    SubIntegratorGameId varchar(100),
    Description varchar(400),
    Manufacturer varchar(100),
    visible int NOT NULL DEFAULT 1
);

CREATE TABLE LANDETIX_GameCategory (IdMachine int NOT NULL REFERENCES LANDETIX_Games, IdCategory int NOT NULL REFERENCES LANDETIX_Categories, PRIMARY KEY (IdMachine, IdCategory));

CREATE TABLE LANDETIX_GamesImages (IdGame int NOT NULL REFERENCES LANDETIX_Games, NoImage int NOT NULL, ContentType varchar(40) NOT NULL, PRIMARY KEY (IdGame, NoImage));

CREATE TABLE LANDETIX_Advertising (
    IdAdvertising serial PRIMARY KEY,
    Name varchar(100) NOT NULL,
    FileName varchar(200),
    URL varchar(400),
    visible int NOT NULL DEFAULT 1,
    OrderAdvertising int NOT NULL DEFAULT 0
);

-- The states of MvtGameAccount.Status, as the client's history names them.
CREATE TABLE AccountStatus (Status smallint PRIMARY KEY, Name varchar(60) NOT NULL);
INSERT INTO AccountStatus VALUES (1, 'Aprobado'), (2, 'Pendiente'), (3, 'Anulado'), (4, 'Error'), (5, 'Rechazado'),
 (6, 'Procesado'), (7, 'Pendiente de pago'), (8, 'Cancelado'), (9, 'Pendiente de aprobación');

-- The game a movement belongs to: casinoController.cs writes CasinoID as '<provider>-<the game id at the integrator>'.
CREATE FUNCTION GameOfMovement(p_casinoid varchar) RETURNS int LANGUAGE sql STABLE AS $$
    SELECT g.IdGame FROM LANDETIX_Games g WHERE p_casinoid LIKE '%-' || g.IntegratorGameId ORDER BY g.IdGame LIMIT 1
$$;

CREATE FUNCTION LANDETIX_P_S_Games(p_idgame int)
RETURNS TABLE (idmachine int, Name varchar, IntegratorGameId varchar, SubIntegratorGameId varchar, Description varchar, Manufacturer varchar)
LANGUAGE sql STABLE AS $$
    SELECT g.IdGame, g.Name, g.IntegratorGameId, g.SubIntegratorGameId, g.Description, g.Manufacturer
    FROM LANDETIX_Games g WHERE g.IdGame = p_idgame
$$;

CREATE FUNCTION LANDETIX_P_S_GamesImages(p_idgame int) RETURNS TABLE (NoImage int, ContentType varchar) LANGUAGE sql STABLE AS $$
    SELECT i.NoImage, i.ContentType FROM LANDETIX_GamesImages i WHERE i.IdGame = p_idgame ORDER BY i.NoImage
$$;

-- The visible games of a category (its ShortName; all when empty) that have one of the features given
-- (feature ShortNames separated by ',' or '|'; any when empty). Liked is 1 when the client marked the game.
CREATE FUNCTION LANDETIX_P_S_Landetix_RenderGames(p_category varchar, p_features varchar, p_idclient bigint)
RETURNS TABLE (idmachine int, Name varchar, Manufacturer varchar, IntegratorGameId varchar, SubIntegratorGameId varchar,
               Description varchar, imagen text, ContentType varchar, Integrator varchar, Liked int, Features text)
LANGUAGE sql STABLE AS $$
    SELECT g.IdGame, g.Name, g.Manufacturer, g.IntegratorGameId, g.SubIntegratorGameId, g.Description,
           CASE WHEN i.ContentType IS NULL THEN NULL ELSE CAST(g.IdGame AS text) END, i.ContentType, n.ShortName,
           (SELECT 1 FROM ClientFavorites f WHERE f.IdClient = p_idclient AND f.IdMachine = g.IdGame),
           (SELECT string_agg(c.ShortName, ',' ORDER BY c.OrderCategory) FROM LANDETIX_GameCategory gc
              JOIN LANDETIX_Categories c ON c.IdCategory = gc.IdCategory AND c.Type = 'F' WHERE gc.IdMachine = g.IdGame)
    FROM LANDETIX_Games g
    JOIN Integrators n ON n.IdIntegrator = g.IdIntegrator
    LEFT JOIN LANDETIX_GamesImages i ON i.IdGame = g.IdGame AND i.NoImage = 1
    WHERE g.visible = 1
      AND (COALESCE(p_category, '') = '' OR EXISTS (SELECT 1 FROM LANDETIX_GameCategory gc JOIN LANDETIX_Categories c ON c.IdCategory = gc.IdCategory
                                                    WHERE gc.IdMachine = g.IdGame AND c.Type = 'C' AND c.ShortName = p_category))
      AND (COALESCE(p_features, '') = '' OR EXISTS (SELECT 1 FROM LANDETIX_GameCategory gc JOIN LANDETIX_Categories c ON c.IdCategory = gc.IdCategory
                                                    WHERE gc.IdMachine = g.IdGame AND c.Type = 'F'
                                                      AND c.ShortName = ANY (regexp_split_to_array(p_features, '[,|]'))))
    ORDER BY g.Name
$$;

-- The 20 games with the most bets of the last 7 days.
CREATE FUNCTION LANDETIX_P_S_Landetix_RenderGamesMorePlayed()
RETURNS TABLE (idmachine int, Name varchar, Manufacturer varchar, IntegratorGameId varchar, SubIntegratorGameId varchar,
               Description varchar, imagen text, ContentType varchar, Integrator varchar, Features text)
LANGUAGE sql STABLE AS $$
    SELECT r.idmachine, r.Name, r.Manufacturer, r.IntegratorGameId, r.SubIntegratorGameId, r.Description, r.imagen, r.ContentType, r.Integrator, r.Features
    FROM LANDETIX_P_S_Landetix_RenderGames('', '', 0) r
    JOIN (SELECT GameOfMovement(m.CasinoID) AS IdGame, count(*) AS Bets FROM MvtGame m
          WHERE m.IdOperation = 1000 AND m.TSMvt >= now() - interval '7 days' GROUP BY 1) p ON p.IdGame = r.idmachine
    ORDER BY p.Bets DESC, r.Name
    LIMIT 20
$$;

CREATE FUNCTION LANDETIX_P_S_LANDETIX_AdvertisingShow() RETURNS TABLE (Name varchar, FileName varchar, URL varchar) LANGUAGE sql STABLE AS $$
    SELECT a.Name, a.FileName, a.URL FROM LANDETIX_Advertising a WHERE a.visible = 1 ORDER BY a.OrderAdvertising, a.IdAdvertising
$$;

-- The client's operations (everything but game rounds), newest first.
CREATE FUNCTION LANDETIX_ClientMVt(p_idclient bigint)
RETURNS TABLE (NoMvtGame int, FechaHora timestamp, IdOperation smallint, Operation varchar, Status varchar, Amount numeric, InitBalance numeric, EndBalance numeric)
LANGUAGE sql STABLE AS $$
    SELECT m.NoMvtGame, m.TSMvt, m.IdOperation, o.Name, COALESCE(s.Name, ''), m.Amount, m.Balance,
           m.Balance + CASE WHEN m.IdOperation IN (1012, 1060, 1063) THEN -m.Amount ELSE m.Amount END
    FROM MvtGame m
    JOIN Operations o ON o.IdOperation = m.IdOperation
    LEFT JOIN MvtGameAccount a ON a.NoMvtGame = m.NoMvtGame
    LEFT JOIN AccountStatus s ON s.Status = a.Status
    WHERE m.IdClient = p_idclient AND m.IdOperation NOT IN (1000, 1050, 1051, 1052, 1053, 1054, 1055)
    ORDER BY m.NoMvtGame DESC
$$;

-- The client's game sessions (bets and wins of one game and session), newest first.
CREATE FUNCTION LANDETIX_ClientMVt2(p_idclient varchar)
RETURNS TABLE (FechaHora timestamp, Duracion timestamp, Fabricante varchar, Juego varchar, Apuesta numeric, Pago numeric,
               Partidas bigint, InitBalance numeric, EndBalance numeric)
LANGUAGE sql STABLE AS $$
    SELECT min(m.TSMvt), timestamp '2000-01-01' + (max(m.TSMvt) - min(m.TSMvt)),
           COALESCE(max(g.Manufacturer), ''), COALESCE(max(g.Name), max(m.CasinoID)),
           sum(CASE WHEN m.IdOperation = 1000 THEN m.Amount ELSE 0 END),
           sum(CASE WHEN m.IdOperation <> 1000 THEN m.Amount ELSE 0 END),
           count(*) FILTER (WHERE m.IdOperation = 1000),
           (array_agg(m.Balance ORDER BY m.NoMvtGame))[1],
           (array_agg(m.Balance + CASE WHEN m.IdOperation = 1000 THEN -m.Amount ELSE m.Amount END ORDER BY m.NoMvtGame DESC))[1]
    FROM MvtGame m
    LEFT JOIN LANDETIX_Games g ON g.IdGame = GameOfMovement(m.CasinoID)
    WHERE m.IdClient = CAST(p_idclient AS bigint) AND m.IdOperation IN (1000, 1050, 1051, 1052, 1053, 1054, 1055)
    GROUP BY m.CasinoID, m.IdSession
    ORDER BY min(m.TSMvt) DESC
$$;
