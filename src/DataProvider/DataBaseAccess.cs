/*
 * Turns Garrilin reservation and cancellation messages into bookings in the database, and also
 * provides database access, identity lookup and notification emails for the service. The
 * constructor opens the connection from settings, then loads reference tables into in-memory lists
 * once. The parsing methods resolve every location, vehicle, port, supplier and account against
 * these cached lists rather than querying again. WriteGarrilinReceiveData dispatches by model
 * type: a reservation is parsed into a BookingModel, flattened into delimited strings and passed
 * to a stored procedure that inserts or updates; a cancellation finds the existing booking and
 * marks it cancelled. Each database method either joins the caller's transaction or opens, commits
 * and rolls back its own.
 */
namespace JalneNia.DataInterfaceServer.DataProvider
{
  using SLib;
  using SLib.Logger;
  using SLib.TDData.Core;
  using SLib.TDData.MSSQL;
  using System;
  using System.Collections.Generic;
  using System.Data;
  using System.Linq;
  using System.Text;
  using JalneNia.CommonClasses;
  using JalneNia.DataInterfaceServer.Authorization;
  using JalneNia.DataInterfaceServer.Models;
  using JalneNia.MessageClasses;

  /// <summary>
  /// Builds on TDDBCore, which supplies DataProvider, the connection properties set in the
  /// constructor, and the AddParameter, DbGetList and ExecuteTDCommand helpers used throughout. The
  /// reference lists cached in each instance reflect the database only as it was when that instance
  /// was constructed.
  /// </summary>
  public class DataBaseAccess : TDDBCore
  {
    /// <summary>
    /// One logger for the class, keyed by the declaring type. It is static, so all instances share
    /// it.
    /// </summary>
    private static readonly ILogWrapper m_Log =
    LogWrapperManager.GetLogWrapper(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Role given to DBRole whenever the settings leave DBRole null, empty or whitespace.
    /// </summary>
    public const string DefaultRole = "DEFAULTUSER";

    public int TimeShift { get; protected set; }
    public long UserId { get; protected set; }
    public string UserName { get; protected set; }
    public long? PersonnelId { get; protected set; }

    private int m_MaxNumberOfJobsPerPackage = 10;
    public int MaxNumberOfJobsPerPackage
    {
      get { return m_MaxNumberOfJobsPerPackage; }
      set { m_MaxNumberOfJobsPerPackage = value; }
    }

    /// <summary>
    /// Order matters here: every connection property must be assigned and InitConnection called
    /// before ReadMaintenanceTables queries the database. User, password, host and name are
    /// mandatory and each throws a plain Exception when null or empty. The ID, port, pool and
    /// timeout values are copied without checks.
    /// </summary>
    public DataBaseAccess(IDBSettings settings) : base(settings.DatabaseProvider)
    {
      #region Init database connection

      if (String.IsNullOrEmpty(settings.DatabaseUser)) throw new Exception("Database user isn't set up");
      if (String.IsNullOrEmpty(settings.DatabasePassword)) throw new Exception("Database password isn't set up");
      if (String.IsNullOrEmpty(settings.DatabaseHost)) throw new Exception("Database host isn't set up");
      if (String.IsNullOrEmpty(settings.DatabaseName)) throw new Exception("Database name isn't set up");

      DBUser = settings.DatabaseUser;
      DBPassword = settings.DatabasePassword;
      DBHost = settings.DatabaseHost;
      DBId = settings.DatabaseID;
      DBName = settings.DatabaseName;
      DBPort = settings.DatabasePort;
      DBRole = String.IsNullOrWhiteSpace(settings.DBRole) ? DefaultRole : settings.DBRole;
      HandledExceptions = settings.HandledExceptions;
      Pooling = settings.Pooling;
      MinPoolSize = settings.MinPoolSize;
      MaxPoolSize = settings.MaxPoolSize;
      IncrPoolSize = settings.IncrPoolSize;
      DecrPoolSize = settings.DecrPoolSize;
      CommandTimeout = settings.CommandTimeout;
      ConnectionLifetime = settings.ConnectionLifetime;
      ConnectionTimeout = settings.ConnectionTimeout;
      InitConnection();

      #endregion

      // Any error while loading reference data is rethrown, so construction fails rather than
      // yielding an instance whose lookup lists are unloaded.
      ReadMaintenanceTables();
    }

    #region DB access members

    /// <summary>
    /// Used by the own-transaction pattern below: a method given a null transaction opens one here
    /// and then must commit or roll it back itself.
    /// </summary>
    public ITDTransaction BeginTransaction(bool isReadOnly = true)
    {
      return DataProvider.BeginTransaction();
    }

    /// <summary>
    /// The CreateCommand overloads only forward to DataProvider. In the two-string forms the first
    /// string is a database object name and the second an output field list; callers here pass
    /// procedure names with an empty field list, except GetIdentityUser, which names its columns.
    /// </summary>
    public ITDCommand CreateCommand(string cmdText)
    {
      return DataProvider.CreateCommand(cmdText);
    }

    public ITDCommand CreateCommand(string cmdText, ITDTransaction transaction)
    {
      return DataProvider.CreateCommand(cmdText, transaction);
    }

    public ITDCommand CreateCommand(string dbObjectName, string dbOutputFields)
    {
      return DataProvider.CreateCommand(dbObjectName, dbOutputFields);
    }

    public ITDCommand CreateCommand(string dbObjectName, string dbOutputFields, IDbConnection connection)
    {
      return DataProvider.CreateCommand(dbObjectName, dbOutputFields, connection);
    }

    public ITDCommand CreateCommand(string dbObjectName, string dbOutputFields, IDbConnection connection, IDbTransaction transaction)
    {
      return DataProvider.CreateCommand(dbObjectName, dbOutputFields, connection, transaction);
    }

    public ITDCommand CreateCommand(string dbObjectName, string dbOutputFields, ITDTransaction transaction)
    {
      return DataProvider.CreateCommand(dbObjectName, dbOutputFields, transaction);
    }

    /// <summary>
    /// Returns an empty string for null or DBNull and the value itself for a plain string. Any
    /// other type is read through reflection on a property called Value, so a type without that
    /// property makes GetProperty return null and the call throws.
    /// </summary>
    protected string DBConvertClobValueToString(object value)
    {
      return value == null || value == DBNull.Value
          ? String.Empty
          : (value as string ?? (string)value.GetType().GetProperty("Value").GetValue(value, null));
    }

    /// <summary>
    /// Looks up the numeric id for the login in Settings.Instance.APIUser through the UserId_S
    /// procedure. ReadMaintenanceTables uses the result as PersonnelId.
    /// </summary>
    public long GetPersonnelId(ITDTransaction tdTransaction)
    {
      ITDCommand tdCommand = null;
      // If a transaction is passed, this method neither commits nor rolls back; those steps belong
      // to the caller. With null it owns the transaction it opens.
      ITDTransaction currentTransaction = tdTransaction ?? DataProvider.BeginTransaction();
      try
      {
        tdCommand = DataProvider.CreateCommand("UserId_S", String.Empty, currentTransaction);
        AddParameterWithValue(tdCommand, "@P_LOGIN", DBType.String, Settings.Instance.APIUser);
        object id = tdCommand.ExecuteScalar();
        if (tdTransaction == null) currentTransaction.Commit();

        // Convert.ToInt64 turns a null scalar (no row returned) into 0, while a DBNull value
        // throws InvalidCastException, which the catch below logs and rethrows.
        return Convert.ToInt64(id);
      }
      catch (Exception ex)
      {
        if (tdTransaction == null) currentTransaction.Rollback();
        DBManager.LogCommandError("GetPersonnelId", ex, tdCommand, m_Log);
        throw;
      }
      finally
      {
        tdCommand?.Dispose();
      }
    }

    /// <summary>
    /// Same ownership pattern as GetPersonnelId: it runs P_API_S_TechBranch for the technician id
    /// and converts the scalar the same way, so no row gives 0.
    /// </summary>
    public long GetBranchId(long refTechnician, ITDTransaction tdTransaction)
    {
      ITDCommand tdCommand = null;
      ITDTransaction currentTransaction = tdTransaction ?? DataProvider.BeginTransaction();
      try
      {
        tdCommand = DataProvider.CreateCommand("P_API_S_TechBranch", String.Empty, currentTransaction);
        AddParameterWithValue(tdCommand, "@P_REFTECHNICIAN", DBType.Int64, refTechnician);
        object id = tdCommand.ExecuteScalar();
        if (tdTransaction == null) currentTransaction.Commit();
        return Convert.ToInt64(id);
      }
      catch (Exception ex)
      {
        if (tdTransaction == null) currentTransaction.Rollback();
        DBManager.LogCommandError("GetBranchId", ex, tdCommand, m_Log);
        throw;
      }
      finally
      {
        tdCommand?.Dispose();
      }
    }
    #endregion

    #region --- GARRILIN API ---

    /// <summary>
    /// Returns true or throws; it never returns false. It checks, in order, that the message, its
    /// CancelledTrip and the reservation number exist, because GarrilinCancelBooking dereferences
    /// all three without checks.
    /// </summary>
    private bool ParseGarrilinReceiveCancellationModel_V1_0(GarrilinReceiveCancellationModel_V1_0 cancellation)
    {
      // Validate necessary fields
      if (cancellation == null)
      {
        throw new Exception("Cancellation has no data");
      }
      if (cancellation.CancelledTrip == null)
      {
        throw new Exception("Cancellation has no trip details");
      }
      if (String.IsNullOrEmpty(cancellation.CancelledTrip.ReservationNumber))
      {
        throw new Exception("Cancellation has no reservation number");
      }

      return true;
    }

    private BookingModel ParseGarrilinReceiveReservationModel_V1_0(GarrilinReceiveReservationModel_V1_0 item)
    {
      return ParseGarrilinTrip_V1_0(item.Trip);
    }

    /// <summary>
    /// Builds an unsaved BookingModel from one trip. Order matters: stops must be built before the
    /// port lookups below, because those read StartPoint and EndPoint. Every lookup uses the cached
    /// lists, so no database call happens here.
    /// </summary>
    private BookingModel ParseGarrilinTrip_V1_0(Trip_V1_0 item)
    {
      BookingModel result = new BookingModel();

      // Client Reference
      result.ClientReferenceNo = item.ReservationNumber;
      result.FirstPassengerFirstName = item.PassengerDetails?.FirstName;
      result.FirstPassengerLastName = item.PassengerDetails?.LastName;
      result.BookingPaxEmail = item.PassengerDetails?.EmailAddress;
      result.ContactRequester = item.BookedBy;
      result.ContactRequesterPhone = item.BookedByPhone;
      result.NoOfBags = item.BagsCount;
      // These three builders produce free-text blocks through BuildInstructionString, each a
      // series of header/value lines with blank lines between them.
      result.AdminInstructions = GetGarrilinAdminInstructions_V1_0(item);
      result.ClientInstructions = GetGarrilinClientInstructions_V1_0(item);
      result.ChauffeurInstructions = GetGarrilinChauffeurInstructions_V1_0(item);

      // Passenger Details
      int noPax;
      // noPax is the sender's PassengerCount when positive, otherwise the number of distinct names
      // kept. This throws when PassengerDetails is null.
      result.BookingPassengerList = GetGarrilinPassengerNames_V1_0(item.PassengerDetails, out noPax);
      result.NoOfPax = noPax;

      // Stop Details
      GetGarrilinStops_V1_0(item, result);

      // Other values (some are dependant on Stop Details)
      result.RefClient = GetGarrilinRefClient_V1_0(item);
      // Null when the vehicle type is null or has no active, mappable Vehicle mapping;
      // GetGarrilinRefSupplier_V1_0 later treats null as -1.
      result.RefVehicleTypeRequest = GetGarrilinVehicleTypeMapping_V1_0(item);
      // Placeholder values. GarrilinSaveBooking overwrites BookingNumber with the number returned
      // by the procedure, and it always sends booking type 1 regardless of RefBookingType.
      result.BookingNumber = "NEW BOOKING";
      result.RefBookingType = 1;
      result.RefBookingStatus = 1;
      // The port is chosen in this order: the active port of the pickup's active facility; then
      // the same for the drop-off; then the Port mapping of the pickup's state. Example: a pickup
      // at a street address with no facility and a drop-off at an airport facility takes the
      // airport's port.
      Port port = null;
      if (result.StartPoint?.RefFacility != null)
      {
        var facilityList = _FacilityList.Where(x => x.Id == result.StartPoint.RefFacility && x.IsActive);
        if (facilityList.Count() > 0)
        {
          var portList = _PortList.Where(x => x.Id == facilityList.First().RefPort && x.IsActive);
          port = portList.FirstOrDefault();
        }
      }
      if (port == null && result.EndPoint?.RefFacility != null)
      {
        var facilityList = _FacilityList.Where(x => x.Id == result.EndPoint.RefFacility && x.IsActive);
        if (facilityList.Count() > 0)
        {
          var portList = _PortList.Where(x => x.Id == facilityList.First().RefPort && x.IsActive);
          port = portList.FirstOrDefault();
        }
      }

      // A pickup time is mandatory, because BookingDate and @P_PickUpTime are both derived from
      // it. A trip whose pickup resolved to no point also fails here.
      if (result.StartPoint?.ETA == null)
      {
        throw new Exception("Trip has no pickup details");
      }

      // Last resort: map the pickup suburb's state id to a port. If this also finds nothing,
      // RefPort stays null and no supplier is chosen.
      if (port == null)
      {
        long? refPort = GetGarrilinPortMapping_V1_0(result.StartPoint.SuburbRefState);
        port = _PortList.Where(x => x.Id == refPort && x.IsActive).FirstOrDefault();
      }

      result.RefPort = port?.Id;
      result.RefSupplier = GetGarrilinRefSupplier_V1_0(port, result.RefVehicleTypeRequest);
      // Keeps only the calendar date; the time of day is sent separately as the pickup time.
      result.BookingDate = result.StartPoint.ETA.Value.Date;

      return result;
    }

    /// <summary>
    /// Fallback order: a positive PassengerCount, then the number of names in the list, then 1,
    /// which also applies when PassengerDetails is null.
    /// </summary>
    private int GetGarrilinNoOfPax_V1_0(Trip_V1_0 item)
    {
      if (item.PassengerDetails != null)
      {
        if (item.PassengerDetails.PassengerCount > 0)
        {
          return item.PassengerDetails.PassengerCount;
        }
        else if (item.PassengerDetails.PassengerNames != null)
        {
          return item.PassengerDetails.PassengerNames.Count;
        }
      }
      return 1;
    }

    /// <summary>
    /// The numeric values are compared directly with Mapping.RefMappingType, so they must match the
    /// ids stored in the mapping table.
    /// </summary>
    enum GarrilinMappingType
    {
      Vehicle = 4,
      Location = 5,
      Port = 6,
      Suburb = 7,
    }
    /// <summary>
    /// Returns the InternalRef of the first active mapping with this type and exact, case-sensitive
    /// ExternalRef whose DontMap flag is clear. It returns null when externalRef is null or nothing
    /// matches.
    /// </summary>
    private long? GetGarrilinMapping(GarrilinMappingType mappingType, string externalRef)
    {
      if (externalRef != null)
      {
        var mapping = _MappingList.Where(x => x.RefMappingType == (int)mappingType && x.ExternalRef == externalRef && !x.DontMap && x.IsActive);
        var result = mapping.FirstOrDefault();

        if (result != null)
          return result.InternalRef;
      }
      return null;
    }

    private long? GetGarrilinVehicleTypeMapping_V1_0(Trip_V1_0 item)
    {
      return GetGarrilinMapping(GarrilinMappingType.Vehicle, item.VehicleType);
    }

    private long? GetGarrilinPortMapping_V1_0(long? refState)
    {
      // The state id is matched as its decimal text, so mapping rows of type Port must store state
      // ids as their ExternalRef.
      return GetGarrilinMapping(GarrilinMappingType.Port, refState.ToString());
    }

    private Facility GetGarrilinFacilityMapping_V1_0(TransportationCenterDetails_V1_0 item)
    {
      // The external reference combines the centre code with DOM or INT, e.g. code ABC with
      // Domestic true looks up "ABC-DOM". The mapped id is then resolved against the facility list
      // without checking IsActive.
      long? refFacility = GetGarrilinMapping(GarrilinMappingType.Location, string.Format("{0}-{1}", item.TransportationCenterCode, item.Domestic ? "DOM" : "INT"));
      var facility = refFacility == null ? null : _FacilityList.Where(x => x.Id == refFacility).FirstOrDefault();
      return facility;
    }

    private long? GetGarrilinSuburbMapping_V1_0(string garrilinSuburb)
    {
      // Upper-cases the name first, so Suburb mappings must hold upper-case ExternalRef values to
      // match.
      return GetGarrilinMapping(GarrilinMappingType.Suburb, garrilinSuburb?.ToUpper());
    }

    /// <summary>
    /// Example: ServiceProvider "One" and AccountName "Two" give "ServiceProvider: One", a blank
    /// line, then "AccountName: Two" and another blank line. A null field still produces its header
    /// with the word null.
    /// </summary>
    private string GetGarrilinAdminInstructions_V1_0(Trip_V1_0 item)
    {
      string adminInstructions = string.Empty;

      adminInstructions += BuildInstructionString("ServiceProvider", item.ServiceProvider, 2, 0);
      adminInstructions += BuildInstructionString("AccountName", item.AccountName, 2, 0);

      if (item.EventRoadshow != null)
      {
        adminInstructions += BuildInstructionString("EventRoadshowCode", item.EventRoadshow.EventRoadshowCode, 1, 0);
        adminInstructions += BuildInstructionString("EventRoadshowName", item.EventRoadshow.EventRoadshowName, 2, 0);
      }

      adminInstructions += BuildInstructionString("PriceEstimate", item.PriceEstimate, 2, 0);

      if (item.SpecialInputs != null && item.SpecialInputs.Count > 0)
      {
        foreach (SpecialInput_V1_0 input in item.SpecialInputs)
        {
          // Each special input becomes a heading line followed by its Type, Label and Value lines
          // at indent level one, with a blank line after the Value.
          adminInstructions += BuildInstructionString(null, "SpecialInput:", 1, 0);
          adminInstructions += BuildInstructionString("- Type", input.Type, 1, 1);
          adminInstructions += BuildInstructionString("- Label", input.Label, 1, 1);
          adminInstructions += BuildInstructionString("- Value", input.Value, 2, 1);
        }
      }

      if (!string.IsNullOrWhiteSpace(item.MobileNumber))
      {
        // Ends with one line break when a phone number follows and two when it does not, so
        // Mobile2 and Phone2 sit on consecutive lines above a single blank line.
        adminInstructions += BuildInstructionString("Mobile2", item.MobileNumber, string.IsNullOrWhiteSpace(item.PhoneNumber) ? 2 : 1, 0);
      }
      if (!string.IsNullOrWhiteSpace(item.PhoneNumber))
      {
        adminInstructions += BuildInstructionString("Phone2", item.PhoneNumber, 2, 0);
      }

      // The same fixed private-aviation text also goes into the chauffeur instructions; only the
      // pickup's transportation centre is checked, not the drop-off's.
      if (item.PickupDetails?.TransportationCenterDetails != null && item.PickupDetails.TransportationCenterDetails.PrivateAviation)
      {
        adminInstructions += BuildInstructionString("Private Aviation", PRIVATE_AVIATION_INSTRUCTION, 2, 0);
      }

      return adminInstructions;
    }

    /// <summary>
    /// Lists each reservation preference as a heading plus indented Type and Value lines. With no
    /// preferences the result is an empty string.
    /// </summary>
    private string GetGarrilinClientInstructions_V1_0(Trip_V1_0 item)
    {
      string clientInstructions = string.Empty;

      if (item.ReservationPreferences != null && item.ReservationPreferences.Count > 0)
      {
        foreach (ReservationPreference_V1_0 input in item.ReservationPreferences)
        {
          clientInstructions += BuildInstructionString(null, "ReservationPreference:", 1, 0);
          clientInstructions += BuildInstructionString("- Type", input.Type, 1, 1);
          clientInstructions += BuildInstructionString("- Value", input.Value, 2, 1);
        }
      }

      return clientInstructions;
    }

    /// <summary>
    /// Collects the private-aviation note and the pickup and drop-off special instructions. The
    /// Drop block ends with a single line break because it is the last item.
    /// </summary>
    private string GetGarrilinChauffeurInstructions_V1_0(Trip_V1_0 item)
    {
      string chauffeurInstructions = string.Empty;

      if (item.PickupDetails?.TransportationCenterDetails != null && item.PickupDetails.TransportationCenterDetails.PrivateAviation)
      {
        chauffeurInstructions += BuildInstructionString("Private Aviation", PRIVATE_AVIATION_INSTRUCTION, 2, 0);
      }
      if (item.PickupDetails != null && !string.IsNullOrWhiteSpace(item.PickupDetails.SpecialInstructions))
      {
        chauffeurInstructions += BuildInstructionString("Pickup", item.PickupDetails.SpecialInstructions, 2, 0);
      }
      if (item.DropoffDetails != null && !string.IsNullOrWhiteSpace(item.DropoffDetails.SpecialInstructions))
      {
        chauffeurInstructions += BuildInstructionString("Drop", item.DropoffDetails.SpecialInstructions, 1, 0);
      }

      return chauffeurInstructions;
    }

    /// <summary>
    /// Builds the passenger rows and the passenger count together. Rows get negative, decreasing
    /// local ids (-1, -2, …) so they stay distinct before the database assigns real ids.
    /// </summary>
    private TDList<BookingPassenger> GetGarrilinPassengerNames_V1_0(PassengerDetails_V1_0 passengerDetails, out int noPax)
    {
      TDList<BookingPassenger> result = new TDList<BookingPassenger>();

      if (passengerDetails == null)
      {
        throw new Exception("No passenger details");
      }

      int lastLocalId = -1;
      bool first = true;
      if (passengerDetails.PassengerNames != null)
      {
        foreach (PassengerNames_V1_0 passengerName in passengerDetails.PassengerNames)
        {
          // Drops repeated names, comparing first and last name case-insensitively. Example: "Ann
          // Lee" followed by "ANN LEE" keeps only the first entry.
          if (result.Count(x => x.PassengerFirstName.Equals(passengerName.FirstName, StringComparison.OrdinalIgnoreCase)
            && x.PassengerLastName.Equals(passengerName.LastName, StringComparison.OrdinalIgnoreCase)) == 0)
          {
            // Only the first name in the input carries the mobile number and email; every later
            // passenger gets empty strings for both.
            result.Add(new BookingPassenger
            {
              Id = lastLocalId--,
              PassengerFirstName = passengerName.FirstName,
              PassengerLastName = passengerName.LastName,
              PassengerPhoneNo = first && !string.IsNullOrWhiteSpace(passengerDetails.MobileNumber) ? passengerDetails.MobileNumber : string.Empty,
              PassengerEmail = first && !string.IsNullOrWhiteSpace(passengerDetails.EmailAddress) ? passengerDetails.EmailAddress : string.Empty,
            });
          }
          // The flag is cleared after the first iteration. The first name is always kept because
          // the list is empty at that point, so the contact details land on it.
          first = false;
        }
      }

      if (passengerDetails.PassengerCount > 0)
      {
        noPax = passengerDetails.PassengerCount;
      }
      else
      {
        noPax = result.Count;
      }

      return result;
    }

    /// <summary>
    /// Appends booking points in order: pickup, intermediate stops, then drop-off, and for an "as
    /// directed" trip a final generated drop-off. Local ids count down from -1.
    /// </summary>
    private void GetGarrilinStops_V1_0(Trip_V1_0 item, BookingModel result)
    {
      long? lastLocalId = -1;
      int? lastStop = 1;

      // Compared case-insensitively against the exact text "multi-stop/as directed"; any other or
      // null trip type is a normal trip.
      result.AsDirected = item.TripType != null && item.TripType.Equals("multi-stop/as directed", StringComparison.OrdinalIgnoreCase);

      // Pickup details
      if (item.PickupDetails != null)
      {
        result.BookingPointList.Add(GetGarrilinStopDetails_V1_0(lastLocalId--, item.PickupDetails, BookingPointTypeEnum.Pickup));
      }

      // Stop details
      if (item.ReservationStops != null)
      {
        // Stops are sorted by StopSequence and given leg numbers 1, 2, 3 … unless
        // GetGarrilinStopDetails_V1_0 replaces them with the stop's own StopSequence.
        foreach (ReservationStop_V1_0 reservationStop in item.ReservationStops.OrderBy(x => x.StopSequence))
        {
          result.BookingPointList.Add(GetGarrilinStopDetails_V1_0(lastLocalId--, reservationStop, BookingPointTypeEnum.Stop, lastStop++));
        }
      }

      // Drop details
      if (item.DropoffDetails != null)
      {
        // For an as-directed trip the sender's drop-off becomes another numbered Stop, and the
        // real DropOff point is generated below. Otherwise it stays a DropOff with no leg number.
        result.BookingPointList.Add(
          GetGarrilinStopDetails_V1_0(lastLocalId--, item.DropoffDetails, result.AsDirected ? BookingPointTypeEnum.Stop : BookingPointTypeEnum.DropOff, result.AsDirected ? (int?)lastStop++ : null));
      }

      // Removes points for locations whose type was recognised but which carried no usable
      // details, so later code sees only resolved points.
      result.BookingPointList.RemoveAll(x => x == null);

      // As Directed
      if (result.AsDirected)
      {
        // Uses the state of the last remaining point. This throws if the point list is empty or
        // that state has no active suburb named "as directed".
        Suburb asDirectedSuburb = GetAsDirectedSuburb(result.BookingPointList.Last.SuburbRefState);
        if (asDirectedSuburb == null)
        {
          throw new Exception("No 'as directed' suburb set up for this state");
        }
        // The generated drop-off has no address, facility, time or leg. It carries the trip's
        // SpecialRequests as its instructions.
        result.BookingPointList.Add(new BookingPoint
        {
          Id = lastLocalId--,
          RefBookingPointType = (int)BookingPointTypeEnum.DropOff,
          Description = String.Empty,
          AddressDescription = String.Empty,
          AddressLine = String.Empty,
          RefFacility = null,
          RefSuburb = asDirectedSuburb?.Id,
          ETA = null,
          FlightNo = String.Empty,
          SpecialInstructions = item.SpecialRequests,
          SuburbDescription = String.Empty,
          LegNo = null,
          SuburbRefState = asDirectedSuburb?.RefState,
        });
      }
    }

    /// <summary>
    /// Chooses how to resolve one location from its LocationType, then copies the time, leg and
    /// location instructions onto the resulting point. It returns null when the matching details
    /// block is missing.
    /// </summary>
    private BookingPoint GetGarrilinStopDetails_V1_0(long? id, LocationDetails_V1_0 item, BookingPointTypeEnum bookingPointType, int? legNo = null)
    {
      BookingPoint result = null;

      // Matching is case-insensitive through ToLower. An unknown type throws, which rejects the
      // whole reservation.
      switch (item.LocationType.ToLower())
      {
        case "address":
        case "city/town":
        case "common area":
        case "hotel":
        case "office building":
        case "passengeraddress":
        case "restaurant":
        case "theatre":
          if (item.AddressDetails != null)
          {
            result = GetGarrilinAddressDetails_V1_0(item.AddressDetails, bookingPointType);
          }
          break;
        case "airport":
        case "rail":
        case "port":
          // Transportation-centre details take priority for airports, rail and ports. An address
          // block is used only when centre details are absent.
          if (item.TransportationCenterDetails != null)
          {
            result = GetGarrilinTransportationCenterDetails_V1_0(item.TransportationCenterDetails, bookingPointType);
          }
          else if (item.AddressDetails != null)
          {
            result = GetGarrilinAddressDetails_V1_0(item.AddressDetails, bookingPointType);
          }
          break;
        default:
          throw new Exception(string.Format("Illegal location type: [{0}]", item.LocationType));
      }

      if (result != null)
      {
        result.Id = id;
        // Transportation points already carry the carrier time, so StopTime only fills points
        // still without an ETA, such as addresses.
        if (!result.ETA.HasValue)
        {
          result.ETA = item.StopTime;
        }

        // The location's own StopSequence overrides the leg number passed in by the caller.
        if (item.StopSequence.HasValue)
        {
          result.LegNo = item.StopSequence;
        }
        else
          result.LegNo = legNo;

        if (!string.IsNullOrWhiteSpace(item.LocationInstructions))
        {
          // Location instructions are placed above the "Data from Garrilin API" block built by the
          // resolver, separated by a newline.
          result.SpecialInstructions = item.LocationInstructions + Environment.NewLine + result.SpecialInstructions;
        }
      }

      return result;
    }

    /// <summary>
    /// Resolves an address to a suburb, trying the steps below in order, and throws when none
    /// succeeds. The suburb, its state and any same-named facility then fill a new BookingPoint.
    /// </summary>
    private BookingPoint GetGarrilinAddressDetails_V1_0(AddressDetails_V1_0 item, BookingPointTypeEnum bookingPointType)
    {
      // Sometimes the zipcode contains the state - check it
      string zipCode = item.ZipCode == null ? null : ApiTools.GetNumbers(item.ZipCode);
      string stateString = item.StateCode;

      // Runs only when ApiTools.GetNumbers changed the zip code and no state code was sent. It
      // takes the first state whose code or description appears anywhere in the raw zip text,
      // ignoring case.
      if (zipCode != item.ZipCode && String.IsNullOrEmpty(stateString) && !String.IsNullOrEmpty(item.ZipCode))
      {
        foreach (State zipState in _StateList)
        {
          if (item.ZipCode.ToUpper().Contains(zipState.Code.ToUpper()) || item.ZipCode.ToUpper().Contains(zipState.Description.ToUpper()))
          {
            stateString = zipState.Code;
            break;
          }
        }
      }

      // Matches an active state by code or description, ignoring case. It stays null when no state
      // text is available.
      var state = _StateList.Where(x => !String.IsNullOrEmpty(stateString) && (x.Code.Equals(stateString, StringComparison.OrdinalIgnoreCase) || x.Description.Equals(stateString, StringComparison.OrdinalIgnoreCase)) && x.IsActive).FirstOrDefault();
      // First attempt: an active suburb named like the city that has a postcode, lies in the
      // resolved state (any state if none), and has the same postcode unless the zip is empty.
      var suburb = _SuburbList.Where(x => (state == null || (x.Id != null && x.RefState == state.Id)) && (!string.IsNullOrEmpty(x.PostCode) && (String.IsNullOrEmpty(zipCode) || x.PostCode.Equals(zipCode, StringComparison.OrdinalIgnoreCase))) && x.Description.Equals(item.City, StringComparison.OrdinalIgnoreCase) && x.IsActive).FirstOrDefault();
      if (suburb == null)
      {
        // Second attempt: a Suburb mapping of the upper-cased city name.
        long? refSuburbMapping = GetGarrilinSuburbMapping_V1_0(item.City);
        suburb = _SuburbList.Where(x => x.Id == refSuburbMapping).FirstOrDefault();
      }

      bool adjusted = false;
      // Try instead the addressLine2 and name as locality for IDT
      if (suburb == null)
      {
        // Third attempt: treat AddressLine2 as the suburb name under the same filters. Setting
        // adjusted keeps AddressLine2 out of AddressLine and uses it as the suburb description.
        suburb = _SuburbList
          .Where(x => (state == null || (x.Id != null && x.RefState == state.Id)) && (!string.IsNullOrEmpty(x.PostCode) && (String.IsNullOrEmpty(zipCode) || x.PostCode.Equals(zipCode, StringComparison.OrdinalIgnoreCase))) && x.Description.Equals(item.AddressLine2, StringComparison.OrdinalIgnoreCase) && x.IsActive).FirstOrDefault();
        if (suburb != null)
        {
          adjusted = true;
        }
      }

      // Try ports in case garrilin sends airports as a local suburb
      if (suburb == null && !string.IsNullOrEmpty(item.City) && _PortList.Count(x => x.Description.Equals(item.City, StringComparison.OrdinalIgnoreCase) && !String.IsNullOrEmpty(x.PostCode)) > 0)
      {
        // Fourth attempt, only when the city matches a port description that has a postcode:
        // accept a suburb only if exactly one has the same postcode, because several would be
        // ambiguous.
        List<Suburb> tempList = (_SuburbList.Where(x => x.PostCode == zipCode)).ToList();
        if (tempList.Count == 1)
        {
          suburb = tempList.FirstOrDefault();
        }
      }

      // The raw address is serialised into the message so the error email shows what could not be
      // mapped. A serialisation failure only replaces the payload text.
      if (suburb == null)
      {
        string jsonPayload = string.Empty;
        try
        {
          jsonPayload = Newtonsoft.Json.JsonConvert.SerializeObject(item, Newtonsoft.Json.Formatting.Indented);
        }
        catch (Exception ex2)
        {
          jsonPayload = string.Format("Unable to serialize AddressDetails_V1_0 json: {0}", ex2.Message);
        }
        throw new Exception(string.Format("Unable to map this address to a location - invalid suburb/postcode/state:{1}/{2}/{3}/{0}{4}", Environment.NewLine, item.City ?? "null", item.StateCode ?? "null", item.ZipCode ?? "null", jsonPayload));
      }

      // Optional facility match: an active facility whose description equals the address name,
      // ignoring case, within the chosen suburb.
      var facility = _FacilityList.Where(x => x.Description.Equals(item.Name, StringComparison.OrdinalIgnoreCase) && x.RefSuburb == suburb?.Id && x.IsActive).FirstOrDefault();

      string customInstructions = ApiTools.AppendLineNL("Data from Garrilin API:") +
        ApiTools.AppendLineNL(item?.Name) +
        ApiTools.AppendLineNL(item?.AddressLine1) +
        ApiTools.AppendLineNL(item?.AddressLine2) +
        ApiTools.AppendLineNL(item?.City + " " + item?.StateCode + " " + item?.ZipCode);

      // Example: AddressLine1 "1 Main St" with AddressLine2 "Level 2" and adjusted false gives
      // AddressLine "1 Main St Level 2". The state falls back to the looked-up state when the
      // suburb has none.
      BookingPoint result = new BookingPoint
      {
        RefBookingPointType = (int)bookingPointType,
        Description = String.Empty,
        AddressDescription = item.Name,
        AddressLine = String.Format("{0} {1}", item.AddressLine1, adjusted ? string.Empty : item.AddressLine2).Trim(),
        RefFacility = facility?.Id,
        RefSuburb = suburb?.Id,
        ETA = null,
        FlightNo = String.Empty,
        SpecialInstructions = customInstructions,
        LegNo = null,
        SuburbDescription = adjusted ? item.AddressLine2 : item.City,
        SuburbRefState = suburb?.RefState ?? state?.Id,
      };
      return result;
    }

    /// <summary>
    /// Resolves an airport, rail or port location to a facility, first through the flight table and
    /// then through a Location mapping. The facility's suburb becomes the point's suburb, and the
    /// method throws when none is found.
    /// </summary>
    private BookingPoint GetGarrilinTransportationCenterDetails_V1_0(TransportationCenterDetails_V1_0 item, BookingPointTypeEnum bookingPointType)
    {
      BookingPoint result = null;

      var port = _PortList.Where(x => x.Code == item.TransportationCenterCode && x.IsActive).FirstOrDefault();
      // Built only when both carrier code and number are present. Example: code "QF" and number
      // "123" give "QF123"; if either is missing the flight number is empty.
      string flightNo = string.IsNullOrEmpty(item.CarrierCode) || string.IsNullOrEmpty(item.CarrierNumber) ? string.Empty : string.Format("{0}{1}", item.CarrierCode, item.CarrierNumber).Trim();
      Facility facility = null;
      if (port != null && !string.IsNullOrEmpty(flightNo))
      {
        // Looks for an active flight with this number at the matched port, ignoring case; the
        // flight's facility is then taken without an IsActive check.
        Flight flight = _FlightList.Where(x => x.RefPort == port.Id && x.FlightNo.Equals(flightNo, StringComparison.OrdinalIgnoreCase) && x.IsActive).FirstOrDefault();
        facility = flight?.RefFacility == null ? null : _FacilityList.Where(x => x.Id == flight.RefFacility).FirstOrDefault();
      }

      if (facility == null)
      {
        // Fallback used when no port, flight number or flight facility matched: the
        // code-plus-DOM/INT mapping.
        facility = GetGarrilinFacilityMapping_V1_0(item);
      }

      var suburb = facility != null ? _SuburbList.Where(x => x.Id == facility.RefSuburb).FirstOrDefault() : null;

      // Used only when the suburb carries no state. The lookup is attempted even if the state code
      // is null.
      var state = _StateList.Where(x => (x.Code.Equals(item.StateCode, StringComparison.OrdinalIgnoreCase) || x.Description.Equals(item.StateCode, StringComparison.OrdinalIgnoreCase)) && x.IsActive).FirstOrDefault();
      if (suburb == null)
      {
        string jsonPayload = string.Empty;
        try
        {
          jsonPayload = Newtonsoft.Json.JsonConvert.SerializeObject(item, Newtonsoft.Json.Formatting.Indented);
        }
        catch (Exception ex2)
        {
          jsonPayload = string.Format("Unable to serialize TransportationCenterDetails_V1_0 json: {0}", ex2.Message);
        }
        throw new Exception(string.Format("Unable to map transportation centre to a location - invalid flight/locality:{1}-{2}/{3}-{4}{0}{5}{0}", Environment.NewLine, item.CarrierCode ?? "null", item.CarrierNumber, item.TransportationCenterCode ?? "null", item.Domestic ? "DOM" : "INT", jsonPayload));
      }

      string customInstructions = ApiTools.AppendLineNL("Data from Garrilin API:") +
        ApiTools.AppendLineNL(item?.TransportationCenterName + " " + item?.TransportationCenterCode) +
        ApiTools.AppendLineNL(item?.CarrierName + " " + item?.CarrierCode + item?.CarrierNumber) +
        ApiTools.AppendLineNL(item.Domestic ? "Domestic" : "International") +
        ApiTools.AppendLineNL(item.PrivateAviation ? "Private Aviation" : "") +
        ApiTools.AppendLineNL(item?.StateCode);

      // Uses the carrier time as the ETA, so GetGarrilinStopDetails_V1_0 does not replace it with
      // StopTime. The address line is the centre name and code, trimmed.
      result = new BookingPoint
      {
        RefBookingPointType = (int)bookingPointType,
        Description = String.Empty,
        AddressDescription = String.Empty,
        AddressLine = String.Format("{0} {1}", item.TransportationCenterName, item.TransportationCenterCode).Trim(),
        RefFacility = facility?.Id,
        RefSuburb = suburb?.Id,
        ETA = item.CarrierTime,
        FlightNo = flightNo,
        SpecialInstructions = customInstructions,
        LegNo = null,
        SuburbDescription = suburb?.Description,
        SuburbRefState = suburb?.RefState ?? state.Id,
      };
      return result;
    }

    /// <summary>
    /// Requires a payment type and throws when it is null. The account is chosen by reservation
    /// source alone: the UK account when IsUKBooking matches, otherwise USA.
    /// </summary>
    private long? GetGarrilinRefClient_V1_0(Trip_V1_0 item)
    {
      if (item.PaymentType != null)
      {
        switch (item.PaymentType.ToLower())
        {
          case "account":
          default:
            break;
        }

        bool ukBooking = IsUKBooking(item);
        return ukBooking ? _GarrilinAccountDict[GarrilinAccountType.UK] : _GarrilinAccountDict[GarrilinAccountType.USA];
      }
      else
      {
        throw new Exception("Invalid Payment Type. Please specify 'Account' or 'Passenger Credit Card'.");
      }
    }

    /// <summary>
    /// Returns a supplier only when exactly one candidate qualifies; none or several give null and
    /// leave the choice open. A missing port or a port with EtgFlag set also gives null.
    /// </summary>
    private long? GetGarrilinRefSupplier_V1_0(Port port, long? refVehicleType)
    {
      if (port == null || port.EtgFlag)
      {
        return null;
      }
      // An unmapped vehicle type is searched as "~-1~"; suppliers list vehicle types as
      // tilde-delimited ids, so type 5 matches "~5~" in that field.
      refVehicleType = refVehicleType ?? -1;
      List<Supplier> sList = new List<Supplier>();
      // Ports with RefCountry 1 draw candidates from suppliers attached to that port; any other
      // country draws from suppliers flagged international.
      if (port.RefCountry == 1)
      {
        sList = _SupplierList.Where(s => s.RefPort == port.Id && !String.IsNullOrEmpty(s.VehicleTypeDelimitedIDs) && s.VehicleTypeDelimitedIDs.Contains("~" + refVehicleType + "~")).ToList();
      }
      else
      {
        sList = _SupplierList.Where(s => s.IsInternational && !String.IsNullOrEmpty(s.VehicleTypeDelimitedIDs) && s.VehicleTypeDelimitedIDs.Contains("~" + refVehicleType + "~")).ToList();
      }
      return sList?.Count == 1 ? sList.FirstOrDefault().Id : null;
    }

    /// <summary>
    /// Case-insensitive comparison of the trip's ReservationSource with the configured UK
    /// identifier. A null ReservationSource throws here.
    /// </summary>
    private bool IsUKBooking(Trip_V1_0 item)
    {
      return item.ReservationSource.Equals(Settings.Instance.UKIdentifier, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Applies CSV quoting: a value containing a comma, quote, CR or LF is wrapped in quotes with
    /// inner quotes doubled. Example: say "hi" becomes "say ""hi""", while plain text is returned
    /// unchanged.
    /// </summary>
    private static string StringToCSV(string str)
    {
      bool mustQuote = (str.Contains(",") || str.Contains("\"") || str.Contains("\r") || str.Contains("\n"));
      if (mustQuote)
      {
        StringBuilder sb = new StringBuilder();
        sb.Append("\"");
        foreach (char nextChar in str) {
          sb.Append(nextChar);
          if (nextChar == '"')
            sb.Append("\"");
        }
        sb.Append("\"");
        return sb.ToString();
      }

      return str;
    }

    #endregion

    /// <summary>
    /// Loads the identity row for a login code in its own transaction and returns null when no row
    /// comes back. Id defaults to -1 and UpdateDate to DateTime.MinValue when those columns are
    /// null.
    /// </summary>
    public IdentityUser GetIdentityUser(string userName)
    {
      ITDCommand tdCommand = null;
      ITDTransaction tdTransaction = BeginTransaction();
      try
      {
        tdCommand = CreateCommand("P_API_S_Identity", "Id, Code, Pswd, RefBranch, RefDepot, RefVehicle, RefTechnicianSkillStep, Name, Surname, UpdateDate", tdTransaction);
        AddParameterWithValue(tdCommand, "P_Code", DBType.String, userName);

        IdentityUser user = null;
        using (IDataReader reader = tdCommand.ExecuteReader())
        {
          // Only the first row is read; any further rows for the same code are ignored.
          if (reader.Read())
              user = new IdentityUser
              {
                  Id = DBGetInt64(reader, "Id", -1),
                  Code = DBGetString(reader, "Code"),
                  Password = DBGetString(reader, "Pswd"),
                  RefBranch = DBGetInt64N(reader, "RefBranch"),
                  RefDepot = DBGetInt64N(reader, "RefDepot"),
                  RefVehicle = DBGetInt64N(reader, "RefVehicle"),
                  RefTechnicianSkillStep = DBGetInt64N(reader, "RefTechnicianSkillStep"),
                  FirstName = DBGetString(reader, "Name"),
                  LastName = DBGetString(reader, "Surname"),
                  UpdateDate = DBGetDateTime(reader, "UpdateDate", DateTime.MinValue),
              };
        }
        tdTransaction.Commit();
        return user;
      }
      catch (Exception ex)
      {
        tdTransaction.Rollback();
        DBManager.LogCommandError("GetIdentityUser", ex, tdCommand, m_Log);
        throw;
      }
      finally
      {
        tdCommand?.Dispose();
      }
    }

    #region MessageAPI

    /// <summary>
    /// Rejects a bad key with AccessViolationException. It then runs GetSystemDate and discards the
    /// result, which checks that the database answers.
    /// </summary>
    public void ChannelValidation(string apiKey)
    {
      if (!ApiTools.ValidateAPIKey(apiKey))
        throw new System.AccessViolationException("Invalid API Key");

      GetSystemDate(null);
    }
    #endregion

    #region Email

    /// <summary>
    /// Copies the email parameters into the static TDSmptClient settings, which are shared by all
    /// code using that client. It throws if the port or SSL parameter is missing.
    /// </summary>
    public void InitTDSmtpClient()
    {
      SLib.TDSmptClient.SMTPHost = this.EmailSMTP;
      SLib.TDSmptClient.SMTPPort = this.EmailEnablePort;
      SLib.TDSmptClient.Login = this.EmailLogin;
      SLib.TDSmptClient.Password = this.EmailPassword;
      SLib.TDSmptClient.EnableSSL = this.EmailEnableSSL;
    }

    /// <summary>
    /// Sends to the serialise-error list regardless of the message content.
    /// </summary>
    public void SendSerializeErrorEmail(string ref1, string jsonPayload, string message, bool test)
    {
      SendErrorEmail(Settings.Instance.SerializeErrorEmailList, ref1, jsonPayload, message, test);
    }

    /// <summary>
    /// Messages that ApiTools.CheckIfUserError classifies as user errors go to the user list; all
    /// others go to the technical error list.
    /// </summary>
    public void SendErrorEmail(string ref1, string jsonPayload, string message, bool test)
    {
      if (ApiTools.CheckIfUserError(message))
      {
        SendErrorEmail(Settings.Instance.UserEmailList, ref1, jsonPayload, message, test);
      }
      else
      {
        SendErrorEmail(Settings.Instance.ErrorEmailList, ref1, jsonPayload, message, test);
      }
    }

    public void SendErrorEmail(string ref1, string jsonPayload, Exception exception, bool test)
    {
      SendErrorEmail(ref1, jsonPayload, exception.ToString(), test);
    }

    /// <summary>
    /// Sends nothing when the list is empty. Every failure, including SMTP setup and sending, is
    /// logged and swallowed, so reporting an error never raises another one.
    /// </summary>
    private void SendErrorEmail(string emails, string ref1, string jsonPayload, string message, bool test)
    {
      try
      {
        if (string.IsNullOrEmpty(emails))
        {
          return;
        }
        m_Log.Debug("Send fail email");

        InitTDSmtpClient();

        // The address list may be separated by semicolons, commas or spaces; empty pieces are
        // dropped. Example: "a;b, c" gives three recipients a, b and c.
        string[] supplierEmailAddress = emails.Split(new char[] { ';', ',', ' ' }).Where(x => !String.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToArray();
        string subject = string.Format("Garrilin Interface Error - GarrilinRef=[{0}]", ref1 ?? "unknown");
        // The message and payload sections are each added only when not null, each preceded by a
        // blank line and a heading.
        string body = string.Format("There was an error in the Garrilin Interface.{0}{1}",
          message == null ? string.Empty : string.Format("{0}{0}Error Message:{0}{1}", Environment.NewLine, message),
          jsonPayload == null ? string.Empty : string.Format("{0}{0}Payload from Garrilin:{0}{1}", Environment.NewLine, jsonPayload));

        // Test mode only prints the details to the console with the password masked; the email is
        // still sent afterwards.
        if (test)
        {
          Console.WriteLine("Email Details: Login={0} ValetEmail={1} Subject={2} Body={3} SMTPHost={4} Login={5} Pass={6} Port={7} EnableSSL={8}"
            , SLib.TDSmptClient.Login, supplierEmailAddress, subject, body
            , SLib.TDSmptClient.SMTPHost, SLib.TDSmptClient.Login, "********", SLib.TDSmptClient.SMTPPort, SLib.TDSmptClient.EnableSSL);
        }

        // The sender is the SMTP login shown as "Garrilin Interface". The recipient array is
        // passed twice to SendMail.
        SLib.TDSmptClient.SendMail(SLib.TDSmptClient.Login, "Garrilin Interface", supplierEmailAddress, String.Empty, subject,
            body, false, System.Text.Encoding.Default, null, false, true, supplierEmailAddress);
      }
      catch (Exception emailEx)
      {
        m_Log.Error("An error occurred emailing errors");
        m_Log.Error(emailEx);
      }
    }

    /// <summary>
    /// Selects the subject and body wording of a success email.
    /// </summary>
    private enum ReceiveReservationType
    {
      Created,
      Modified,
      Cancelled
    }
    /// <summary>
    /// Same delivery rules as the private SendErrorEmail: an empty list sends nothing, and failures
    /// are logged and swallowed. For cancellations ref2 is the client cancellation number;
    /// otherwise it is the booking number.
    /// </summary>
    private void SendSuccessEmail(string emails, string ref1, string ref2, long? equityId, string jsonPayload, ReceiveReservationType receiveReservationType, bool test)
    {
      try
      {
        if (string.IsNullOrEmpty(emails))
        {
          return;
        }
        m_Log.Debug("Send success email");

        InitTDSmtpClient();

        string emailBody = string.Empty;
        string[] supplierEmailAddress = emails.Split(new char[] { ';', ',', ' ' }).Where(x => !String.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToArray();
        string subject = string.Empty;
        string body = string.Empty;
        switch (receiveReservationType)
        {
          case ReceiveReservationType.Cancelled:
            subject = string.Format("Garrilin Interface Success - Cancelled Booking: GarrilinRef=[{0}] GarrilinCancelNo=[{1}] EquityId=[{2}]", ref1, ref2, equityId);
            body = String.Format("This booking was cancelled by the Garrilin Interface.");
            break;
          case ReceiveReservationType.Created:
            subject = string.Format("Garrilin Interface Success - New Booking: GarrilinRef=[{0}] EquityRef=[{1}] EquityId=[{2}]", ref1, ref2, equityId);
            body = string.Format("This booking was created by the Garrilin Interface.");
            break;
          case ReceiveReservationType.Modified:
            subject = string.Format("Garrilin Interface Success - Modified Booking: GarrilinRef=[{0}] EquityRef=[{1}] EquityId=[{2}]", ref1, ref2, equityId);
            body = String.Format("This booking was modified by the Garrilin Interface.");
            break;
        }
        // The serialised request is appended after a blank line so recipients can see exactly what
        // was received.
        body += jsonPayload == null ? string.Empty : string.Format("{0}{0}Payload from Garrilin:{0}{1}", Environment.NewLine, jsonPayload);

        if (test)
        {
          Console.WriteLine("Email Details: Login={0} ValetEmail={1} Subject={2} Body={3} SMTPHost={4} Login={5} Pass={6} Port={7} EnableSSL={8}"
            , SLib.TDSmptClient.Login, supplierEmailAddress, subject, body
            , SLib.TDSmptClient.SMTPHost, SLib.TDSmptClient.Login, "********", SLib.TDSmptClient.SMTPPort, SLib.TDSmptClient.EnableSSL);
        }

        SLib.TDSmptClient.SendMail(SLib.TDSmptClient.Login, "Garrilin Interface", supplierEmailAddress, String.Empty, subject,
            body, false, System.Text.Encoding.Default, null, false, true, supplierEmailAddress);
      }
      catch (Exception ex)
      {
        m_Log.Error("An error occurred emailing errors");
        m_Log.Error(ex);
      }
    }
    #endregion

    #region Parameters
    /// <summary>
    /// The email parameters load lazily from _ParametersList on first read and are then cached. A
    /// missing string parameter stays null and is searched again on each read.
    /// </summary>
    private string _EmailLogin = null;
    public string EmailLogin
    {
      get
      {
        if (_EmailLogin == null)
        {
          var param = _ParametersList.Where(x => x.Name.Equals("BOOKING.EMAILSUPPLIERLOGIN", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
          if (param != null)
          {
            _EmailLogin = param.Value;
          }
        }
        return _EmailLogin;
      }
    }

    private string _EmailPassword = null;
    public string EmailPassword
    {
      get
      {
        if (_EmailPassword == null)
        {
          var param = _ParametersList.Where(x => x.Name.Equals("BOOKING.EMAILSUPPLIERPASSWORD", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
          if (param != null)
          {
            _EmailPassword = param.Value;
          }
        }
        return _EmailPassword;
      }
    }

    private string _EmailSMTP = null;
    public string EmailSMTP
    {
      get
      {
        if (_EmailSMTP == null)
        {
          var param = _ParametersList.Where(x => x.Name.Equals("BOOKING.EMAILSUPPLIERSMTP", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
          if (param != null)
          {
            _EmailSMTP = param.Value;
          }
        }
        return _EmailSMTP;
      }
    }

    private int? _EmailEnablePort = null;
    /// <summary>
    /// Requires BOOKING.EMAILSUPPLIERPORT to exist and parse as an int; otherwise int.Parse or
    /// reading Value on the empty nullable throws.
    /// </summary>
    public int EmailEnablePort
    {
      get
      {
        if (!_EmailEnablePort.HasValue)
        {
          var param = _ParametersList.Where(x => x.Name.Equals("BOOKING.EMAILSUPPLIERPORT", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
          if (param != null)
          {
            _EmailEnablePort = int.Parse(param.Value);
          }
        }
        return _EmailEnablePort.Value;
      }
    }

    private bool? _EmailEnableSSL = null;
    /// <summary>
    /// Same rule as the port: the parameter must exist and parse as true or false.
    /// </summary>
    public bool EmailEnableSSL
    {
      get
      {
        if (!_EmailEnableSSL.HasValue)
        {
          var param = _ParametersList.Where(x => x.Name.Equals("BOOKING.EMAILSUPPLIERUSESSL", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
          if (param != null)
          {
            _EmailEnableSSL = bool.Parse(param.Value);
          }
        }
        return _EmailEnableSSL.Value;
      }
    }
    #endregion

    #region Maintenance


    /// <summary>
    /// Reference data loaded once per instance by ReadMaintenanceTables. All parsing and lookups
    /// read these lists and never reload them.
    /// </summary>
    private List<Parameters> _ParametersList = null;
    private List<Mapping> _MappingList = null;
    private List<VehicleType> _VehicleTypeList = null;
    private List<BookingStatus> _BookingStatusList = null;
    private List<Suburb> _SuburbList = null;
    private List<State> _StateList = null;
    private List<Facility> _FacilityList = null;
    private List<Flight> _FlightList = null;
    private List<Port> _PortList = null;
    private List<Supplier> _SupplierList = null;
    /// <summary>
    /// Maps each GarrilinAccountType to its client account id. Booking searches iterate this map,
    /// and GetGarrilinRefClient_V1_0 reads it.
    /// </summary>
    private Dictionary<GarrilinAccountType, long> _GarrilinAccountDict = null;

    /// <summary>
    /// Loads each list that is still null, all in one transaction. Only lists still null are
    /// loaded, so calling it again reloads nothing that is already present.
    /// </summary>
    private void ReadMaintenanceTables(ITDTransaction tdTransaction = null)
    {
      ITDTransaction currentTransaction = tdTransaction ?? BeginTransaction();
      try
      {
        if (!PersonnelId.HasValue) PersonnelId = GetPersonnelId(currentTransaction);
        if (_ParametersList == null) _ParametersList = ReadParametersList(currentTransaction);
        if (_VehicleTypeList == null) _VehicleTypeList = ReadVehicleTypeList(currentTransaction);
        if (_BookingStatusList == null) _BookingStatusList = ReadBookingStatusList(currentTransaction);
        if (_SuburbList == null) _SuburbList = ReadSuburbList(currentTransaction);
        if (_StateList == null) _StateList = ReadStateList(currentTransaction);
        if (_FacilityList == null) _FacilityList = ReadFacilityList(currentTransaction);
        if (_FlightList == null) _FlightList = ReadFlightList(currentTransaction);
        if (_PortList == null) _PortList = ReadPortList(currentTransaction);
        if (_SupplierList == null) _SupplierList = ReadSupplierList(currentTransaction);
        if (_MappingList == null) _MappingList = ReadMappingList(currentTransaction);
        // Must come after the parameter list loads, because the account ids are read from
        // _ParametersList.
        if (_GarrilinAccountDict == null) _GarrilinAccountDict = ReadGarrilinAccountDict(currentTransaction);

        if (tdTransaction == null) currentTransaction.Commit();
      }
      catch (System.Exception ex)
      {
        if (tdTransaction == null) currentTransaction.Rollback();
        m_Log.Error(ex);
        throw;
      }
    }

    /// <summary>
    /// The Read methods below share one pattern: call the full-select procedure with null for each
    /// filter parameter, map the rows with DbGetList, and commit or roll back only a transaction
    /// they opened.
    /// </summary>
    private List<Parameters> ReadParametersList(ITDTransaction tdTransaction = null)
    {
      ITDTransaction currentTransaction = tdTransaction ?? BeginTransaction();
      try
      {
        List<Parameters> result = new List<Parameters>();
        ExecuteTDCommand(CreateCommand("ParametersFull_S", String.Empty, currentTransaction), delegate (ITDCommand cmd)
        {
          AddParameterWithValue(cmd, "P_Id", null);
          result = DbGetList<Parameters>(cmd);
        });

        if (tdTransaction == null) currentTransaction.Commit();
        return result;
      }
      catch (Exception ex)
      {
        if (tdTransaction == null) currentTransaction.Rollback();
        m_Log.Error(ex);
        throw;
      }

    }

    private List<Mapping> ReadMappingList(ITDTransaction tdTransaction = null)
    {
      ITDTransaction currentTransaction = tdTransaction ?? BeginTransaction();
      try
      {
        List<Mapping> result = new List<Mapping>();
        ExecuteTDCommand(CreateCommand("MappingFull_S", String.Empty, currentTransaction), delegate (ITDCommand cmd)
        {
          AddParameterWithValue(cmd, "P_Id", null);
          result = DbGetList<Mapping>(cmd);
        });

        if (tdTransaction == null) currentTransaction.Commit();
        return result;
      }
      catch (Exception ex)
      {
        if (tdTransaction == null) currentTransaction.Rollback();
        m_Log.Error(ex);
        throw;
      }
    }

    private List<VehicleType> ReadVehicleTypeList(ITDTransaction tdTransaction = null)
    {
      ITDTransaction currentTransaction = tdTransaction ?? BeginTransaction();
      try
      {
        List<VehicleType> result = new List<VehicleType>();
        ExecuteTDCommand(CreateCommand("VehicleTypeFull_S", String.Empty, currentTransaction), delegate (ITDCommand cmd)
        {
          AddParameterWithValue(cmd, "P_Id", null);
          result = DbGetList<VehicleType>(cmd);
        });

        if (tdTransaction == null) currentTransaction.Commit();
        return result;
      }
      catch (Exception ex)
      {
        if (tdTransaction == null) currentTransaction.Rollback();
        m_Log.Error(ex);
        throw;
      }
    }

    private List<BookingStatus> ReadBookingStatusList(ITDTransaction tdTransaction = null)
    {
      ITDTransaction currentTransaction = tdTransaction ?? BeginTransaction();
      try
      {
        List<BookingStatus> result = new List<BookingStatus>();
        ExecuteTDCommand(CreateCommand("BookingStatusFull_S", String.Empty, currentTransaction), delegate (ITDCommand cmd)
        {
          AddParameterWithValue(cmd, "P_Id", null);
          result = DbGetList<BookingStatus>(cmd);
        });

        if (tdTransaction == null) currentTransaction.Commit();
        return result;
      }
      catch (Exception ex)
      {
        if (tdTransaction == null) currentTransaction.Rollback();
        m_Log.Error(ex);
        throw;
      }
    }

    private List<Suburb> ReadSuburbList(ITDTransaction tdTransaction = null)
    {
      ITDTransaction currentTransaction = tdTransaction ?? BeginTransaction();
      try
      {
        List<Suburb> result = new List<Suburb>();
        // The suburb procedure takes three filters (id, state and update date), all passed as
        // null.
        ExecuteTDCommand(CreateCommand("Suburb_S", String.Empty, currentTransaction), delegate (ITDCommand cmd)
        {
          AddParameterWithValue(cmd, "P_Id", null);
          AddParameterWithValue(cmd, "P_RefState", null);
          AddParameterWithValue(cmd, "P_UpdatedOn", null);
          result = DbGetList<Suburb>(cmd);
        });

        if (tdTransaction == null) currentTransaction.Commit();
        return result;
      }
      catch (Exception ex)
      {
        if (tdTransaction == null) currentTransaction.Rollback();
        m_Log.Error(ex);
        throw;
      }
    }

    /// <summary>
    /// Returns the first active suburb in the given state whose description is "as directed",
    /// ignoring case, or null when there is none.
    /// </summary>
    private Suburb GetAsDirectedSuburb(long? refState)
    {
      return _SuburbList
        .Where(x => x.RefState == refState && x.Description.Equals("as directed", StringComparison.OrdinalIgnoreCase) && x.IsActive)
        .FirstOrDefault();
    }

    private List<State> ReadStateList(ITDTransaction tdTransaction = null)
    {
      ITDTransaction currentTransaction = tdTransaction ?? BeginTransaction();
      try
      {
        List<State> result = new List<State>();
        ExecuteTDCommand(CreateCommand("StateFull_S", String.Empty, currentTransaction), delegate (ITDCommand cmd)
        {
          AddParameterWithValue(cmd, "P_Id", null);
          result = DbGetList<State>(cmd);
        });

        if (tdTransaction == null) currentTransaction.Commit();
        return result;
      }
      catch (Exception ex)
      {
        if (tdTransaction == null) currentTransaction.Rollback();
        m_Log.Error(ex);
        throw;
      }
    }

    private List<Facility> ReadFacilityList(ITDTransaction tdTransaction = null)
    {
      ITDTransaction currentTransaction = tdTransaction ?? BeginTransaction();
      try
      {
        List<Facility> result = new List<Facility>();
        ExecuteTDCommand(CreateCommand("FacilityFull_S", String.Empty, currentTransaction), delegate (ITDCommand cmd)
        {
          AddParameterWithValue(cmd, "P_Id", null);
          AddParameterWithValue(cmd, "P_UpdatedOn", null);
          result = DbGetList<Facility>(cmd);
        });

        if (tdTransaction == null) currentTransaction.Commit();
        return result;
      }
      catch (Exception ex)
      {
        if (tdTransaction == null) currentTransaction.Rollback();
        m_Log.Error(ex);
        throw;
      }
    }

    private List<Flight> ReadFlightList(ITDTransaction tdTransaction = null)
    {
      ITDTransaction currentTransaction = tdTransaction ?? BeginTransaction();
      try
      {
        List<Flight> result = new List<Flight>();
        ExecuteTDCommand(CreateCommand("FlightFull_S", String.Empty, currentTransaction), delegate (ITDCommand cmd)
        {
          AddParameterWithValue(cmd, "P_Id", null);
          AddParameterWithValue(cmd, "P_UpdatedOn", null);
          result = DbGetList<Flight>(cmd);
        });

        if (tdTransaction == null) currentTransaction.Commit();
        return result;
      }
      catch (Exception ex)
      {
        if (tdTransaction == null) currentTransaction.Rollback();
        m_Log.Error(ex);
        throw;
      }
    }

    private List<Port> ReadPortList(ITDTransaction tdTransaction = null)
    {
      ITDTransaction currentTransaction = tdTransaction ?? BeginTransaction();
      try
      {
        List<Port> result = new List<Port>();
        ExecuteTDCommand(CreateCommand("PortFull_S", String.Empty, currentTransaction), delegate (ITDCommand cmd)
        {
          AddParameterWithValue(cmd, "P_Id", null);
          result = DbGetList<Port>(cmd);
        });

        if (tdTransaction == null) currentTransaction.Commit();
        return result;
      }
      catch (Exception ex)
      {
        if (tdTransaction == null) currentTransaction.Rollback();
        m_Log.Error(ex);
        throw;
      }
    }

    private List<Supplier> ReadSupplierList(ITDTransaction tdTransaction = null)
    {
      ITDTransaction currentTransaction = tdTransaction ?? BeginTransaction();
      try
      {
        List<Supplier> tempSupplierList = new List<Supplier>();
        ExecuteTDCommand(CreateCommand("Supplier_S", String.Empty, currentTransaction), delegate (ITDCommand cmd)
        {
          AddParameterWithValue(cmd, "P_Id", null);
          AddParameterWithValue(cmd, "P_PortId", null);
          AddParameterWithValue(cmd, "P_UpdatedOn", null);
          tempSupplierList = DbGetList<Supplier>(cmd);
        });

        if (tdTransaction == null) currentTransaction.Commit();

        // Inactive suppliers are removed here, so supplier selection never sees them.
        List<Supplier> result = tempSupplierList.Where(x => x.IsActive).ToList();
        return result;
      }
      catch (Exception ex)
      {
        if (tdTransaction == null) currentTransaction.Rollback();
        m_Log.Error(ex);
        throw;
      }
    }

    /// <summary>
    /// Declaration order USA, UK, Credit is also the order in which GarrilinFindExistingBooking
    /// tries accounts after the preferred one.
    /// </summary>
    enum GarrilinAccountType { USA, UK, Credit }
    private Dictionary<GarrilinAccountType, long> ReadGarrilinAccountDict(ITDTransaction tdTransaction = null)
    {
      ITDTransaction currentTransaction = tdTransaction ?? BeginTransaction();
      try
      {
        Dictionary<GarrilinAccountType, long> result = new Dictionary<GarrilinAccountType, long>();
        foreach (GarrilinAccountType accountType in Enum.GetValues(typeof(GarrilinAccountType)))
        {
          // The parameter name ends with the upper-cased enum name. Each of the three parameters
          // must exist and parse as a long, or this throws and construction fails.
          string paramName = string.Format("IMPORT.CAREYACCOUNTID.{0}", Enum.GetName(typeof(GarrilinAccountType), accountType).ToUpper());
          var param = _ParametersList.Where(x => x.Name.ToUpper() == paramName).FirstOrDefault();
          result.Add(accountType, long.Parse(param.Value));
        }

        if (tdTransaction == null) currentTransaction.Commit();
        return result;
      }
      catch (Exception ex)
      {
        if (tdTransaction == null) currentTransaction.Rollback();
        m_Log.Error(ex);
        throw;
      }
    }
    #endregion

    #region Garrilin API

    /// <summary>
    /// Returns a fixed 200 response without touching the database.
    /// </summary>
    public GarrilinReceiveResponseModel WriteGarrilinReceiveDataTest(ITDTransaction tdTransaction = null)
    {
      return new GarrilinReceiveResponseModel
      {
        ResponseCode = "200",
        Message = "Message",
      };
    }

    /// <summary>
    /// Routes by ModelType and casts to the concrete message type. Any other model type returns
    /// null.
    /// </summary>
    public GarrilinReceiveResponseModel WriteGarrilinReceiveData(IGarrilinReceiveDataModel item, ITDTransaction tdTransaction = null)
    {
      switch (item.ModelType)
      {
        case ReceiveReservationModelType.Cancellation:
          return WriteGarrilinReceiveCancellation((GarrilinReceiveCancellationModel_V1_0)item, tdTransaction);
        case ReceiveReservationModelType.Reservation:
          return WriteGarrilinReceiveReservation((GarrilinReceiveReservationModel_V1_0)item, tdTransaction);
      }
      return null;
    }

    /// <summary>
    /// Accepts API version "1" or "1.0" and rejects anything else. Every error is wrapped in "Error
    /// cancelling booking", with the cause as the inner exception.
    /// </summary>
    private GarrilinReceiveResponseModel WriteGarrilinReceiveCancellation(GarrilinReceiveCancellationModel_V1_0 item, ITDTransaction tdTransaction = null)
    {
      try
      {
        switch (item.ApiVersion)
        {
          case "1":
          case "1.0":
            if (ParseGarrilinReceiveCancellationModel_V1_0(item))
            {
              // Passes null, so the cancellation runs in a transaction of its own.
              return GarrilinCancelBooking(item, null);
            }
            break;
          default:
            throw new Exception(String.Format("Invalid apiVersion: [{0}]", item.ApiVersion));
        }
        return null;
      }
      catch (Exception cancelEx)
      {
        throw new Exception("Error cancelling booking", cancelEx);
      }
    }

    /// <summary>
    /// Finds the booking by reservation number, runs the cancellation procedure, commits, then
    /// emails the success list. Email failures cannot undo the committed cancellation.
    /// </summary>
    public GarrilinReceiveResponseModel GarrilinCancelBooking(GarrilinReceiveCancellationModel_V1_0 item, ITDTransaction tdTransaction = null)
    {
      ITDCommand tdCommand = null;
      ITDTransaction currentTransaction = tdTransaction ?? BeginTransaction(false);
      try
      {
        bool notAPIJob = false;
        // First looks only at bookings imported through the API, trying the account ids in enum
        // order.
        long? bookingId = GarrilinFindExistingBooking(item.CancelledTrip.ReservationNumber, true, null, currentTransaction);
        if (bookingId == null)
        {
          if (!Settings.Instance.AllowCancelNonAPIJobs)
          {
            throw new Exception(String.Format("Unable to find an imported booking for reservation number {0}", item.CancelledTrip.ReservationNumber));
          }
          // Used only when settings allow cancelling non-API jobs: the search is repeated without
          // the import check, and the result is logged as NotAPIJob.
          bookingId = GarrilinFindExistingBooking(item.CancelledTrip.ReservationNumber, false, null, currentTransaction);
          if (bookingId == null)
          {
            throw new Exception(String.Format("Unable to find a booking for reservation number {0}", item.CancelledTrip.ReservationNumber));
          }
          notAPIJob = true;
        }

        tdCommand = CreateCommand("GarrilinReceiveCancellation_U", String.Empty, currentTransaction);
        AddParameter(tdCommand, "@P_RefBooking", DBType.Int64).Value = bookingId;
        AddParameter(tdCommand, "@P_ClientCancellationNo", DBType.String).Value = item.CancelledTrip.CancellationNumber;
        AddParameter(tdCommand, "@P_BookingStatusDate", DBType.DateTime).Value = item.CancelledTrip.CancellationTime;
        AddParameter(tdCommand, "@P_RefUser", DBType.Int64).Value = PersonnelId;
        // Receives the cancellation number generated by the procedure; it is echoed in the
        // response message.
        IDbDataParameter outCancelNumber = AddParameter(tdCommand, "@P_ResultCancelNumber", DBType.String, ParameterDirection.Output);
        tdCommand.Prepare();
        tdCommand.ExecuteNonQuery();

        string cancelNumber = Convert.ToString(outCancelNumber.Value);

        m_Log.DebugFormat("==== Cancel ReservationNumber={0} Id={1} ClientCancelNumber={2} CancelNumber={3} NotAPIJob={4}",
          item.CancelledTrip.ReservationNumber, bookingId,
          item.CancelledTrip.CancellationNumber, cancelNumber,
          notAPIJob);

        GarrilinReceiveResponseModel result = new GarrilinReceiveResponseModel
        {
          ResponseCode = "200",
          Message = String.Format("Cancellation received successfully: [{0}]", cancelNumber),
        };
        // The commit happens before the email so that a slow or failing mail server cannot affect
        // the cancellation.
        if (tdTransaction == null) currentTransaction.Commit();

        // Send email notification of success
        try
        {
          string jsonPayload = string.Empty;
          try
          {
            jsonPayload = item == null ? "null" : Newtonsoft.Json.JsonConvert.SerializeObject(item, Newtonsoft.Json.Formatting.Indented);
          }
          catch (Exception ex2)
          {
            jsonPayload = string.Format("Unable to serialize GarrilinReceiveCancellationModel_V1_0 json: {0}", ex2.Message);
          }
          SendSuccessEmail(Settings.Instance.SuccessCancelEmailList, item.CancelledTrip.ReservationNumber, item.CancelledTrip.CancellationNumber, bookingId, jsonPayload, ReceiveReservationType.Cancelled, false);
        }
        catch
        {
        }
        return result;
      }
      catch (Exception ex)
      {
        DBManager.LogCommandError("GarrilinCancelBooking", ex, tdCommand, m_Log);
        if (tdTransaction == null) currentTransaction.Rollback();
        throw;
      }
      finally
      {
        tdCommand?.Dispose();
      }
    }

    private GarrilinReceiveResponseModel WriteGarrilinReceiveReservation(GarrilinReceiveReservationModel_V1_0 item, ITDTransaction tdTransaction = null)
    {
      try
      {
        BookingModel bookingModel = null;
        switch (item.ApiVersion)
        {
          case "1":
          case "1.0":
            // Parsing throws for missing data; the catch below wraps such errors in "Error
            // creating booking".
            bookingModel = ParseGarrilinReceiveReservationModel_V1_0(item);
            break;
          default:
            throw new Exception(String.Format("Invalid apiVersion: [{0}]", item.ApiVersion));
        }

        // Passes null, so the save runs and commits in its own transaction before any email is
        // sent.
        GarrilinReceiveResponseModel result = GarrilinSaveBooking(bookingModel, null);

        try
        {
          string jsonPayload = string.Empty;
          try
          {
            jsonPayload = item == null ? "null" : Newtonsoft.Json.JsonConvert.SerializeObject(item, Newtonsoft.Json.Formatting.Indented);
          }
          catch (Exception ex2)
          {
            jsonPayload = string.Format("Unable to serialize GarrilinReceiveReservationModel_V1_0 json: {0}", ex2.Message);
          }
          // By this point GarrilinSaveBooking has filled in Id, BookingNumber and IsModified,
          // which pick the email subject: created or modified.
          SendSuccessEmail(Settings.Instance.SuccessBookingEmailList, bookingModel.ClientReferenceNo, bookingModel.BookingNumber, bookingModel.Id, 
            jsonPayload, bookingModel.IsModified ? ReceiveReservationType.Modified : ReceiveReservationType.Created, false);
        }
        catch
        {
        }
        return result;
      }
      catch (Exception ex)
      {
        throw new Exception("Error creating booking", ex);
      }
    }

    /// <summary>
    /// Saves a parsed booking through one procedure that decides between insert and update. It
    /// reports back the id, booking number and whether an existing row was updated.
    /// </summary>
    public GarrilinReceiveResponseModel GarrilinSaveBooking(BookingModel booking, ITDTransaction tdTransaction = null)
    {
      if (booking == null)
      {
        throw new Exception("Booking is null");
      }
      ITDCommand tdCommand = null;
      ITDTransaction currentTransaction = tdTransaction ?? BeginTransaction(false);

      try
      {
        // Looks for an existing imported booking, trying the booking's own client account first. A
        // match makes the procedure update that booking; null makes it insert. RefClient must be
        // set.
        booking.Id = GarrilinFindExistingBooking(booking.ClientReferenceNo, true, booking.RefClient.Value, currentTransaction);
        tdCommand = CreateCommand("GarrilinReceiveReservation_IU", String.Empty, currentTransaction);
        AddParameter(tdCommand, "@P_Id", DBType.Int64).Value = booking.Id;
        AddParameter(tdCommand, "@P_ClientReferenceNo", DBType.String).Value = booking.ClientReferenceNo;
        AddParameter(tdCommand, "@P_BookingSource", DBType.String).Value = "GARRILIN API";
        AddParameter(tdCommand, "@P_ContactRequester", DBType.String).Value = booking.ContactRequester;
        AddParameter(tdCommand, "@P_ContactRequesterPhone", DBType.String).Value = booking.ContactRequesterPhone;
        AddParameter(tdCommand, "@P_NoOfBags", DBType.Int32).Value = booking.NoOfBags;
        AddParameter(tdCommand, "@P_NoOfPax", DBType.Int32).Value = booking.NoOfPax;
        AddParameter(tdCommand, "@P_AdminInstructions", DBType.String).Value = booking.AdminInstructions;
        AddParameter(tdCommand, "@P_ClientInstructions", DBType.String).Value = booking.ClientInstructions;
        AddParameter(tdCommand, "@P_ChauffeurInstructions", DBType.String).Value = booking.ChauffeurInstructions;
        // Passengers and points travel as one delimited string each; see BuildPassengerString and
        // BuildLocalityString for the format.
        AddParameter(tdCommand, "@P_PassengerInfoDelimited", DBType.String).Value = BuildPassengerString(booking.BookingPassengerList);
        AddParameter(tdCommand, "@P_LocationInfoDelimited", DBType.String).Value = BuildLocalityString(booking.BookingPointList);
        AddParameter(tdCommand, "@P_PickUpTime", DBType.DateTime).Value = booking.StartPoint.ETA;
        AddParameter(tdCommand, "@P_PickupDate", DBType.DateTime).Value = booking.BookingDate;
        AddParameter(tdCommand, "@P_RefClient", DBType.Int64).Value = booking.RefClient;
        AddParameter(tdCommand, "@P_RefBookingType", DBType.Int64).Value = 1; // Normal request
        AddParameter(tdCommand, "@P_RefUser", DBType.Int64).Value = PersonnelId;
        AddParameter(tdCommand, "@P_RefPort", DBType.Int64).Value = booking.RefPort;
        AddParameter(tdCommand, "@P_RefBookingStatus", DBType.Int64).Value = booking.RefBookingStatus;
        AddParameter(tdCommand, "@P_RefVehicleTypeRequest", DBType.Int64).Value = booking.RefVehicleTypeRequest;
        AddParameter(tdCommand, "@P_RefSupplier", DBType.Int64).Value = booking.RefSupplier;
        AddParameter(tdCommand, "@P_AsDirected", DBType.Boolean).Value = booking.AsDirected;
        IDbDataParameter outId = AddParameter(tdCommand, "@P_ResultId", DBType.Int64, ParameterDirection.Output);
        // The booking number output parameter is sized to 16 characters.
        IDbDataParameter outBookingNumber = AddParameter(tdCommand, "@P_ResultBookingNumber", DBType.String, 16, ParameterDirection.Output);
        IDbDataParameter outIsUpdate = AddParameter(tdCommand, "@P_ResultIsUpdate", DBType.Boolean, ParameterDirection.Output);
        tdCommand.Prepare();
        tdCommand.ExecuteNonQuery();

        long newId = Convert.ToInt64(outId.Value);
        string bookingNumber = Convert.ToString(outBookingNumber.Value);
        bool isUpdate = Convert.ToBoolean(outIsUpdate.Value);

        // Writes the results back into the model so callers can report them, for example in the
        // success email.
        booking.BookingNumber = bookingNumber;
        booking.Id = newId;
        booking.IsModified = isUpdate;

        m_Log.DebugFormat("==== Import ReservationNumber={0} Id={1} BookingNumber={2} IsUpdate={3}", booking.ClientReferenceNo, newId, bookingNumber, isUpdate);

        GarrilinReceiveResponseModel response = new GarrilinReceiveResponseModel
        {
          ResponseCode = "200",
          Message = String.Format("Reservation received successfully: [{0}]", bookingNumber),
        };
        if (tdTransaction == null) currentTransaction.Commit();

        return response;
      }
      catch (Exception ex)
      {
        DBManager.LogCommandError("GarrilinSaveBooking", ex, tdCommand, m_Log);
        if (tdTransaction == null) currentTransaction.Rollback();
        throw;
      }
      finally
      {
        tdCommand?.Dispose();
      }
    }

    /// <summary>
    /// Each passenger becomes a tilde-wrapped record of caret-led fields. Example: first name X and
    /// last name Y with no phone or email give "~^X^Y^^~"; records are concatenated.
    /// </summary>
    private string BuildPassengerString(TDList<BookingPassenger> bookingPassengerList)
    {
      string result = String.Empty;
      foreach (BookingPassenger bookingPassenger in bookingPassengerList)
      {
        result += String.Format(
            @"~{0}{1}{0}{2}{0}{3}{0}{4}",
            "^",
            CleanDbString(bookingPassenger.PassengerFirstName),
            CleanDbString(bookingPassenger.PassengerLastName),
            CleanDbString(bookingPassenger.PassengerPhoneNo),
            CleanDbString(bookingPassenger.PassengerEmail)
        );
        result += "~";
      }
      return result;
    }

    /// <summary>
    /// Each point becomes a tilde-wrapped record of ten caret-led fields with a trailing caret. The
    /// ETA is sent as HH:mm only, so its date is dropped, and missing values are empty fields.
    /// </summary>
    private string BuildLocalityString(TDList<BookingPoint> bookingPointList)
    {
      string result = String.Empty;
      foreach (BookingPoint bookingPoint in bookingPointList)
      {
        result += String.Format(
            @"~{0}{1}{0}{2}{0}{3}{0}{4}{0}{5}{0}{6}{0}{7}{0}{8}{0}{9}{0}{10}{0}",
            "^",
            CleanDbString(bookingPoint.RefBookingPointType),
            CleanDbString(bookingPoint.Description),
            CleanDbString(bookingPoint.AddressDescription),
            CleanDbString(bookingPoint.AddressLine),
            CleanDbString(bookingPoint.RefFacility),
            CleanDbString(bookingPoint.RefSuburb),
            CleanDbString(bookingPoint.ETA.HasValue ? bookingPoint.ETA.Value.ToString("HH:mm") : ""),
            CleanDbString(bookingPoint.FlightNo),
            CleanDbString(bookingPoint.SpecialInstructions),
            CleanDbString(bookingPoint.LegNo)
        );
        result += "~";
      }
      return result;
    }

    /// <summary>
    /// Removes the delimiter characters so values cannot break the record format: tilde, caret and
    /// semicolon become spaces and apostrophes are deleted. Example: "O'Neil; a~b" becomes "ONeil
    /// a b".
    /// </summary>
    private string CleanDbString(object obj)
    {
      if (obj == null) return String.Empty;
      else return obj.ToString().Replace("~", " ").Replace("^", " ").Replace(";", " ").Replace("'", "");
    }

    /// <summary>
    /// Formats one labelled block. The first non-blank line gets indentLevel indents and the
    /// "header: " prefix; later lines go on new lines with one extra indent; then newLinesAtEnd
    /// line breaks follow.
    /// </summary>
    private string BuildInstructionString(string header, string body, int newLinesAtEnd, int indentLevel)
    {
      string result = string.Empty;

      bool first = true;

      if (body == null)
      {
        // A null body yields "header: null" (or just "null") with no trailing line breaks, unlike
        // the non-null path.
        result = string.Format("{0}{1}", string.IsNullOrEmpty(header) ? string.Empty : string.Format("{0}: ", header), "null");
      }
      else
      {
        // Splits on CRLF, CR or LF and skips blank lines. A body with only blank lines therefore
        // produces just the trailing line breaks with no header.
        var lines = body.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
        foreach (var line in lines)
        {
          if (string.IsNullOrWhiteSpace(line))
          {
            continue;
          }

          if (first)
          {
            for (int indentLoop = 0; indentLoop < indentLevel; indentLoop++)
            {
              result += InstructionIndent;
            }

            // Example: header "Pickup" and body "Gate 3\nCall on arrival" at level 0 give "Pickup:
            // Gate 3", a newline, five spaces and "Call on arrival".
            result += string.Format("{0}{1}", string.IsNullOrEmpty(header) ? string.Empty : string.Format("{0}: ", header), line.Trim());
            first = false;
          }
          else
          {
            result += Environment.NewLine;
            for (int indentLoop = 0; indentLoop < indentLevel + 1; indentLoop++)
            {
              result += InstructionIndent;
            }
            result += string.Format("{0}", line.Trim());
          }
        }

        for (int loop = 0; loop < newLinesAtEnd; loop++)
        {
          result += Environment.NewLine;
        }
      }
      return result;
    }

    /// <summary>
    /// Returns the first booking found, trying firstAccountToCheck and then every configured
    /// account not equal to it in enum order. It returns null when none matches.
    /// </summary>
    private long? GarrilinFindExistingBooking(string reservationNumber, bool checkIsImported, long? firstAccountToCheck, ITDTransaction tdTransaction = null)
    {
      ITDTransaction currentTransaction = tdTransaction ?? BeginTransaction(false);

      // Try the most likely first
      long? result = null;
      if (firstAccountToCheck.HasValue)
      {
        result = GarrilinFindExistingBookingForAccount(firstAccountToCheck.Value, reservationNumber, checkIsImported, currentTransaction);
      }

      if (result == null)
      {
        // Try the others
        foreach (GarrilinAccountType accountType in Enum.GetValues(typeof(GarrilinAccountType)))
        {
          // Skips the account already tried. With firstAccountToCheck null the comparison is
          // always false, so all three accounts are searched.
          if (firstAccountToCheck == _GarrilinAccountDict[accountType])
          {
            continue;
          }
          result = GarrilinFindExistingBookingForAccount(_GarrilinAccountDict[accountType], reservationNumber, checkIsImported, currentTransaction);
          if (result != null)
          {
            break;
          }
        }
      }

      if (tdTransaction == null) currentTransaction.Commit();

      return result;
    }

    /// <summary>
    /// Runs GarrilinReceiveReservation_S for one client and reservation number. checkIsImported is
    /// passed through to the procedure. A null or DBNull scalar means no booking.
    /// </summary>
    private long? GarrilinFindExistingBookingForAccount(long refClient, string reservationNumber, bool checkIsImported, ITDTransaction tdTransaction = null)
    {
      ITDCommand tdCommand = null;
      ITDTransaction currentTransaction = tdTransaction ?? DataProvider.BeginTransaction();
      try
      {
        tdCommand = DataProvider.CreateCommand("GarrilinReceiveReservation_S", String.Empty, currentTransaction);
        AddParameter(tdCommand, "@P_RefClient", DBType.Int64).Value = refClient;
        AddParameter(tdCommand, "@P_ClientReferenceNo", DBType.String).Value = reservationNumber;
        AddParameter(tdCommand, "@P_CheckIsImported", DBType.Boolean).Value = checkIsImported;

        object id = tdCommand.ExecuteScalar();
        if (tdTransaction == null) currentTransaction.Commit();
        long? result = null;
        if (id != null && id != DBNull.Value)
        {
          result = Convert.ToInt64(id);
          m_Log.Info(string.Format("Found existing booking ReservationNumber=[{0}] Id=[{1}] refClient=[{2}]", reservationNumber, result, refClient));
        }
        return result;
      }
      catch (Exception ex)
      {
        DBManager.LogCommandError("GarrilinFindExistingBookingForAccount", ex, tdCommand, m_Log);
        if (tdTransaction == null) currentTransaction.Rollback();
        throw;
      }
      finally
      {
        tdCommand?.Dispose();
      }
    }

    /// <summary>
    /// Reads the database's current date through GetSystemDate. ChannelValidation uses it as a
    /// connectivity check.
    /// </summary>
    private DateTime GetSystemDate(ITDTransaction tdTransaction = null)
    {
      ITDCommand tdCommand = null;
      ITDTransaction currentTransaction = tdTransaction ?? DataProvider.BeginTransaction();
      try
      {
        tdCommand = DataProvider.CreateCommand("GetSystemDate", String.Empty, currentTransaction);

        object id = tdCommand.ExecuteScalar();
        if (tdTransaction == null) currentTransaction.Commit();
        return Convert.ToDateTime(id);
      }
      catch (Exception ex)
      {
        DBManager.LogCommandError("GetSystemDate", ex, tdCommand, m_Log);
        currentTransaction.Rollback();
        throw;
      }
      finally
      {
        tdCommand?.Dispose();
      }
    }

    /// <summary>
    /// Fixed text added to both admin and chauffeur instructions when the pickup is flagged as
    /// private aviation.
    /// </summary>
    private static string PRIVATE_AVIATION_INSTRUCTION = "Vehicle present on the tarmac prior to the private jet touching down";

    /// <summary>
    /// Five spaces per indent level in BuildInstructionString.
    /// </summary>
    private static string InstructionIndent = "     ";
    #endregion
  }
}
