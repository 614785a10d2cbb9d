-- The teller side of MercadoPago deposits: the values a teller handles, the operations that record a deposit
-- (1010 a MercadoPago purchase, 1015 a deposit to bet, 1016 an e-commerce wallet purchase) with their means of
-- payment and values, the VAT they carry and the teller user the site records them as (Configure.UserCreate).
SET search_path = dbo, public;

-- Sign: +1 enters the teller, -1 leaves it. Currency 1 is the balance's currency (Configure.CurrencyOfBalance).
INSERT INTO TellerValues (IdValue, Name, IdCurrency, IdTypeValue, Denomination, Sign, IsPrimaryCurrency) VALUES
 (1, 'Efectivo pesos', 1, 1, 1, 1, true),
 (2, 'Mercado Pago', 1, 2, 1, 1, false),
 (3, 'IVA depósitos', 1, 3, 1, -1, false),
 (4, 'Crédito en cuenta de juego', 1, 4, 1, -1, false);

-- A deposit enters the teller: MercadoPago's payment in (value 1 of the operation), the VAT and the net credited
-- to the client's account out (value 2).
INSERT INTO TellerOperations (IdOperation, Name, Sign) VALUES
 (1010, 'Compra Mercado Pago', 1),
 (1015, 'Depósito Mercado Pago para apostar', 1),
 (1016, 'Compra billetera e-commerce', 1);
INSERT INTO TellerOperationMeans (IdOperation, IdMeans, IdValue) VALUES (1010, 1, 2), (1015, 1, 2), (1016, 1, 2);
INSERT INTO TellerOperationValues (IdOperation, Position, IdValue) VALUES
 (1010, 1, 2), (1010, 2, 4),
 (1015, 1, 2), (1015, 2, 4),
 (1016, 1, 2), (1016, 2, 4);

-- The amount paid includes the VAT: the client is credited amount / 1.21.
INSERT INTO Taxes (IdTax, IdOperation, Name, ShortName, Percentage, IdValue) VALUES
 (1, 1010, 'Impuesto al valor agregado', 'IVA', 21, 3),
 (2, 1015, 'Impuesto al valor agregado', 'IVA', 21, 3),
 (3, 1016, 'Impuesto al valor agregado', 'IVA', 21, 3);

INSERT INTO TellerUsers (UserName, IdPointSale) VALUES ('webuser', 1);
