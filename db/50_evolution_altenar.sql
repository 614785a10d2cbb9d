-- Evolution (One Wallet) and Altenar (sportsbook wallet): the token Evolution's wallet calls carry, the state of
-- each sports-bet movement, and the sports-bet report that ClientMvtSport reads.
SET search_path = dbo, public;

INSERT INTO AplicationParameters (IdAplication, Name, Value) VALUES (1, 'EvolutionAuthToken', 'evo-wallet-token');

-- The state of an Altenar movement ("PlaceBet - Open", "AwardWinnings - Won", "LossSignal - Lost",
-- "CashoutBet - Cashout", "CashoutBet - Partialcashout", "RefundBet - Refund") and the bet's name (on its PlaceBet).
CREATE TABLE MvtGameSport (
    NoMvtGame int PRIMARY KEY REFERENCES MvtGame,
    State varchar(60) NOT NULL,
    BetName varchar(400)
);

-- The client's sports bets, newest first, placed between pFrom and pTo (NULL: no bound): when placed, the last
-- movement and its state, the bet's name, the stake, what was paid, and the balance before the bet.
CREATE FUNCTION Report_LANDETIX_Sport_Mvt_Detail(pFrom timestamp, pTo timestamp, pIdClient bigint)
RETURNS TABLE (ProviderGameplayId varchar, tsmvtBet timestamp, LastMvt timestamp, LastStatus varchar, BetName varchar,
               Bet numeric, Pay numeric, InitBalance numeric)
LANGUAGE sql AS $$
    WITH mv AS (
        SELECT m.NoMvtGame AS No, m.ProviderGameplayId AS BetId, m.TSMvt AS Ts, m.IdOperation AS Op, m.Amount AS Amt,
               m.Balance AS Bal, s.State AS St, s.BetName AS Nm
        FROM MvtGame m JOIN MvtGameSport s ON s.NoMvtGame = m.NoMvtGame
        WHERE m.IdClient = pIdClient)
    SELECT p.BetId, p.Ts, l.Ts, l.St, p.Nm,
           (SELECT SUM(b.Amt) FROM mv b WHERE b.BetId = p.BetId AND b.Op = 1000),
           (SELECT SUM(w.Amt) FROM mv w WHERE w.BetId = p.BetId AND w.Op = 1050),
           p.Bal
    FROM mv p JOIN mv l ON l.No = (SELECT MAX(x.No) FROM mv x WHERE x.BetId = p.BetId)
    WHERE p.St = 'PlaceBet - Open' AND (pFrom IS NULL OR p.Ts >= pFrom) AND (pTo IS NULL OR p.Ts <= pTo)
    ORDER BY p.No DESC
$$;
