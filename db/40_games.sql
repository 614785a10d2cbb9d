-- Games and the integrators (game providers) that serve them; the last WAC session of a client.
SET search_path = dbo, public;

CREATE TABLE Integrators (
    IdIntegrator int PRIMARY KEY,
    Name varchar(100) NOT NULL,
    ShortName varchar(20) NOT NULL
);

-- IdGame is the catalogue's idmachine; IntegratorGameId is the integrator's own id of the game (Evolution: the channel).
CREATE TABLE LANDETIX_Games (
    IdGame int PRIMARY KEY,
    Name varchar(200) NOT NULL,
    IdIntegrator int NOT NULL REFERENCES Integrators,
    IntegratorGameId varchar(100) NOT NULL,
    SubIntegratorGameId varchar(100),
    Description text,
    Manufacturer varchar(100)
);

INSERT INTO Integrators (IdIntegrator, Name, ShortName) VALUES
 (1, 'Vibra', 'Vb'),
 (2, 'CT Gaming', 'ctgaming'),
 (3, 'Groove', 'gr'),
 (4, 'Evolution', 'evolution');

-- The session (IdSession) of the client's last WAC movement.
CREATE FUNCTION LANDETIX_P_S_LANDETIX_LastTransact(pIdClient bigint)
RETURNS TABLE (IdSession int) LANGUAGE sql AS $$
    SELECT m.IdSession FROM MvtGame m
    WHERE m.NoMvtGame = (SELECT MAX(l.NoMvtGame) FROM MvtGame l WHERE l.IdClient = pIdClient AND l.CasinoID LIKE 'WAC-%')
$$;
