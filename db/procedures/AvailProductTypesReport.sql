-- Occupancy of the active products (rooms) of one product type per night from @StartDate to @EndDate, one result row per night in date order:
-- col 0 = rooms of the type booked that night; when @Avail = 1, cols 1 and 2 = the units booked as at @CompareDate
-- (col 1: bookings made by then and still live; col 2: bookings made by then and cancelled since).
-- @ExcludeBlocked = 1 leaves out-of-service blocks (status 5) out of the count.
CREATE PROCEDURE AvailProductTypesReport
    @StartDate DATETIME,
    @EndDate DATETIME,
    @Avail BIT = 0,
    @ExcludeBlocked BIT = 0,
    @CompareDate DATETIME = NULL,
    @ProdTypeID INT
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @Day DATETIME
    SET @Day = @StartDate
    WHILE @Day <= @EndDate
    BEGIN
        SELECT
            (SELECT COUNT(DISTINCT R.ProductID) FROM SdReservations R
              WHERE R.ProductID IN (SELECT P.ProductID FROM GarletorProducts P WHERE P.ProductTypeID = @ProdTypeID AND P.IsActive = 1) AND R.IsActive = 1 AND R.NoShow = 0
                AND R.DateArrival <= @Day AND R.DateDepart > @Day
                AND (@ExcludeBlocked = 0 OR R.ReservationStatusID <> 5)) AS Booked,
            CASE WHEN @Avail = 1 THEN
                (SELECT COUNT(DISTINCT R.ProductID) FROM SdReservations R
                  WHERE R.ProductID IN (SELECT P.ProductID FROM GarletorProducts P WHERE P.ProductTypeID = @ProdTypeID AND P.IsActive = 1) AND R.IsActive = 1 AND R.NoShow = 0
                    AND R.DateArrival <= @Day AND R.DateDepart > @Day AND R.DateCreated <= @CompareDate
                    AND (@ExcludeBlocked = 0 OR R.ReservationStatusID <> 5))
            ELSE 0 END AS BookedThen,
            CASE WHEN @Avail = 1 THEN
                (SELECT COUNT(DISTINCT R.ProductID) FROM SdReservations R
                  WHERE R.ProductID IN (SELECT P.ProductID FROM GarletorProducts P WHERE P.ProductTypeID = @ProdTypeID AND P.IsActive = 1) AND R.IsActive = 0 AND R.NoShow = 0
                    AND R.DateArrival <= @Day AND R.DateDepart > @Day AND R.DateCreated <= @CompareDate AND R.CancelDate > @CompareDate
                    AND (@ExcludeBlocked = 0 OR R.ReservationStatusID <> 5))
            ELSE 0 END AS CancelledSince
        SET @Day = DATEADD(DAY, 1, @Day)
    END
END
