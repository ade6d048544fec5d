-- MariaDB schema of the Garrilin data interface server: the tables and the procedures that
-- DataBaseAccess calls, with the rows the service cannot start without.

CREATE TABLE IF NOT EXISTS Parameters (Id BIGINT AUTO_INCREMENT PRIMARY KEY, Name VARCHAR(100) NOT NULL UNIQUE, Value VARCHAR(400));
CREATE TABLE IF NOT EXISTS Mapping (Id BIGINT AUTO_INCREMENT PRIMARY KEY, RefMappingType INT NOT NULL, ExternalRef VARCHAR(100) NOT NULL, InternalRef BIGINT, DontMap BOOLEAN NOT NULL DEFAULT 0, IsActive BOOLEAN NOT NULL DEFAULT 1);
CREATE TABLE IF NOT EXISTS VehicleType (Id BIGINT AUTO_INCREMENT PRIMARY KEY, Description VARCHAR(100));
CREATE TABLE IF NOT EXISTS BookingStatus (Id BIGINT PRIMARY KEY, Description VARCHAR(100));
CREATE TABLE IF NOT EXISTS State (Id BIGINT AUTO_INCREMENT PRIMARY KEY, Code VARCHAR(10) NOT NULL, Description VARCHAR(100) NOT NULL, IsActive BOOLEAN NOT NULL DEFAULT 1);
CREATE TABLE IF NOT EXISTS Suburb (Id BIGINT AUTO_INCREMENT PRIMARY KEY, Description VARCHAR(100) NOT NULL, PostCode VARCHAR(20), RefState BIGINT, IsActive BOOLEAN NOT NULL DEFAULT 1);
CREATE TABLE IF NOT EXISTS Port (Id BIGINT AUTO_INCREMENT PRIMARY KEY, Code VARCHAR(10), Description VARCHAR(100) NOT NULL, PostCode VARCHAR(20), RefCountry BIGINT, EtgFlag BOOLEAN NOT NULL DEFAULT 0, IsActive BOOLEAN NOT NULL DEFAULT 1);
CREATE TABLE IF NOT EXISTS Facility (Id BIGINT AUTO_INCREMENT PRIMARY KEY, Description VARCHAR(100) NOT NULL, RefPort BIGINT, RefSuburb BIGINT, IsActive BOOLEAN NOT NULL DEFAULT 1);
CREATE TABLE IF NOT EXISTS Flight (Id BIGINT AUTO_INCREMENT PRIMARY KEY, FlightNo VARCHAR(20) NOT NULL, RefPort BIGINT, RefFacility BIGINT, IsActive BOOLEAN NOT NULL DEFAULT 1);
CREATE TABLE IF NOT EXISTS Supplier (Id BIGINT AUTO_INCREMENT PRIMARY KEY, Description VARCHAR(100), RefPort BIGINT, IsInternational BOOLEAN NOT NULL DEFAULT 0, VehicleTypeDelimitedIDs VARCHAR(400), IsActive BOOLEAN NOT NULL DEFAULT 1);
CREATE TABLE IF NOT EXISTS Personnel (Id BIGINT AUTO_INCREMENT PRIMARY KEY, Code VARCHAR(50) NOT NULL UNIQUE, Pswd VARCHAR(200), RefBranch BIGINT, RefDepot BIGINT, RefVehicle BIGINT, RefTechnicianSkillStep BIGINT, Name VARCHAR(100), Surname VARCHAR(100), UpdateDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP);
CREATE TABLE IF NOT EXISTS Booking (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY, BookingNumber VARCHAR(16), ClientReferenceNo VARCHAR(50) NOT NULL, BookingSource VARCHAR(50),
  ContactRequester VARCHAR(200), ContactRequesterPhone VARCHAR(50), NoOfBags INT, NoOfPax INT,
  AdminInstructions TEXT, ClientInstructions TEXT, ChauffeurInstructions TEXT, PassengerInfoDelimited TEXT, LocationInfoDelimited TEXT,
  PickUpTime DATETIME, PickupDate DATETIME, RefClient BIGINT, RefBookingType BIGINT, RefUser BIGINT, RefPort BIGINT,
  RefBookingStatus BIGINT, RefVehicleTypeRequest BIGINT, RefSupplier BIGINT, AsDirected BOOLEAN NOT NULL DEFAULT 0,
  ClientCancellationNo VARCHAR(50), CancelNumber VARCHAR(16), BookingStatusDate DATETIME, UpdateDate DATETIME,
  INDEX IX_Booking_Client (RefClient, ClientReferenceNo));

