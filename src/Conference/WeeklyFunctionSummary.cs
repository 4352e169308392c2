/*
 * Produces a weekly grid of conference venue bookings, with one column per day for seven days from
 * the chosen date and one block of rows per active conference product. Func queries
 * conference-room reservations that overlap the week and expands each one into a venDetail entry
 * for every day it covers inside the week. It then lays out the grid by filtering those entries
 * per product and day. The mRow and mCol fields are the write cursor, and the public method sets
 * both to 1 before calling Func.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DatabaseHandlers;
using SBase;
using TorteBex.ReportConverter;
using GarletorUtils;
using GarletorUtils.Structs;
using GarletorUtils.Enums;
using Utils = SBase.Utils;

namespace TorteBex.Conference
{
   public class WeeklyFunctionSummary
   {
       private ClosedXML mExcelView;

       private int mRow = 0;
       private int mCol = 0;
       private DateTime mStartDate;
       /// <summary>
       /// When false, the query leaves out reservations with the Unavailable status; when true they
       /// appear as Out of Service entries.
       /// </summary>
       private bool mInclOutOfService;

       public Report WeeklyFunctionSummaryReport(DateTime pStartDate, bool pInclOutOfService)
       {
           mInclOutOfService = pInclOutOfService;
           mStartDate = pStartDate;
            string lReportName;
            List<string> lExtraInfoList = new List<string>();
            lReportName = "Weekly Function Summary";
            lExtraInfoList.Add("This report gives an overview of all conference reservations in the user specified week (7 days).");
            lExtraInfoList.Add("It shows the conference venues, on which days there is an existing reservation as well as the name of the bookings and the pax.");
            mExcelView = new ClosedXML("Weekly Function Summary");
            mRow = 1;
            mCol = 1;
            // All excel functions inside this one
            Func();
            return ReportConverter.Converter.ConvertFromExcel(mExcelView, lReportName, lExtraInfoList, pStartDate, pStartDate);
       }

       /// <summary>
       /// One booking on one day. A reservation spanning several days yields one copy per day,
       /// differing only in date; resID is -1 for out-of-service entries.
       /// </summary>
       private struct venDetail{
           public int prodID;
           public int resID;
           public string name;
           public string pax;
           public string user;
           public DateTime date;
           public string startTime;
           public string endTime;
         
       }

       private void Func()
       {
           int lTemp = -1;
           int lConfID = -1;
           string lPax = "";
           int lNoOfDays = 0;
           venDetail venTemp;                        
           List<venDetail> fList = new List<venDetail>();
           DataTable reservations;
           // Columns returned: 0 product, 1 conference reservation ID, 2 adults, 3 responsible
           // user from one conference-room reservation of the same conference that is not
           // Unavailable, 4 arrival, 5 departure, 6 conference type of the parent reservation, 7
           // status, 8 and 9 start and end times. The date test picks reservations that overlap
           // the week, departing on or after its start and arriving on or before its sixth day
           // after.
           var sql = "SELECT ProductID,Conf_ReservationID,Adults,(SELECT TOP 1 Responsible_UserID FROM SdReservations Rb (NOLOCK) WHERE Rb.Conf_ReservationID=Ra.Conf_ReservationID AND Rb.IsConference="+DatabaseHandler.SQLBoolean(true) + " AND Rb.IsConfRoom <>" +DatabaseHandler.SQLBoolean(false)+" AND Rb.ReservationStatusID<>"+ (int)ReservationStatusEnum.Unavailable + "),DateArrival,DateDepart,(select ConferenceTypeID from sdreservations (NOLOCK) where reservationID=Ra.Conf_ReservationID),Ra.ReservationStatusID,StartTime,EndTime"
                        + " FROM SdReservations Ra (NOLOCK)" 
                        + " WHERE IsActive="+ DatabaseHandler.SQLBoolean(true) +" AND IsConfRoom=" + DatabaseHandler.SQLBoolean(true) + (!mInclOutOfService ? " AND Ra.ReservationStatusID <> " + (int)ReservationStatusEnum.Unavailable : "") 
                        + " AND DateDepart>=@DateArrivalStart AND DateArrival<=@DateArrivalEnd";

           List<DBParam> lParam = new List<DBParam>();

           DBParam dbPM = new DBParam();
           dbPM.Name = "@DateArrivalStart";
           dbPM.DBType = DbType.DateTime;
           dbPM.Value = mStartDate;
           lParam.Add(dbPM);

           dbPM = new DBParam();
           dbPM.Name = "@DateArrivalEnd";
           dbPM.DBType = DbType.DateTime;
           dbPM.Value = mStartDate.AddDays(6).Date;
           lParam.Add(dbPM);

           DataSet ds = HelperClass.GetDataSet2(sql, lParam);
           reservations = HelperClass.GetDataSetTable(ds);

           foreach (DataRow dr in reservations.Rows)
           {
               venTemp.prodID = Utils.SQLObjectGetId(dr[0]);
               lTemp = Utils.SQLObjectGetId(dr[1]);
               lConfID = Utils.SQLObjectGetId(dr[6]);
               // Out-of-service rows get resID -1, which later prints an empty reference cell, and
               // the fixed name Out of Service in place of a conference name.
               venTemp.resID = Utils.SQLObjectGetId(dr[7]) == (int)ReservationStatusEnum.Unavailable ? -1 : lTemp;
               venTemp.name = Utils.SQLObjectGetId(dr[7]) == (int)ReservationStatusEnum.Unavailable ? "Out of Service" : SdhReservation.GetConferenceName(lTemp);
               venTemp.pax = "";
               venTemp.startTime = Utils.SQLObjectGetString(dr[8]);
               venTemp.endTime = Utils.SQLObjectGetString(dr[9]);
               if (Utils.SQLObjectGetId(dr[7]) != (int)ReservationStatusEnum.Unavailable)
               {
                   // Pax is the adult count, followed by the conference type name when a count is
                   // present; for out-of-service rows it stays empty. Example: 40 adults on a type
                   // named Dinner gives 40 - Dinner.
                   lPax = dr[2] == DBNull.Value ? "" : Convert.ToInt16(dr[2]).ToString();
                   if (!string.IsNullOrEmpty(Utils.SQLObjectGetString(dr[2])))
                   {
                       lPax = lPax + " - " + SdlConferenceType.GetName(lConfID);
                   }
                   venTemp.pax = lPax;
               }
               // An empty responsible-user column shows as Unknown rather than a looked-up name.
               if (string.IsNullOrEmpty(Utils.SQLObjectGetString(dr[3])))
               {
                   venTemp.user = "Unknown";
               }
               else
               {
                   venTemp.user = GarletorCache.GetUserFirstLastName(Utils.SQLObjectGetId(dr[3]));
               }

               // Days are counted on date parts only, and the loop includes both the arrival and
               // departure days. Example: arrival on the 3rd and departure on the 5th give
               // lNoOfDays 2 and passes for the 3rd, 4th and 5th. Any of those days outside the
               // week are dropped by the range check.
               lNoOfDays = (Utils.SQLObjectGetDateTime(dr[5]).Date - (Utils.SQLObjectGetDateTime(dr[4])).Date).Days;
               for (int i = 0; i <= lNoOfDays; i++)
               {
                   venTemp.date = Utils.SQLObjectGetDateTime(dr[4]).AddDays(i).Date;
                   if (venTemp.date >= mStartDate && venTemp.date <= mStartDate.AddDays(6).Date)
                   {
                       // venDetail is a struct, so Add stores a copy, and later assignments to
                       // venTemp leave entries already in the list unchanged.
                       fList.Add(venTemp);
                   }
               }
           }

           // When no reservation falls in the week, no grid is written to the sheet.
           if (fList.Count>0)
           {
               mExcelView.setPageOrientation(true);
               // Grid rows come from cached products that are active and classed as conference
               // products, in cache order. Products without bookings still get a block of empty
               // rows.
               List<SdhProduct> confProducts = (from P in GarletorCache.Products where P.IsActive && GarletorCache.IsConference(P.ProductID) select P).ToList();

                DateTime currentDate = mStartDate;

               for (int i = -1; i < confProducts.Count; i++)
               {
                   for (int j = 1; j < 9; j ++)
                   {
                       mCol = j;                    
                       // The header row is written only on the i == -1 pass. Column 1 holds the
                       // Venue / Date label, and columns 2 to 8 show the start date plus j - 2
                       // days, so column 2 is the start date and column 8 the sixth day after it.
                       if (i == -1)
                       {
                           if (j == 1)
                           {
                               mExcelView.setColAlignment(mCol, HorizontalAlignment.Left);
                               mExcelView.setColWidth(mCol, 18);
                               mExcelView.setCellValue(mRow, mCol, "Venue / Date");
                               mExcelView.setBorderOutside(mRow, mCol, mRow, mCol, Color.Black);
                               mExcelView.setRowFontBold(mRow);
                               mExcelView.setColFontBold(mCol);
                           }
                           else
                           {
                               mExcelView.setColAlignment(mCol, HorizontalAlignment.Center);
                               mExcelView.setColFormat(mCol, "dd/MM/yyyy");
                               mExcelView.setCellValue(mRow, mCol, currentDate.AddDays(j - 2).ToString());
                               mExcelView.setBorderOutside(mRow, mCol, mRow, mCol, Color.Black);
                               mExcelView.setColWidth(mCol, 18);
                           }                           
                       }
                   }
               }
               mRow++;
                int lRow;
                int lMaxRow;
                lRow = mRow;
                lMaxRow = 0;

                // The first product starts on the row below the header. Each later one starts at
                // lMaxRow, the deepest row reached by the product above, so it sits below that
                // product's tallest day cell.
                for (int i = 0; i < confProducts.Count; i++)
                {
                    currentDate = mStartDate;
                    if (lMaxRow > 0)
                    {
                        lRow = lMaxRow;
                    }
                    for (int j = 1; j < 9; j++)
                    {
                        mCol = j;
                        mRow = lRow;
                        if (mCol == 1)
                        {
                            mExcelView.setCellValue(mRow, mCol, confProducts[i].Description);
                        }
                        else
                        {

                            // Entries for this product on the column's date, earliest start time
                            // first; an empty start time sorts ahead of all others.
                            List<venDetail> lvenDetail = (from B
                                                          in fList
                                                          where
                                                            B.prodID == confProducts[i].ProductID &&
                                                            B.date.Date == currentDate.Date
                                                          orderby (string.IsNullOrEmpty(B.startTime) ? DateTime.MinValue : Convert.ToDateTime(B.startTime))
                                                          select B).ToList();
                            if (lvenDetail.Count > 0)
                            {
                                // Each booking takes five rows in its day column: reference
                                // number, name, pax, responsible user and time span. Example: two
                                // bookings on one day use ten rows, from lRow to lRow + 9.
                                for (int k = 0; k < lvenDetail.Count; k++)
                                {
                                    venTemp = lvenDetail[k];
                                    int temp = mRow;
                                    mExcelView.setRowWrapText(mRow);
                                    mExcelView.setCellValue(mRow, mCol, venTemp.resID < 0 ? "" : "Ref No - " + venTemp.resID.ToString());
                                    mRow++;
                                    mExcelView.setRowWrapText(mRow);
                                    mExcelView.setCellFormatText(mRow, mCol);
                                    mExcelView.setCellValue(mRow, mCol, venTemp.name);
                                    mRow++;
                                    mExcelView.setRowWrapText(mRow);
                                    mExcelView.setCellValue(mRow, mCol, venTemp.pax);
                                    mRow++;
                                    mExcelView.setRowWrapText(mRow);
                                    mExcelView.setCellValue(mRow, mCol, venTemp.user);
                                    mRow++;
                                    mExcelView.setRowWrapText(mRow);
                                    mExcelView.setCellValue(mRow, mCol, venTemp.startTime + " - " + venTemp.endTime);
                                    // Second and later bookings in a cell get their own outline,
                                    // from their reference row to their time row.
                                    if (k != 0 && k < lvenDetail.Count)
                                    {
                                        mExcelView.setBorderOutside(temp, mCol, mRow, mCol, Color.Black);
                                    }
                                    mRow++;
                                }
                            }
                            else
                            {
                                // An empty day still advances five rows, so a product with no
                                // bookings in the week keeps a five-row block.
                                mRow = mRow + 5;
                            }
                            if (mRow > lMaxRow)
                            {
                                lMaxRow = mRow;
                            }
                            currentDate = currentDate.AddDays(1);
                        }
                    }
                    // Outlines every column of the product's block, from its first row to the last
                    // row written in any of its day columns.
                    if (lMaxRow > lRow)
                    {
                        for (int j = 1; j < 9; j++)
                        {
                            mExcelView.setBorderOutside(lRow, j, lMaxRow - 1, j, Color.Black);
                        }
                    }
                }
            }
        }
   }
}
