-- Accommodation room nights per rate name for the 12 months from @Date's month: one row per rate name and month,
-- col 0 = SdReservations.RateNameID, col 1 = month offset 0..11 from @Date's month, col 2 = the room nights that
-- live reservations (not no-shows) of an accommodation product spend in that month.
-- @AccID > 0 keeps the reservations that account booked (Other_AccountID) or pays for (Agent_AccountID).
CREATE PROCEDURE RateOccupancy
    @Date DATETIME,
    @AccID INT = 0
AS
BEGIN
    SET NOCOUNT ON
    DECLARE @First DATETIME
    SET @First = DATEADD(MONTH, DATEDIFF(MONTH, 0, @Date), 0)
    ;WITH Months AS (
        SELECT 0 AS MonthOffset
        UNION ALL
        SELECT MonthOffset + 1 FROM Months WHERE MonthOffset < 11
    )
    SELECT R.RateNameID, M.MonthOffset,
        SUM(DATEDIFF(DAY,
            CASE WHEN R.DateArrival > DATEADD(MONTH, M.MonthOffset, @First) THEN R.DateArrival ELSE DATEADD(MONTH, M.MonthOffset, @First) END,
            CASE WHEN R.DateDepart < DATEADD(MONTH, M.MonthOffset + 1, @First) THEN R.DateDepart ELSE DATEADD(MONTH, M.MonthOffset + 1, @First) END)) AS RoomNights
    FROM Months M
    INNER JOIN SdReservations R ON R.DateArrival < DATEADD(MONTH, M.MonthOffset + 1, @First) AND R.DateDepart > DATEADD(MONTH, M.MonthOffset, @First)
    WHERE R.IsActive = 1 AND R.NoShow = 0 AND R.RateNameID IS NOT NULL
      AND R.ProductID IN (SELECT P.ProductID FROM GarletorProducts P INNER JOIN GarletorProductTypes T ON T.ProductTypeID = P.ProductTypeID WHERE T.ProductTypeType = 0)
      AND (@AccID <= 0 OR R.Other_AccountID = @AccID OR R.Agent_AccountID = @AccID)
    GROUP BY R.RateNameID, M.MonthOffset
    ORDER BY R.RateNameID, M.MonthOffset
END
