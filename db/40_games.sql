-- The integrators (game providers) that serve the games; the last WAC session of a client.
SET search_path = dbo, public;

-- The tables Integrators and LANDETIX_Games are in 10_catalogue.sql.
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