INSERT IGNORE INTO Parameters (Name, Value) VALUES
  ('IMPORT.CAREYACCOUNTID.USA', '1001'), ('IMPORT.CAREYACCOUNTID.UK', '1002'), ('IMPORT.CAREYACCOUNTID.CREDIT', '1003'),
  ('BOOKING.EMAILSUPPLIERSMTP', '127.0.0.1'), ('BOOKING.EMAILSUPPLIERPORT', '2525'), ('BOOKING.EMAILSUPPLIERUSESSL', 'false'),
  ('BOOKING.EMAILSUPPLIERLOGIN', 'garrilin@localhost'), ('BOOKING.EMAILSUPPLIERPASSWORD', '');
INSERT IGNORE INTO BookingStatus (Id, Description) VALUES (1, 'New'), (2, 'Confirmed'), (9, 'Cancelled');
INSERT IGNORE INTO Personnel (Id, Code, Name, Surname) VALUES (1, 'apiclient', 'Garrilin', 'API');

DELIMITER //
CREATE OR REPLACE PROCEDURE UserId_S(IN P_LOGIN VARCHAR(50))
BEGIN SELECT Id FROM Personnel WHERE Code = P_LOGIN; END //
CREATE OR REPLACE PROCEDURE P_API_S_Identity(IN P_Code VARCHAR(50))
BEGIN SELECT Id, Code, Pswd, RefBranch, RefDepot, RefVehicle, RefTechnicianSkillStep, Name, Surname, UpdateDate FROM Personnel WHERE Code = P_Code; END //
CREATE OR REPLACE PROCEDURE ParametersFull_S(IN P_Id BIGINT)
BEGIN SELECT * FROM Parameters WHERE P_Id IS NULL OR Id = P_Id; END //
CREATE OR REPLACE PROCEDURE MappingFull_S(IN P_Id BIGINT)
BEGIN SELECT * FROM Mapping WHERE P_Id IS NULL OR Id = P_Id; END //
CREATE OR REPLACE PROCEDURE VehicleTypeFull_S(IN P_Id BIGINT)
BEGIN SELECT * FROM VehicleType WHERE P_Id IS NULL OR Id = P_Id; END //
CREATE OR REPLACE PROCEDURE BookingStatusFull_S(IN P_Id BIGINT)
BEGIN SELECT * FROM BookingStatus WHERE P_Id IS NULL OR Id = P_Id; END //
CREATE OR REPLACE PROCEDURE Suburb_S(IN P_Id BIGINT, IN P_RefState BIGINT, IN P_UpdatedOn DATETIME)
BEGIN SELECT * FROM Suburb WHERE (P_Id IS NULL OR Id = P_Id) AND (P_RefState IS NULL OR RefState = P_RefState); END //
CREATE OR REPLACE PROCEDURE StateFull_S(IN P_Id BIGINT)
BEGIN SELECT * FROM State WHERE P_Id IS NULL OR Id = P_Id; END //
CREATE OR REPLACE PROCEDURE FacilityFull_S(IN P_Id BIGINT, IN P_UpdatedOn DATETIME)
BEGIN SELECT * FROM Facility WHERE P_Id IS NULL OR Id = P_Id; END //
CREATE OR REPLACE PROCEDURE FlightFull_S(IN P_Id BIGINT, IN P_UpdatedOn DATETIME)
BEGIN SELECT * FROM Flight WHERE P_Id IS NULL OR Id = P_Id; END //
CREATE OR REPLACE PROCEDURE PortFull_S(IN P_Id BIGINT)
BEGIN SELECT * FROM Port WHERE P_Id IS NULL OR Id = P_Id; END //
CREATE OR REPLACE PROCEDURE Supplier_S(IN P_Id BIGINT, IN P_PortId BIGINT, IN P_UpdatedOn DATETIME)
BEGIN SELECT * FROM Supplier WHERE (P_Id IS NULL OR Id = P_Id) AND (P_PortId IS NULL OR RefPort = P_PortId); END //
CREATE OR REPLACE PROCEDURE GetSystemDate()
BEGIN SELECT NOW(); END //
CREATE OR REPLACE PROCEDURE GarrilinReceiveReservation_S(IN P_RefClient BIGINT, IN P_ClientReferenceNo VARCHAR(50), IN P_CheckIsImported BOOLEAN)
BEGIN
  SELECT Id FROM Booking WHERE RefClient = P_RefClient AND ClientReferenceNo = P_ClientReferenceNo
    AND (NOT P_CheckIsImported OR BookingSource = 'GARRILIN API') ORDER BY Id DESC LIMIT 1;
