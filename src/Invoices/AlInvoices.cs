/*
 * Builds an invoice report as a spreadsheet and hands it to the report converter.
 * GetAllInvoicesReport stores the chosen dates and options, picks a filter for guest, account,
 * company or all invoices, and calls getInvoices with the matching WHERE and JOIN fragments.
 * getInvoices asks getAllDistinctArrays which products, levies, expenses and payment types appear
 * on the matching invoices, and writes one header column for each. It then builds one correlated
 * SUM subquery per column, in the same order as the headers. printInvoices runs the final query
 * and writes one row per invoice plus a totals row, using the row and column cursors held in
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.ComponentModel;

using GarletorUtils;
using GarletorUtils.Structs;

using DatabaseHandlers;

using SBase;
using ClosedXML;
using TorteBex.ReportConverter;

namespace TorteBex.Invoices
{
	public class AlInvoices
	{

		public AlInvoices()
		{
			// empty contructor.
		}
	
		/// <summary>
		/// Selection options passed in by the caller. Each field is a plain int that is compared
		/// against the ByDate, Entity and SummarisedBy enums below.
		/// </summary>
		public struct AllInvoicesSelectionStruct
		{
			public int ByDate;
			public int Entity;
			public int SummarisedBy;
		}

		/// <summary>
		/// Chooses which date column the period filters on. EffectiveDate filters on
		/// SdInvoices.IssueDate. Cancelled filters invoices without a reservation on DateCreated,
		/// and invoices with a reservation on the reservation's DateArrival. Any other value
		/// filters on DateCreated.
		/// </summary>
		enum ByDate
		{
			EffectiveDate = 0,
			CreatedDate = 1,
            Cancelled = 2
		}

		/// <summary>
		/// Chooses which invoices are included, and with that which filter method and sheet name
		/// GetAllInvoicesReport uses.
		/// </summary>
		enum Entity
		{
			All = 0,
			Guest = 1,
			Account = 2,
			Company = 3
		}

		/// <summary>
		/// Chooses whether amount columns are per product or per product type. getInvoices forces
		/// ProductType when more than 200 products are found.
		/// </summary>
		enum SummarisedBy
		{
			Product = 0,
			ProductType = 1
		}


		/// <summary>
		/// Write cursor into the sheet, shared by getInvoices and printInvoices. mCol is reset to 1
		/// at the start of each row, while mRow only moves forward: header row, then data rows,
		/// then the totals row.
		/// </summary>
		private int		mCol	= 1;
		private int		mRow	= 1;

		/// <summary>
		/// The period bounds, copied from GetAllInvoicesReport so that getInvoices can pass them on
		/// without parameters.
		/// </summary>
		private DateTime                mStartDate;
		private DateTime                mEndDate;
		private AllInvoicesSelectionStruct		mInvoicesInfo;
	
		/// <summary>
		/// Copies of the selection values. mSummarisedBy can be overwritten by getInvoices, and
		/// mByDates drives the date clause in both query builders.
		/// </summary>
		private int							mSummarisedBy;
		private int							mByDates;

		// access to the Excel Object
        private ClosedXML mExcelView;

		/// <summary>
		/// contains all information needed to print the report
		/// </summary>
		public Report GetAllInvoicesReport(DateTime pStartDate, DateTime pEndDate,  AllInvoicesSelectionStruct pInvoicesInfo)
		{
			// vSheetName is assigned twice. The first value names the ClosedXML sheet, and the
			// second, set in the branches below, is the name passed to Converter.ConvertFromExcel.
			// For All these differ ("All Invoices" and then "Invoices").
			string				vSheetName	= "";
			List< string >		vRemarkList = new List< string >();
			
			if(pInvoicesInfo.Entity == (int) Entity.All) vSheetName = "All Invoices";
			else if(pInvoicesInfo.Entity == (int) Entity.Guest) vSheetName = "Guest Invoices";
			else if(pInvoicesInfo.Entity == (int) Entity.Account) vSheetName = "Account Invoices";
			else if(pInvoicesInfo.Entity == (int) Entity.Company) vSheetName = "Company Invoices";

            // The sheet must exist before any get*Invoices call, because those calls write headers
            // and rows into mExcelView.
            mExcelView = new ClosedXML(vSheetName);
			
			// These fields must be set before the get*Invoices calls, which read them instead of
			// taking parameters.
			mInvoicesInfo	= pInvoicesInfo;
			mStartDate		= pStartDate;
			mEndDate		= pEndDate;
			mSummarisedBy	= pInvoicesInfo.SummarisedBy;
			mByDates		= pInvoicesInfo.ByDate;

			if(pInvoicesInfo.Entity == (int) Entity.All)
			{
				// Remark lines are only supplied for the All selection. The other selections pass
				// an empty list to the converter.
				vRemarkList =  new List<string>(new string[]
					{"This report lists all invoices with an effective or creation date that falls within the period selected.",
					 "The effective date is the date that appears on the invoice. It is set as the creation date unless altered.",
					 "The report can be filtered by guest, account, company or all invoices.",
					 "The report can be summarized by product or product type.",
					 "All sales(charges), expenses and payments are detailed for each invoice."});

				vSheetName		= "Invoices";
				getAllInvoices();
			}
			else if(pInvoicesInfo.Entity == (int) Entity.Guest)
			{
				vSheetName		= "Guest Invoices";
				getGuestInvoices();
			}
			else if(pInvoicesInfo.Entity == (int) Entity.Account)
			{
				vSheetName		= "Account Invoices";
				getAccountInvoices();
			}
			else if(pInvoicesInfo.Entity == (int) Entity.Company)
			{
				vSheetName		= "Company Invoices";
				getCompanyInvoices();
			}
			
			// Receives whatever getInvoices wrote. If no amount columns were found, that is only
			// the header row.
			return Converter.ConvertFromExcel(mExcelView, vSheetName, vRemarkList, pStartDate,pEndDate);
		}


		/// <summary>
		/// gets all invoices filtered only according to the dataes chosen
		/// </summary>
		private void getAllInvoices()
		{
			// Empty WHERE and JOIN fragments, so only the date clause and the not-cancelled check
			// filter the invoices.
			getInvoices("", "");
		}


		/// <summary>
		/// gets all invoices filtered only according to all guests
		/// </summary>
		private void getGuestInvoices()
		{
			string vWhereStr	= "";

			// A guest invoice here is one with no account attached. The fragment starts with AND
			// because it is appended after the date clause.
			vWhereStr =	" AND SdInvoices.AccountID IS NULL ";

			getInvoices(vWhereStr, "");
		}


		/// <summary>
		/// gets all invoices filtered only according to all accounts
		/// </summary>
		private void getAccountInvoices()
		{
			string			vWhereStr	= "";
			string			vJoinStr	= "";
			
			// Joins the shared accounts table, resolved through GarletorCache, and the account
			// types table. The WHERE fragment below needs AccountTypeID from that join. The same
			// JOIN text is also passed to the distinct-ID queries, so column discovery uses the
			// same filter as the rows.
			vJoinStr =	" LEFT OUTER JOIN " + GarletorCache.GetSharedTableName("SdAccounts") + " (NOLOCK) ON " + GarletorCache.GetSharedTableName("SdAccounts") + ".AccountID = SdInvoices.AccountID " +
						" LEFT OUTER JOIN SdlAccountTypes (NOLOCK) ON " + GarletorCache.GetSharedTableName("SdAccounts") + ".AccountTypeID = SdlAccountTypes.AccountTypeID ";
			
			// Keeps invoices whose account has type ID 2 or 7. getCompanyInvoices uses the
			// complement of this filter.
			vWhereStr =	" AND SdInvoices.AccountID IS NOT NULL " +
						" AND ( " + GarletorCache.GetSharedTableName("SdAccounts") + ".AccountTypeID = " + 2 + " OR " + GarletorCache.GetSharedTableName("SdAccounts") + ".AccountTypeID    = " + 7 + " ) ";

			getInvoices(vWhereStr, vJoinStr);
		}


		/// <summary>
		/// gets all invoices filtered only according to all companies
		/// </summary>
		private void getCompanyInvoices()
		{
			string		vWhereStr	= "";
			string		vJoinStr	= "";

			// Same joins as getAccountInvoices, needed so that AccountTypeID can be tested.
			vJoinStr =	" LEFT OUTER JOIN " + GarletorCache.GetSharedTableName("SdAccounts") + " (NOLOCK) ON " + GarletorCache.GetSharedTableName("SdAccounts") + ".AccountID = SdInvoices.AccountID " +
						" LEFT OUTER JOIN SdlAccountTypes (NOLOCK) ON " + GarletorCache.GetSharedTableName("SdAccounts") + ".AccountTypeID = SdlAccountTypes.AccountTypeID ";
			
			// Keeps invoices with an account whose type is neither 2 nor 7, so every invoice with
			// an account falls into exactly one of the account and company selections.
			vWhereStr =	" AND SdInvoices.AccountID IS NOT NULL " +
						" AND " + GarletorCache.GetSharedTableName("SdAccounts") + ".AccountTypeID <> " + 2  + 
						" AND " + GarletorCache.GetSharedTableName("SdAccounts") + ".AccountTypeID <>  " + 7;

			getInvoices(vWhereStr, vJoinStr);
		}


		/// <summary>
		/// gets all invoices filtered according to the criteria for the type of invoices chosen
		/// </summary>
		/// <param name="pWhereStr"> the criteria for the type of invoices chosen</param>
		/// <param name="pJoinStr"> the join statement needed by the criteria</param>
		private void getInvoices(string pWhereStr, string pJoinStr)
		{
			// vArraySize counts the amount columns: each non-empty group adds its item count plus
			// one Total column. For example, 3 products and 2 payment types give (3+1)+(2+1)=7.
			// printInvoices uses this to know how many query columns to read.
			int			vArraySize	= 0;
			string		vSqlString	= "";
			myNameIDItem[]		vProductsArray		= null;
			myNameIDItem[]		vProductTypeArray	= null;
			myNameIDItem[]		vLeviesArray		= null;
			myNameIDItem[]		vExpensesArray		= null;
			myNameIDItem[]		vPaymentsArray		= null;

			// Passes false, so only non-cancelled invoices are scanned. Any group with no matching
			// IDs comes back null and gets no columns.
			getAllDistinctArrays(mStartDate, mEndDate, pWhereStr, pJoinStr, false, out vProductsArray, out vLeviesArray, out vExpensesArray, out vPaymentsArray);

			if(vProductsArray != null)
			{
				// More than 200 products, or an explicit ProductType choice, replaces the product
				// columns with product type columns. mSummarisedBy is overwritten to record that
				// switch.
				if(vProductsArray.Length > 200 || mSummarisedBy == (int) SummarisedBy.ProductType)
				{
					mSummarisedBy	= (int) SummarisedBy.ProductType;
					vProductTypeArray	= getDistinctProdTypesArray(vProductsArray);
					vProductsArray		= null;
				}
			}

			// Header row. Columns 1 to 6 are fixed, so the first amount column is always column 7,
			// which printInvoices relies on.
			mCol=1;

			mExcelView.setRowFontBold(mRow);

			mExcelView.setColFontSize(mCol,8);
			mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Left);
			mExcelView.setCellValue(mRow,mCol++,"Invoice No.");

			
			mExcelView.setColWidth(mCol,12);
			mExcelView.setColFontSize(mCol,8);			
			mExcelView.setColFormat(mCol,"dd/MM/yyyy");
			mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Left);
			mExcelView.setCellValue(mRow,mCol++,"Capture Date");
            
            mExcelView.setColWidth(mCol, 12);
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Effective Date");

            mExcelView.setColWidth(mCol, 12);
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Arrivals Date");
			
			mExcelView.setColWidth(mCol,8);
			mExcelView.setColFontSize(mCol,8);
			mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Left);
			mExcelView.setCellValue(mRow,mCol++,"Folio");

			mExcelView.setColWidth(mCol,18);
			mExcelView.setColFontSize(mCol,8);
			mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Left);
			mExcelView.setCellValue(mRow,mCol++,"Payment Responsibility");

			// Only one of vProductsArray and vProductTypeArray is non-null at this point, so
			// exactly one of these two branches writes the sales columns.
			if(vProductsArray != null)
			{
				for(int i=0; i<vProductsArray.Length; i++)
				{
					mExcelView.setColFontSize(mCol,8);
					mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Right);
					mExcelView.setColWidth(mCol,17);
                    mExcelView.setColFormat(mCol,mExcelView.getCurrencyFormat());
					mExcelView.setCellValue(mRow,mCol++, vProductsArray[i].mName);
				}

				// Each group ends with a bold Total column. Its SQL counterpart is the "IS NOT
				// NULL" subquery appended after that group's loop.
				mExcelView.setColFontBold(mCol);
				mExcelView.setColFontSize(mCol,8);
				mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Right);
				mExcelView.setColWidth(mCol,17);
                mExcelView.setColFormat(mCol,mExcelView.getCurrencyFormat());
				mExcelView.setCellValue(mRow,mCol++,"Total");

				// Adds this group's columns plus its Total column to the amount column count.
				vArraySize += vProductsArray.Length + 1;
			}
			else if(vProductTypeArray != null)
			{
				for(int i=0; i<vProductTypeArray.Length; i++)
				{
					mExcelView.setColFontSize(mCol,8);
					mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Right);
					mExcelView.setColWidth(mCol,17);
                    mExcelView.setColFormat(mCol,mExcelView.getCurrencyFormat());
					mExcelView.setCellValue(mRow,mCol++, vProductTypeArray[i].mName);
				}

				mExcelView.setColFontBold(mCol);
				mExcelView.setColFontSize(mCol,8);
				mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Right);
				mExcelView.setColWidth(mCol,17);
                mExcelView.setColFormat(mCol,mExcelView.getCurrencyFormat());
				mExcelView.setCellValue(mRow,mCol++,"Total");

				vArraySize += vProductTypeArray.Length + 1;
			}

			if(vLeviesArray != null)
			{
				for(int i=0; i<vLeviesArray.Length; i++)
				{
					mExcelView.setColFontSize(mCol,8);
					mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Right);
					mExcelView.setColWidth(mCol,17);
                    mExcelView.setColFormat(mCol,mExcelView.getCurrencyFormat());
					mExcelView.setCellValue(mRow,mCol++, vLeviesArray[i].mName);
				}

				mExcelView.setColFontBold(mCol);
				mExcelView.setColFontSize(mCol,8);
				mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Right);
				mExcelView.setColWidth(mCol,17);
                mExcelView.setColFormat(mCol,mExcelView.getCurrencyFormat());
				mExcelView.setCellValue(mRow,mCol++,"Total");

				vArraySize += vLeviesArray.Length + 1;
			}

			if(vExpensesArray != null)
			{
				for(int i=0; i<vExpensesArray.Length; i++)
				{
					mExcelView.setColFontSize(mCol,8);
					mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Right);
					mExcelView.setColWidth(mCol,17);
                    mExcelView.setColFormat(mCol,mExcelView.getCurrencyFormat());
					mExcelView.setCellValue(mRow,mCol++, vExpensesArray[i].mName);
				}

				mExcelView.setColFontBold(mCol);
				mExcelView.setColFontSize(mCol,8);
				mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Right);
				mExcelView.setColWidth(mCol,17);
                mExcelView.setColFormat(mCol,mExcelView.getCurrencyFormat());
				mExcelView.setCellValue(mRow,mCol++,"Total");

				vArraySize += vExpensesArray.Length + 1;
			}

			if(vPaymentsArray != null)
			{
				for(int i=0; i<vPaymentsArray.Length; i++)
				{
					mExcelView.setColFontSize(mCol,8);
					mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Right);
					mExcelView.setColWidth(mCol,17);
                    mExcelView.setColFormat(mCol,mExcelView.getCurrencyFormat());
					mExcelView.setCellValue(mRow,mCol++, vPaymentsArray[i].mName);
				}

				mExcelView.setColFontBold(mCol);
				mExcelView.setColFontSize(mCol,8);
				mExcelView.setColAlignment(mCol, System.Windows.Forms.HorizontalAlignment.Right);
				mExcelView.setColWidth(mCol,17);
                mExcelView.setColFormat(mCol,mExcelView.getCurrencyFormat());
				mExcelView.setCellValue(mRow,mCol++,"Total");

				vArraySize += vPaymentsArray.Length + 1;
			}

			// Data rows start on the row below the header.
			mRow++;

			// Subqueries are appended in the same group order as the header columns: products or
			// product types, then levies, expenses and payments. Changing one order without the
			// other would put amounts under the wrong headings.
			if(vProductsArray != null)
			{
				for(int i=0; i<vProductsArray.Length; i++)
				{
					// A correlated subquery that sums the non-cancelled invoice-transaction
					// amounts of the current invoice for one product ID. Each ends with a comma so
					// the next subquery can follow.
					vSqlString += "( SELECT SUM(SxInvoiceTransaction.Amount) FROM SxInvoiceTransaction (NOLOCK) " +
						" LEFT OUTER JOIN SdTransactions (NOLOCK) ON SxInvoiceTransaction.TransactionID = SdTransactions.TransactionID " +
						" WHERE SxInvoiceTransaction.InvoiceID = SdInvoices.InvoiceID " +
						" AND SxInvoiceTransaction.IsCancelled = " + DatabaseHandler.SQLBoolean(false) + 
						" AND SdTransactions.ProductID = "  + vProductsArray[i].mID 	+ " ),";
				}

				// The group Total sums every non-cancelled line of the invoice that has any
				// product, not just the listed ones.
				vSqlString += "( SELECT SUM (SxInvoiceTransaction.Amount) FROM SxInvoiceTransaction (NOLOCK) "+ 
					" LEFT OUTER JOIN SdTransactions (NOLOCK) ON SxInvoiceTransaction.TransactionID = SdTransactions.TransactionID " +
					" WHERE SxInvoiceTransaction.InvoiceID = SdInvoices.InvoiceID " +
					" AND SxInvoiceTransaction.IsCancelled = " + DatabaseHandler.SQLBoolean(false) + 
					" AND SdTransactions.ProductID IS NOT NULL),";
			}
			else if(vProductTypeArray != null)
			{
				for(int i=0; i<vProductTypeArray.Length; i++)
				{
					// For a product type, the sum covers every product whose ProductTypeID
					// matches, using an IN subquery on SdlProducts.
					vSqlString += "( SELECT SUM(SxInvoiceTransaction.Amount) FROM SxInvoiceTransaction (NOLOCK) " +
						" LEFT OUTER JOIN SdTransactions (NOLOCK) ON SxInvoiceTransaction.TransactionID = SdTransactions.TransactionID " +
						" WHERE SxInvoiceTransaction.InvoiceID = SdInvoices.InvoiceID " +
						" AND SxInvoiceTransaction.IsCancelled = " + DatabaseHandler.SQLBoolean(false) + 
						" AND SdTransactions.ProductID IN (SELECT ProductId FROM SdlProducts WHERE SdlProducts.ProductTypeID = " + vProductTypeArray[i].mID + ")),";
				}

				vSqlString	+= "( SELECT SUM (SxInvoiceTransaction.Amount) FROM SxInvoiceTransaction (NOLOCK) "+ 
					" LEFT OUTER JOIN SdTransactions (NOLOCK) ON SxInvoiceTransaction.TransactionID = SdTransactions.TransactionID " +
					" WHERE SxInvoiceTransaction.InvoiceID = SdInvoices.InvoiceID " +
					" AND SxInvoiceTransaction.IsCancelled = " + DatabaseHandler.SQLBoolean(false) + 
					" AND SdTransactions.ProductID IS NOT NULL),";
			}

			if(vLeviesArray != null)
			{
				for(int i=0; i<vLeviesArray.Length; i++)
				{
					vSqlString	+= "( SELECT SUM(SxInvoiceTransaction.Amount) FROM SxInvoiceTransaction (NOLOCK) " +
						" LEFT OUTER JOIN SdTransactions (NOLOCK) ON SxInvoiceTransaction.TransactionID = SdTransactions.TransactionID " +
						" WHERE SxInvoiceTransaction.InvoiceID = SdInvoices.InvoiceID " +
						" AND SxInvoiceTransaction.IsCancelled = " + DatabaseHandler.SQLBoolean(false) + 
						" AND SdTransactions.LevyID = "  + vLeviesArray[i].mID 	+ " ),";
				}

				vSqlString	+= "(SELECT SUM(SxInvoiceTransaction.Amount) FROM SxInvoiceTransaction (NOLOCK) "+ 
					" LEFT OUTER JOIN SdTransactions (NOLOCK) ON SxInvoiceTransaction.TransactionID = SdTransactions.TransactionID " +
					" WHERE SxInvoiceTransaction.InvoiceID = SdInvoices.InvoiceID " +
					" AND SxInvoiceTransaction.IsCancelled = " + DatabaseHandler.SQLBoolean(false) + 
					" AND SdTransactions.LevyID IS NOT NULL ),";
			}

			if(vExpensesArray != null)
			{
				for(int i=0; i<vExpensesArray.Length; i++)
				{
					vSqlString	+= "( SELECT SUM(SxInvoiceTransaction.Amount) FROM SxInvoiceTransaction (NOLOCK) " +
						" LEFT OUTER JOIN SdTransactions (NOLOCK) ON SxInvoiceTransaction.TransactionID = SdTransactions.TransactionID " +
						" WHERE SxInvoiceTransaction.InvoiceID = SdInvoices.InvoiceID " +
						" AND SxInvoiceTransaction.IsCancelled = " + DatabaseHandler.SQLBoolean(false) + 
						" AND SdTransactions.ExpenseTypeID = "  + vExpensesArray[i].mID 	+ " ),";
				}

				vSqlString	+= "(SELECT SUM(SxInvoiceTransaction.Amount) FROM SxInvoiceTransaction (NOLOCK) "+ 
					" LEFT OUTER JOIN SdTransactions (NOLOCK) ON SxInvoiceTransaction.TransactionID = SdTransactions.TransactionID " +
					" WHERE SxInvoiceTransaction.InvoiceID = SdInvoices.InvoiceID " +
					" AND SxInvoiceTransaction.IsCancelled = " + DatabaseHandler.SQLBoolean(false) + 
					" AND SdTransactions.ExpenseTypeID IS NOT NULL ),";
			}

			if(vPaymentsArray != null)
			{
				for(int i=0; i<vPaymentsArray.Length; i++)
				{
					vSqlString	+= "( SELECT SUM(SxInvoiceTransaction.Amount) FROM SxInvoiceTransaction (NOLOCK) " +
						" LEFT OUTER JOIN SdTransactions (NOLOCK) ON SxInvoiceTransaction.TransactionID = SdTransactions.TransactionID " +
						" WHERE SxInvoiceTransaction.InvoiceID = SdInvoices.InvoiceID " +
						" AND SxInvoiceTransaction.IsCancelled = " + DatabaseHandler.SQLBoolean(false) + 
						" AND SdTransactions.PaymentTypeID = "  + vPaymentsArray[i].mID 	+ " ),";
				}

				vSqlString	+= "(SELECT SUM(SxInvoiceTransaction.Amount) FROM SxInvoiceTransaction (NOLOCK) " +
					" LEFT OUTER JOIN SdTransactions (NOLOCK) ON SxInvoiceTransaction.TransactionID = SdTransactions.TransactionID " +
					" WHERE SxInvoiceTransaction.InvoiceID = SdInvoices.InvoiceID " +
					" AND SxInvoiceTransaction.IsCancelled = " + DatabaseHandler.SQLBoolean(false) + 
					" AND SdTransactions.PaymentTypeID IS NOT NULL ),";
			}

			if(vSqlString.Length > 0)
			{
				// Drops the trailing comma left by the last subquery. If every group was empty the
				// string stays empty, printInvoices is skipped, and only the header row is in the
				// sheet.
				vSqlString = vSqlString.Remove(vSqlString.Length-1,1);
				
				printInvoices(mStartDate, mEndDate, vSqlString, pWhereStr, pJoinStr, false, vArraySize);
			}
		}
		/// <summary>
		/// extracts all products, levies, expenses and payments available from the database table which
		/// match the criteria for the period selected and returns them as arrays
		/// </summary>
		/// <param name="pStartDate"> the starting date of the period selected</param>
		/// <param name="pEndDate"> the ending date of the period selected</param>
		/// <param name="pWhereStr"> the criteria for the type of invoices chosen</param>
		/// <param name="pJoinStr"> the join statement needed by the criteria</param>
		/// <param name="pIsCancelled"> to add into the criteria whether to get cancelled ivoices or not</param>
		/// <param name="productsArray"> array of all products</param>
		/// <param name="leviesArray"> array of all levies</param>
		/// <param name="expensesArray"> array of all expenses</param>
		/// <param name="paymentsArray"> array of all payments</param>
		private void getAllDistinctArrays(DateTime pStartDate, DateTime pEndDate, string pWhereStr, string pJoinStr, bool pIsCancelled,
			out myNameIDItem[] productsArray,out myNameIDItem[] leviesArray, out myNameIDItem[] expensesArray, out myNameIDItem[]	paymentsArray)
		{
			// Runs four discovery queries through getDistinctProdExpPayIDs, one per transaction
			// kind. Each passes the ID column name and a scalar subquery that supplies the display
			// name for that ID.
			string		vSelectStr	= "";
			string		vFieldStr	= "";
			string		vOrderStr	= "";

			// The out parameters start as null. Each one stays null when its query finds no
			// matching IDs.
			productsArray = expensesArray = paymentsArray	= leviesArray = null;

			// A product's display name is its Name and Description joined with " - ".
			vSelectStr	= " (SELECT (SdlProducts.Name + ' - ' + SdlProducts.Description) FROM SdlProducts (NOLOCK) WHERE SdlProducts.ProductID = SdTransactions.ProductID) AS Product";
			vFieldStr	= "ProductID";
			vOrderStr	= "";
			productsArray = getDistinctProdExpPayIDs(vSelectStr, pJoinStr, vFieldStr, pStartDate, pEndDate, pIsCancelled, pWhereStr, vOrderStr);

			vSelectStr = " (SELECT SdlExpenseTypes.Name FROM SdlExpenseTypes (NOLOCK) WHERE SdlExpenseTypes.ExpenseTypeID = SdTransactions.ExpenseTypeID) AS Expense";
			vFieldStr	= "ExpenseTypeID";
			vOrderStr	= "";
			expensesArray  = getDistinctProdExpPayIDs(vSelectStr, pJoinStr, vFieldStr, pStartDate, pEndDate, pIsCancelled, pWhereStr, vOrderStr);

			vSelectStr	= " (SELECT SdlPaymentTypes.Name FROM SdlPaymentTypes (NOLOCK) WHERE SdlPaymentTypes.PaymentTypeID = SdTransactions.PaymentTypeID) AS Payment";
			vFieldStr	= "PaymentTypeID";
			vOrderStr	= "";
			paymentsArray = getDistinctProdExpPayIDs(vSelectStr, pJoinStr, vFieldStr, pStartDate, pEndDate, pIsCancelled, pWhereStr, vOrderStr);

			vSelectStr	= " (SELECT SdlLevies.Name FROM SdlLevies (NOLOCK) WHERE SdlLevies.LevyID = SdTransactions.LevyID) AS Levy";
			vFieldStr	= "LevyID";
			vOrderStr	= "";
			leviesArray = getDistinctProdExpPayIDs(vSelectStr, pJoinStr, vFieldStr, pStartDate, pEndDate, pIsCancelled, pWhereStr, vOrderStr);
		}
		/// <summary>
		/// extracts the products, expenses, payments or levies according to the criteria in the where statement which were billed for the period selected
		/// and return an array of these items
		/// </summary>
		/// <param name="pSelectStr"> the column holding the name to select from the database</param>
		/// <param name="pJoinStr"> the join statement with the Transaction Table</param>
		/// <param name="pFieldName"> The Unique Identifier of that Column (ProductID, ExpenseTypeID, PaymentTypeID or LevyID)</param>
		/// <param name="pStartDate"> The strting date of the period selected</param>
		/// <param name="pEndDate"> The ending date of the period selected</param>
		/// <param name="pIsCancelled"> to add into the criteria whether to get cancelled ivoices or not</param>
		/// <param name="pWhereStr"> the where statement to filter out all necessary invoices</param>
		private myNameIDItem[] getDistinctProdExpPayIDs(string pSelectStr, string pJoinStr, string pFieldName,
			DateTime pStartDate, DateTime pEndDate, bool pIsCancelled, string pWhereStr, string pOrderStr)
		{
			// Uses two queries. The first counts the distinct IDs to size the result array, and
			// the second fetches each ID with its name. Returns null when the count is zero.
			int			vIndex				= 0;
			int			vCount				= 0;
			myNameIDItem[]		vItems				= null;
			string		vSqlString			= "";
			string		vWhereDates			= "";

			// Picks the date clause from mByDates. printInvoices builds the same choice, so both
			// see the same invoices. The text uses @StartDate and @EndDate, which are bound as
			// parameters below.
			if(mByDates == (int) ByDate.EffectiveDate)
			{
				vWhereDates = " AND SdInvoices.IssueDate  >=@StartDate AND SdInvoices.IssueDate  <=@EndDate ";
			}
			else if(mByDates ==  (int) ByDate.Cancelled)
			{
				vWhereDates = " AND ((SdInvoices.ReservationID IS NULL AND SdInvoices.DateCreated  >=@StartDate AND SdInvoices.DateCreated  <=@EndDate) OR SdInvoices.ReservationID in (Select ReservationID From SdReservations (NOLOCK) Where  SdReservations.DateArrival  >=@StartDate AND SdReservations.DateArrival  <=@EndDate)) ";
			}
			else
			{
				vWhereDates = " AND SdInvoices.DateCreated  >=@StartDate AND SdInvoices.DateCreated  <=@EndDate ";
			}

			// Counts distinct non-null values of pFieldName over transactions linked to invoices
			// that match the cancelled flag, the date clause and the caller's WHERE and JOIN
			// fragments.
			vSqlString =    "SELECT COUNT (DISTINCT SdTransactions." + pFieldName + " ) FROM SdTransactions (NOLOCK) " +
				" INNER JOIN SxInvoiceTransaction (NOLOCK) ON SxInvoiceTransaction.TransactionID = SdTransactions.TransactionID " +
				" INNER JOIN SdInvoices           (NOLOCK) ON SdInvoices.InvoiceID               = SxInvoiceTransaction.InvoiceID" +
				pJoinStr +
				"  WHERE SdInvoices.IsCancelled =  " + DatabaseHandler.SQLBoolean(pIsCancelled) +  " AND SdTransactions." + pFieldName + " IS NOT NULL " +
				vWhereDates + pWhereStr;

			try
			{
				List< DBParam >		vDBParamList    = new List< DBParam >();
				DBParam			    param           = new DBParam();
				DataTable		    vReader;
				
				param.Name	    = "@StartDate";
				param.DBType    = DbType.DateTime;
				// The start is truncated to midnight, and the end becomes 23:59:59 of the end day.
				// An end date at 15:30, for example, still includes invoices from later that same
				// day.
				param.Value	    = pStartDate.Date;
				vDBParamList.Add(param);

				param.Name	    = "@EndDate";
				param.DBType    = DbType.DateTime;
				param.Value	    = pEndDate.Date.AddDays(1).AddSeconds(-1);
				vDBParamList.Add(param);

				vReader     = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(vSqlString, vDBParamList));

				// The count is read only when the returned value is an int. Otherwise vCount stays
				// 0 and the method returns null.
				if (vReader.Rows[0].ItemArray[0].GetType() == typeof(int))
				{
					vCount      = Convert.ToInt32(vReader.Rows[0].ItemArray[0]);
				}
			}
			catch(Exception ex)
			{
				// Rethrown with the same message, keeping the original as the inner exception.
				throw new Exception(ex.Message, ex);
			}
				
			if(vCount > 0)
			{
				// pSelectStr adds the name as a second column, so r[0] is the ID and r[1] is the
				// name in the loop below.
				vSqlString =    "SELECT DISTINCT SdTransactions." + pFieldName + " ," + pSelectStr + " FROM SdTransactions (NOLOCK) " +
					" INNER JOIN SxInvoiceTransaction (NOLOCK) ON SxInvoiceTransaction.TransactionID = SdTransactions.TransactionID " +
					" INNER JOIN SdInvoices           (NOLOCK) ON SdInvoices.InvoiceID               = SxInvoiceTransaction.InvoiceID" +
					pJoinStr +
					" WHERE SdInvoices.IsCancelled =  " + DatabaseHandler.SQLBoolean(pIsCancelled) + " AND SdTransactions." + pFieldName + " IS NOT NULL " +
					vWhereDates + pWhereStr + pOrderStr;

				try
				{
					List< DBParam >		vDBParamList    = new List< DBParam >();
					DBParam			    param           = new DBParam();
                    
					param.Name	    = "@StartDate";
					param.DBType    = DbType.DateTime;
					param.Value	    = pStartDate.Date;
					vDBParamList.Add(param);

					param.Name	    = "@EndDate";
					param.DBType    = DbType.DateTime;
					param.Value	    = pEndDate.Date.AddDays(1).AddSeconds(-1);
					vDBParamList.Add(param);
					
					DataTable		    vReader     = HelperClass.GetDataSetTable(HelperClass.GetDataSet2(vSqlString, vDBParamList));
					
					// Sized from the first query's count, so there is one slot for each distinct
					// ID that query found.
					vItems = new myNameIDItem[vCount];

					foreach(DataRow r in vReader.Rows)
					{
						// Where Utils.SQLObjectGetId gives -1 for the value, the ID is stored as
						// 0. The name is trimmed before use as a column header.
						vItems[vIndex].mID		 = Utils.SQLObjectGetId(r[0]) == -1 ? 0 : Convert.ToInt32(r[0]);
						vItems[vIndex].mName	 = Utils.SQLObjectGetString(r[1]).Trim();
                    
						vIndex++;
					}				
				}
				catch(Exception ex)
				{
					throw new Exception(ex.Message, ex);
				}
			}

			return vItems;
		}
		/// <summary>
		/// print all invocies which match the criteria selected and within the date selected as per pSqlString
		/// </summary>
		/// <param name="pStartDate"> The starting date of the period selected</param>
		/// <param name="pEndDate"> The ending date of the period selected</param>
		/// <param name="pSqlString"> contains the name of the columns to select from the databse</param>
		/// <param name="pWhereStr"> the criteria to filter out the types of invoices demanded</param>
		/// <param name="pJoinString"> the join statement with the transaction table</param>
		/// <param name="pIsCancelled"> whether to load cancelled invoices or not</param>
		/// <param name="pArraySize"> the number of amount columns selected</param>
		private void printInvoices(DateTime pStartDate, DateTime pEndDate, string pSqlString, string pWhereStr, string pJoinString, bool pIsCancelled, int pArraySize)
		{
			// Runs the main invoice query and writes one sheet row per invoice, keeping a running
			// total for each amount column. Once all rows are written, it adds a bold totals row.
			decimal		vAmount;
            vAmount     = 0;
			// Query columns 0 to 6 are fixed invoice fields, so the amount columns start at index
			// 7. In the sheet, six fixed columns come first, so the first amount column is also
			// sheet column 7. Both loops use this one value.
			int			vItemCountStart		= 7;
			bool		vItemsPrinted		= false;
			// One running total per amount column, indexed from 0. Index 0 matches query column 7.
			decimal[]	vProductTotals		= new decimal[pArraySize];
			string		vWhereDates			= "";

			if(mByDates == (int) ByDate.EffectiveDate)
			{
				vWhereDates = " AND SdInvoices.IssueDate  >=@StartDate AND SdInvoices.IssueDate  <=@EndDate ";
			}
			else if(mByDates ==  (int) ByDate.Cancelled)
			{
				// The same three-way date choice as in getDistinctProdExpPayIDs, so the rows match
				// the columns that were discovered.
				vWhereDates = " AND ((ReservationID IS NULL AND SdInvoices.DateCreated  >=@StartDate AND SdInvoices.DateCreated  <=@EndDate) OR SdInvoices.ReservationID in (Select ReservationID From SdReservations (NOLOCK) Where  SdReservations.DateArrival  >=@StartDate AND SdReservations.DateArrival  <=@EndDate)) ";
            }
			else
            {
				vWhereDates = " AND SdInvoices.DateCreated  >=@StartDate AND SdInvoices.DateCreated  <=@EndDate ";
            }

			try
			{
				// Result columns in order: InvoiceID, DateCreated, IssueDate, the reservation's
				// arrival date, ReservationID, the account name, and the reservation contact's
				// first and last name. These are followed by the pSqlString subqueries. Rows are
				// ordered by invoice number.
				string vSqlString = "SELECT SdInvoices.InvoiceID, SdInvoices.DateCreated , SdInvoices.IssueDate ," +
					"(SELECT SdReservations.DateArrival FROM SdReservations (NOLOCK) WHERE SdReservations.ReservationID = SdInvoices.ReservationID) AS Arrival," +
					"SdInvoices.ReservationID, (SELECT " + GarletorCache.GetSharedTableName("SdAccounts") + ".Name FROM " + GarletorCache.GetSharedTableName("SdAccounts") +
					" (NOLOCK) WHERE SdInvoices.AccountID = " + GarletorCache.GetSharedTableName("SdAccounts") + ".AccountID AND SdInvoices.AccountID IS NOT NULL), " +
					" (SELECT Firstname + ' ' + Lastname From " + GarletorCache.GetSharedTableName("SdContacts") + " (NOLOCK) WHERE ContactID =" +
					"(Select ContactID From SdReservations (NOLOCK) Where ReservationID = SdInvoices.ReservationID)), " +
					pSqlString + " FROM SdInvoices (NOLOCK) " + pJoinString +
					" WHERE SdInvoices.IsCancelled = " +  DatabaseHandler.SQLBoolean(pIsCancelled) + vWhereDates + pWhereStr + " ORDER BY SdInvoices.InvoiceID ";

				List< DBParam >		vDBParamList    = new List< DBParam >();
				DBParam			    param           = new DBParam();

				param.Name	    = "@StartDate";
				param.DBType    = DbType.DateTime;
				param.Value	    = pStartDate.Date;
				vDBParamList.Add(param);

				param.Name	    = "@EndDate";
				param.DBType    = DbType.DateTime;
				param.Value	    = pEndDate.Date.AddDays(1).AddSeconds(-1);
				vDBParamList.Add(param);

                foreach (DataRow r in HelperClass.GetDataSetTable(HelperClass.GetDataSet2(vSqlString, vDBParamList)).Rows)
				{
					vItemsPrinted = true;

					// Each invoice row starts again at column 1. The six fixed columns are written
					// in header order.
					mCol = 1;
					// invoice no
					mExcelView.setCellValue(mRow,mCol++,Utils.SQLObjectGetId(r[0]));

					// capture date
					mExcelView.setCellValue(mRow,mCol++,Utils.SQLObjectGetDateTime(r[1]).ToString());

					// effective date
					mExcelView.setCellValue(mRow,mCol++,Utils.SQLObjectGetDateTime(r[2]).ToString());

					// Arrivals date
					mExcelView.setCellValue(mRow,mCol++, Utils.SQLObjectGetDateTime(r[3]).ToString());

					// folio
					mExcelView.setCellValue(mRow,mCol++, 
						(Utils.SQLObjectGetId(r[4]) == -1 ? "" : Utils.SQLObjectGetId(r[4]).ToString()));

					// Payment responsibility is the account name if there is one, otherwise the
					// reservation contact's name. It falls back to "Guest" when both are empty.
					if(Utils.SQLObjectGetString(r[5]) == "")
					{
						mExcelView.setCellValue(mRow,mCol++,
							(Utils.SQLObjectGetString(r[6]) != "" 
							? 
							Utils.SQLObjectGetString(r[6]).Trim()
							:
							"Guest"));
							
					}
					else
					{
						mExcelView.setCellValue(mRow,mCol++,Utils.SQLObjectGetString(r[5]).Trim());
					}
					// Reads pArraySize amount columns from index 7. With pArraySize 7, for
					// example, it reads r[7] to r[13] into totals 0 to 6 and sheet columns 7 to
					// 13.
					for(int i=vItemCountStart; i<pArraySize+vItemCountStart; i++)
					{
						vAmount = Utils.SQLObjectGetDecimal(r[i]);
						vProductTotals[i-vItemCountStart]+= vAmount;
						
						mExcelView.setCellValue(mRow,mCol++,vAmount);
					}

					mRow++;
				}

				// The totals row is written only if at least one invoice row was printed. After
				// the loop, mRow already points at the empty row below the data.
				if(vItemsPrinted)
				{
					mExcelView.setRowFontBold(mRow);
					// The totals start in sheet column 7, under the first amount column. The fixed
					// columns are left blank on this row.
					mCol = vItemCountStart;

					foreach(decimal vItemTotal in vProductTotals)
					{
						mExcelView.setCellValue(mRow,mCol++,vItemTotal);
					}
				}
			}
			catch(Exception ex)
			{
				throw new Exception(ex.Message, ex);
			}
		}
		/// <summary>
		/// gets all distinct product type names from the databse for the products given
		/// and returns the result as an array of these product types
		/// </summary>
		/// <param name="pProductsArray">the otherwise possibly long list of products </param>
		private myNameIDItem[] getDistinctProdTypesArray(myNameIDItem[] pProductsArray)
		{
			int				vCount	= 0;
			string			vIds	= "";
			myNameIDItem[]			vItems	= null;
			myNameIDItem[]			vItems2	= null;
			string			vSqlString;

			// Builds a comma-separated ID list for the IN clause, for example IDs 4 and 9 give
			// "4,9" once the trailing comma is removed.
			foreach(myNameIDItem item in pProductsArray)
			{
				vIds += item.mID + ",";
			}

			vIds		= vIds.Remove(vIds.Length-1,1);
			vSqlString = "SELECT DISTINCT SdlProductTypes.ProductTypeID,  SdlProductTypes.Name " +
				" FROM SdlProductTypes (NOLOCK) " +
				" INNER JOIN SdlProducts (NOLOCK) ON SdlProducts.ProductTypeID = SdlProductTypes.ProductTypeID " +
				" WHERE SdlProducts.ProductID IN (" + vIds + ") ORDER BY SdlProductTypes.Name ";

			try
			{
				DataTable			vReader = HelperClass.GetDataSetTable(HelperClass.GetDataSet1(vSqlString, ""));
				// Each listed product has one ProductTypeID, so there can be no more distinct
				// types than products. The product count is therefore a safe upper bound for this
				// buffer.
				vItems = new myNameIDItem[pProductsArray.Length];

				foreach(DataRow r in vReader.Rows)
				{
					vItems[vCount].mID		 = Utils.SQLObjectGetId(r[0]) == -1 ? 0 : Convert.ToInt32(r[0]);
					vItems[vCount].mName	 = Utils.SQLObjectGetString(r[1]).Trim();
					
					vCount++;
				}
			}
			catch(Exception ex)
			{
				throw new Exception(ex.Message, ex);
			}

			// Copies the filled entries into an array of exactly vCount items, so callers see no
			// empty trailing slots.
			vItems2 = new myNameIDItem[vCount];
			for(int i=0; i<vCount; i++)
			{
				vItems2[i] = vItems[i];
			}

			return vItems2;
		}

		/// <summary>
		/// One ID and name pair. mName becomes a column header, and mID is placed into the SQL
		/// filters that build that column's sums.
		/// </summary>
		public struct myNameIDItem
		{
			public int		mID;
			public string	mName;
		}
	}
}
