-- Stand-in for the cash register's entities.db: the kitchen screen flags of the sample sections.
-- Hot kitchen on, bar off; the pastry section has no row, so it is shown.
CREATE TABLE IF NOT EXISTS Entities (Id TEXT PRIMARY KEY, Type TEXT, Xml TEXT);
INSERT OR REPLACE INTO Entities VALUES ('5ec00000-0000-0000-0000-000000000001', 'Resto.CashServer.Data.RestaurantSection', '<restaurantSection><name>Горячий цех</name><isKitchen>true</isKitchen></restaurantSection>');
INSERT OR REPLACE INTO Entities VALUES ('5ec00000-0000-0000-0000-000000000002', 'Resto.CashServer.Data.RestaurantSection', '<restaurantSection><name>Бар</name><isKitchen>false</isKitchen></restaurantSection>');
