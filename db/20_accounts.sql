-- Accounts: failed logins of each client, apart from dbo.ClientOptions so that resetting them never waits on
-- a transaction that holds the client's options row (PassRecovery updates the options and then resets the count).
SET search_path = dbo, public;

CREATE TABLE ClientLoginAttempts (IdClient bigint PRIMARY KEY, Attempts int NOT NULL);
