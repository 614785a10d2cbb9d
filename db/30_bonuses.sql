-- Bonuses the casino offers, and the bonuses given to clients with how far they have been played.
SET search_path = dbo, public;

-- Type: 1 first-deposit bonus, 2 bonus given by code. Status: 1 active.
-- A deposit of D earns Percentage % of D (at most MaxAmount), to be played Rollover times before it frees.
CREATE TABLE Bonus (
    IdBonus serial PRIMARY KEY,
    Name varchar(100) NOT NULL,
    Type smallint NOT NULL,
    Status smallint NOT NULL,
    AssignStartDate timestamp NOT NULL DEFAULT now(),
    AssignEndDate timestamp NOT NULL DEFAULT '2100-01-01',
    BonusCode varchar(60),
    IdPointSale int,
    Percentage numeric(9,4) NOT NULL DEFAULT 100,
    MaxAmount numeric(18,2),
    Rollover numeric(9,2) NOT NULL DEFAULT 1,
    Terms text NOT NULL DEFAULT '',
    MayCancel boolean NOT NULL DEFAULT true
);

-- Status: 1 InProgress (offered, waiting for the client to accept it), 2 Assigned (accepted, in play), 3 Cancelled.
CREATE TABLE MvtBonus (
    NoMvt serial PRIMARY KEY,
    IdBonus int NOT NULL REFERENCES Bonus,
    IdClient bigint NOT NULL,
    DateAssign timestamp NOT NULL DEFAULT now(),
    Amount numeric(18,2) NOT NULL,
    AmountPlay numeric(18,2) NOT NULL DEFAULT 0,
    AmountFree numeric(18,2) NOT NULL,
    AmountCurrent numeric(18,2) NOT NULL,
    Status smallint NOT NULL,
    Obs text
);
CREATE INDEX MvtBonus_Client ON MvtBonus (IdClient, NoMvt);