END //
CREATE OR REPLACE PROCEDURE GarrilinReceiveReservation_IU(
  IN P_Id BIGINT, IN P_ClientReferenceNo VARCHAR(50), IN P_BookingSource VARCHAR(50), IN P_ContactRequester VARCHAR(200),
  IN P_ContactRequesterPhone VARCHAR(50), IN P_NoOfBags INT, IN P_NoOfPax INT, IN P_AdminInstructions TEXT,
  IN P_ClientInstructions TEXT, IN P_ChauffeurInstructions TEXT, IN P_PassengerInfoDelimited TEXT, IN P_LocationInfoDelimited TEXT,
  IN P_PickUpTime DATETIME, IN P_PickupDate DATETIME, IN P_RefClient BIGINT, IN P_RefBookingType BIGINT, IN P_RefUser BIGINT,
  IN P_RefPort BIGINT, IN P_RefBookingStatus BIGINT, IN P_RefVehicleTypeRequest BIGINT, IN P_RefSupplier BIGINT, IN P_AsDirected BOOLEAN,
  OUT P_ResultId BIGINT, OUT P_ResultBookingNumber VARCHAR(16), OUT P_ResultIsUpdate BOOLEAN)
BEGIN
  IF P_Id IS NULL THEN
    INSERT INTO Booking (ClientReferenceNo, BookingSource, ContactRequester, ContactRequesterPhone, NoOfBags, NoOfPax, AdminInstructions,
      ClientInstructions, ChauffeurInstructions, PassengerInfoDelimited, LocationInfoDelimited, PickUpTime, PickupDate, RefClient,
      RefBookingType, RefUser, RefPort, RefBookingStatus, RefVehicleTypeRequest, RefSupplier, AsDirected, UpdateDate)
    VALUES (P_ClientReferenceNo, P_BookingSource, P_ContactRequester, P_ContactRequesterPhone, P_NoOfBags, P_NoOfPax, P_AdminInstructions,
      P_ClientInstructions, P_ChauffeurInstructions, P_PassengerInfoDelimited, P_LocationInfoDelimited, P_PickUpTime, P_PickupDate, P_RefClient,
      P_RefBookingType, P_RefUser, P_RefPort, P_RefBookingStatus, P_RefVehicleTypeRequest, P_RefSupplier, P_AsDirected, NOW());
    SET P_ResultId = LAST_INSERT_ID();
    UPDATE Booking SET BookingNumber = CONCAT('B', LPAD(P_ResultId, 7, '0')) WHERE Id = P_ResultId;
    SET P_ResultIsUpdate = 0;
  ELSE
    UPDATE Booking SET ClientReferenceNo = P_ClientReferenceNo, BookingSource = P_BookingSource, ContactRequester = P_ContactRequester,
      ContactRequesterPhone = P_ContactRequesterPhone, NoOfBags = P_NoOfBags, NoOfPax = P_NoOfPax, AdminInstructions = P_AdminInstructions,
      ClientInstructions = P_ClientInstructions, ChauffeurInstructions = P_ChauffeurInstructions, PassengerInfoDelimited = P_PassengerInfoDelimited,
      LocationInfoDelimited = P_LocationInfoDelimited, PickUpTime = P_PickUpTime, PickupDate = P_PickupDate, RefClient = P_RefClient,
      RefBookingType = P_RefBookingType, RefUser = P_RefUser, RefPort = P_RefPort, RefVehicleTypeRequest = P_RefVehicleTypeRequest,
      RefSupplier = P_RefSupplier, AsDirected = P_AsDirected, UpdateDate = NOW()
    WHERE Id = P_Id;
    SET P_ResultId = P_Id, P_ResultIsUpdate = 1;
  END IF;
  SELECT BookingNumber INTO P_ResultBookingNumber FROM Booking WHERE Id = P_ResultId;
END //
CREATE OR REPLACE PROCEDURE GarrilinReceiveCancellation_U(IN P_RefBooking BIGINT, IN P_ClientCancellationNo VARCHAR(50),
  IN P_BookingStatusDate DATETIME, IN P_RefUser BIGINT, OUT P_ResultCancelNumber VARCHAR(16))
BEGIN
  UPDATE Booking SET RefBookingStatus = 9, ClientCancellationNo = P_ClientCancellationNo, BookingStatusDate = P_BookingStatusDate,
    CancelNumber = CONCAT('C', LPAD(Id, 7, '0')), RefUser = P_RefUser, UpdateDate = NOW() WHERE Id = P_RefBooking;
  SELECT CancelNumber INTO P_ResultCancelNumber FROM Booking WHERE Id = P_RefBooking;
END //
DELIMITER ;
