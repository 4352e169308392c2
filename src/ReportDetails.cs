using System.Collections.Generic;

namespace TorteBex
{
    /// <summary>
    /// One reservation of an analysis: its product, the category it falls in, its room and bed nights and nett amount
    /// in the period, and its bed nights in the same period of earlier years.
    /// </summary>
    public class ReportDetails
    {
        public int ReservationID;
        public int ProductID;
        public string Description;
        public int BedNights;
        public int RoomNights;
        public decimal NetAmount;
        public List<PreviousBedNightDetails> PreviousYearsBedNights;
    }
}
