-- Income per revenue centre, product category (GL code) and terminal, excl. tax, for the day @ReportEnd, the month to
-- date and the year to date, with the revenue centre's budget for that month and for the whole year.
-- @RevID > 0 gives one revenue centre; any other value gives all of them.
CREATE PROCEDURE CalcBudgets
    @RevID INT,
    @ReportEnd DATETIME
AS
BEGIN
    DECLARE @DayEnd DATETIME
    SET @DayEnd = DATEADD(day, 1, @ReportEnd)

    SELECT RC.Name,
           PT.GLCode,
           PT.Name,
           S.TerminalNo,
           RC.POSRevenueID,
           SUM(CASE WHEN S.DateEffective >= @ReportEnd THEN S.AmountExcl ELSE 0 END) AS DayActual,
           SUM(CASE WHEN MONTH(S.DateEffective) = MONTH(@ReportEnd) THEN S.AmountExcl ELSE 0 END) AS MonthToDateActual,
           ISNULL((SELECT SUM(B.Amount) FROM GarletorBudgets B WHERE B.POSRevenueID = RC.POSRevenueID AND B.YearVal = YEAR(@ReportEnd) AND B.MonthVal = MONTH(@ReportEnd)), 0) AS MonthBudget,
           SUM(S.AmountExcl) AS YearToDateActual,
           ISNULL((SELECT SUM(B.Amount) FROM GarletorBudgets B WHERE B.POSRevenueID = RC.POSRevenueID AND B.YearVal = YEAR(@ReportEnd)), 0) AS YearBudget
    FROM (SELECT ISNULL(T.POSTerminalIDs, T.TerminalID) AS TerminalNo,
                 T.DateEffective,
                 T.Amount - T.Tax1 AS AmountExcl,
                 ISNULL(T.CategoryID, P.ProductTypeID) AS ProductTypeID
          FROM SdTransactions T (NOLOCK)
          INNER JOIN GarletorProducts P (NOLOCK) ON P.ProductID = T.ProductID
          WHERE T.Cancel_TransactionID IS NULL
            AND YEAR(T.DateEffective) = YEAR(@ReportEnd)
            AND T.DateEffective < @DayEnd) S
    INNER JOIN SdPOSTerminals PTS (NOLOCK) ON PTS.TerminalNo = S.TerminalNo
    INNER JOIN GarletorPOSRevenueCentres RC (NOLOCK) ON RC.POSRevenueID = PTS.RevGroup
    LEFT JOIN GarletorProductTypes PT (NOLOCK) ON PT.ProductTypeID = S.ProductTypeID
    WHERE @RevID <= 0 OR RC.POSRevenueID = @RevID
    GROUP BY RC.POSRevenueID, RC.Name, PT.GLCode, PT.Name, S.TerminalNo
    ORDER BY RC.Name, PT.GLCode, S.TerminalNo
END
