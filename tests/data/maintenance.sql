-- Maintenance rows for the receive tests (and the README's example): states, suburbs, a port with
-- its airport facilities and a flight, a supplier, the Garrilin mappings and a user who can log in.
INSERT IGNORE INTO State (Id, Code, Description) VALUES (1, 'NSW', 'New South Wales'), (2, 'VIC', 'Victoria');
INSERT IGNORE INTO Suburb (Id, Description, PostCode, RefState) VALUES (1, 'Sydney', '2000', 1), (2, 'Mascot', '2020', 1), (3, 'As Directed', '0000', 1), (4, 'Parramatta', '2150', 1);
INSERT IGNORE INTO Port (Id, Code, Description, PostCode, RefCountry) VALUES (1, 'SYD', 'Sydney Airport', '2020', 1);
INSERT IGNORE INTO Facility (Id, Description, RefPort, RefSuburb) VALUES (1, 'Sydney Domestic Airport', 1, 2), (2, 'Sydney International Airport', 1, 2), (3, 'Grand Hotel', 1, 1);
INSERT IGNORE INTO Flight (Id, FlightNo, RefPort, RefFacility) VALUES (1, 'QF400', 1, 1);
INSERT IGNORE INTO VehicleType (Id, Description) VALUES (1, 'Sedan');
INSERT IGNORE INTO Supplier (Id, Description, RefPort, VehicleTypeDelimitedIDs) VALUES (1, 'Sydney Cars', 1, '~1~');
INSERT IGNORE INTO Mapping (Id, RefMappingType, ExternalRef, InternalRef) VALUES (1, 4, 'Sedan', 1), (2, 5, 'SYD-INT', 2), (3, 6, '1', 1), (4, 7, 'NORTH SYDNEY', 1);
INSERT IGNORE INTO Personnel (Id, Code, Pswd, RefBranch, RefTechnicianSkillStep, Name, Surname) VALUES (2, 'jdoe', 'secret', 7, 3, 'John', 'Doe');
