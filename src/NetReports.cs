/*
 * Fills an Excel template from SQL Server queries. The queries and column labels come from XML
 * report descriptions. NetReport needs a connection string (SetInitstring or SetDefaultInitstring)
 * and a report (SetReport) before Generate is called. Generate finds the report's template, opens
 * an output workbook, runs each table's SQL on one connection and writes every row under the cell
 * marked with each field's label. It then adjusts Sum formulas and saves. The small handle classes
 * hold the Report, reader, array, workbook part and sheet data so that using blocks release them.
 */
using System;
using System.Data.SqlClient;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Reporting.SafeHandles;


namespace TALVETEC {
namespace netreports{
	public class NetReport : IDisposable
	{
		private readonly xmlreport_wrapper.ReportsList m_reportsList;
		private readonly AutoHandle m_report;
		private string m_initstring;
		private string m_reportName;

		/// <summary>
		/// Opens the reports list. A file that does not exist throws.
		/// </summary>
		public NetReport (string reportsListFile)
		{
			m_reportsList = new xmlreport_wrapper.ReportsList(reportsListFile);
			m_report = new AutoHandle();
		}

		public void SetDefaultInitstring ()
		{
			// Takes the initstring element from the reports list, or an empty string when that
			// element is missing.
			m_initstring = m_reportsList.GetProviderInitstring();
		}
		
		public void SetInitstring (string initstring)
		{
			m_initstring = initstring;
		}
		
		public void SetReport (string reportName)
		{
			m_reportName = reportName;
			TALVETEC.xmlreport_wrapper.ReportInfo rtInfo = null;
			// Throws "Error receiving report" when no report has this ID; otherwise the report's
			// location attribute names the XML description loaded below.
			this.m_reportsList.GetReportInfo(ref rtInfo, reportName);
			string reportPath = rtInfo.GetLocation();
			// The temporary handle gives its Report to m_report. op_Assign nulls the temporary, so
			// its Dispose releases nothing, and any Report already in m_report is disposed.
			using (AutoHandle report = new AutoHandle(new TALVETEC.xmlreport_wrapper.Report(reportPath)))
			{
				m_report.op_Assign(report);
			}
		}
		
		public bool Generate (string tmplName, ref string outFilename)
		{
			xmlreport_wrapper.ReportInfo rtInfo = null;
			m_reportsList.GetReportInfo(ref rtInfo, m_reportName);
			xmlreport_wrapper.Template tmplInfo = null;
			rtInfo.GetTemplate(ref tmplInfo, tmplName);
			// A template whose type is not "Excel" makes Generate return false before any file,
			// directory or connection is touched.
			if (tmplInfo.GetTemplateType() != "Excel")
			{
				return false;
			}
			
			System.IO.FileInfo fileInfo = new System.IO.FileInfo(tmplInfo.GetLocation());
			// On entry outFilename names a directory, which is created if absent. On return it
			// holds that directory joined with the template's file name, so "out" plus template
			// "t.xlsx" becomes the combined path out\t.xlsx.
			if (!System.IO.Directory.Exists(outFilename))
			{
				System.IO.Directory.CreateDirectory(outFilename);
			}
			outFilename = System.IO.Path.Combine(outFilename, fileInfo.Name);
			using (ExcelReport.MSExcelReport excelReport = new ExcelReport.MSExcelReport(tmplInfo.GetLocation(), ref outFilename))
			{
				// Counts every "table" element of the loaded report; each one contributes one
				// query and one block of rows.
				int tableCount = this.m_report.op_MemberSelection().GetCountTables();
				using (SqlConnection cn = new SqlConnection(m_initstring))
				{
					cn.Open();
					for (int iTable = 0; iTable < tableCount; iTable = iTable + 1)
					{
						xmlreport_wrapper.Table tblInfo = null;
						this.m_report.op_MemberSelection().GetTable(ref tblInfo, iTable);
						xmlreport_wrapper.FieldsList fieldsList = null;
						tblInfo.GetFieldsList(ref fieldsList);
						// Set when any field of this table was found through its "(INSERT)"
						// marker, which enables MoveCellFromRow for the rows after the first.
						bool bInsertMove = false;
						using (SqlCommand cmd = new SqlCommand(tblInfo.SQL(), cn))
						{
							using (ReaderHandle sqlReader = new ReaderHandle(cmd.ExecuteReader()))
							{
								// A query with no rows leaves the sheet unchanged for this table,
								// but the command is still cancelled and the reader closed below.
								if (sqlReader.op_MemberSelection().Read())
								{
									using (WorkbookPartHandle workbookPart = new WorkbookPartHandle(excelReport.GetWorkbookPart()))
									{
										using (SheetDataHandle sheetData = new SheetDataHandle(excelReport.GetSheetData()))
										{
											int fieldsCount = fieldsList.GetLength();
											
											using (FieldInfoArray listField = new FieldInfoArray(fieldsCount))
											{
												for (int iEl = 0; iEl < fieldsCount; iEl = iEl + 1)
												{
													string colName = fieldsList.GetAttribute(iEl);
													// A field's label is first looked up as the marker
													// "#label" and then as "#label(INSERT)". A field
													// with neither marker stays null in listField and is
													// ignored.
													Cell xlCell = excelReport.FindCell("#" + colName, workbookPart.GetWorkbookPart(), sheetData.GetSheetData());
													bool bFindInsert = false;
													if (xlCell == null)
													{
														xlCell = excelReport.FindCell("#" + colName + "(INSERT)", workbookPart.GetWorkbookPart(), sheetData.GetSheetData());
														if (xlCell != null)
														{
															bFindInsert = true;
														}
													}
													if (xlCell != null)
													{
														try {
															// GetOrdinal throws IndexOutOfRangeException when
															// the result set has no column with this label. The
															// exception is swallowed and the field stays null.
															listField[iEl] = new NetReport.FieldInfo(sqlReader.op_MemberSelection().GetOrdinal(colName), new ExcelReport.CellReference(xlCell.CellReference.Value), bFindInsert);
															if (listField[iEl].IsFindInsert == true)
															{
																bInsertMove = true;
															}
														} catch (IndexOutOfRangeException) {
														}
													}
												}
												bool bFirstRow = true;
												// Gets the cell of each field written in the first
												// row. Its row is what ReplaceValueInFormulas
												// receives once all rows are written.
												ExcelReport.CellReference lastRow = new ExcelReport.CellReference();
												do
												{
													// bMovePending is reset to bInsertMove for each row, so
													// MoveCellFromRow runs at most once per row, on the
													// first written field after the first row.
													bool bMovePending = bInsertMove;
													for (int i = 0; i < fieldsCount; i = i + 1)
													{
														if (listField[i] != null && !sqlReader.op_MemberSelection().IsDBNull(listField[i].Number))
														{
															if (bFirstRow == false)
															{
																if (bMovePending == true)
																{
																	// Called with the row this field is about to be
																	// written to, after earlier records have advanced
																	// its cell, and with a count of 1.
																	excelReport.MoveCellFromRow(listField[i].Cell.GetRow(), 1, sheetData.GetSheetData());
																	bMovePending = false;
																}
															}
															else
															{
																lastRow.op_Assign(listField[i].Cell);
															}
															string text;
															Type type = sqlReader.op_MemberSelection().GetFieldType(listField[i].Number);
															// DateTime columns are written as OLE Automation
															// date numbers, so noon on 31 Dec 1899 becomes 1.5.
															// ToString formats that number with the current
															// culture.
															if (type != null && type.FullName.Equals("System.DateTime"))
															{
																if (!sqlReader.op_MemberSelection().IsDBNull(listField[i].Number))
																{
																	System.DateTime dateTime = sqlReader.op_MemberSelection().GetDateTime(listField[i].Number);
																	text = dateTime.ToOADate().ToString();
																}
																else
																{
																	text = sqlReader.op_MemberSelection().GetValue(listField[i].Number).ToString();
																}
															}
															else
															{
																text = sqlReader.op_MemberSelection().GetValue(listField[i].Number).ToString();
															}
															excelReport.SetValueInCell(text, listField[i].Cell.GetColumn(), listField[i].Cell.GetRow(), sheetData.GetSheetData());
														}
														else if (bFirstRow == true && listField[i] != null)
														{
															excelReport.SetValueInCell("", listField[i].Cell.GetColumn(), listField[i].Cell.GetRow(), sheetData.GetSheetData());
														}
														// Each mapped field moves down one row per record,
														// even when its value was null, so all columns stay
														// on the same record row.
														if (listField[i] != null)
														{
															listField[i].Cell.AddRow(1);
														}
													}
													bFirstRow = false;
												} while (sqlReader.op_MemberSelection().Read());
												excelReport.ReplaceValueInFormulas("Sum", lastRow.GetRow());
											}
										}
									}
								}
								// Cancelling before Close lets the reader close without reading
								// any rows left in the result.
								cmd.Cancel();
								sqlReader.op_MemberSelection().Close();
							}
						}
					}
					// The workbook is saved and closed once, after every table has been written,
					// while the connection is still open.
					excelReport.Save();
					excelReport.Close();
				}
			}
			return true;
		}

		/// <summary>
		/// Clears the connection string and report name, and disposes the current Report. SetReport
		/// and an init string must be set again before Generate.
		/// </summary>
		public void ResetState ()
		{
			m_initstring = null;
			m_reportName = null;
			m_report.reset(null);
		}

		protected virtual void Dispose (bool disposing)
		{
			if (disposing)
			{
				this.m_report.Dispose();
			}
		}

		public void Dispose ()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
		
	
		/// <summary>
		/// Maps one field to its result column ordinal and to the cell where its next value goes.
		/// The constructor copies the cell reference, so AddRow moves only this copy.
		/// </summary>
		public class FieldInfo
		{
			public FieldInfo (int number_, ExcelReport.CellReference cell_, bool bFindInsert_)
			{
				this.number = number_;
				this.cell = new ExcelReport.CellReference(cell_);
				this.bFindInsert = bFindInsert_;
			}
			public int Number
			{
				get
				{
					return this.number;
				}
			}
			public bool IsFindInsert
			{
				get
				{
					return this.bFindInsert;
				}
			}
			public ExcelReport.CellReference Cell
			{
				get
				{
					return this.cell;
				}
			}
			private int number;
			private readonly ExcelReport.CellReference cell;
			private bool bFindInsert;
		}
	}
}
}

namespace Reporting.SafeHandles
{
	/// <summary>
	/// Owns at most one Report at a time. reset and op_Assign dispose the previous Report when it
	/// is replaced, and release hands the Report back without disposing it.
	/// </summary>
	internal class AutoHandle : IDisposable
	{
		private TALVETEC.xmlreport_wrapper.Report m_handle;

		public AutoHandle (TALVETEC.xmlreport_wrapper.Report _ptr)
		{
			this.m_handle = _ptr;
		}

		public AutoHandle ()
		{
			this.m_handle = null;
		}
		
		/// <summary>
		/// Moves ownership: the source handle is emptied first. When both handles already hold the
		/// same Report, nothing is disposed.
		/// </summary>
		public AutoHandle op_Assign (AutoHandle _right)
		{
			TALVETEC.xmlreport_wrapper.Report handle = _right.m_handle;
			_right.m_handle = null;
			TALVETEC.xmlreport_wrapper.Report handle2 = this.m_handle;
			if (handle2 != handle)
			{
				if (handle2 != null)
				{
					handle2.Dispose();
				}
				this.m_handle = handle;
			}
			return this;
		}

		public TALVETEC.xmlreport_wrapper.Report op_MemberSelection ()
		{
			return this.m_handle;
		}
		
		public void reset (TALVETEC.xmlreport_wrapper.Report _new_ptr)
		{
			TALVETEC.xmlreport_wrapper.Report handle = this.m_handle;
			if (handle != _new_ptr)
			{
				if (handle != null)
				{
					handle.Dispose();
				}
				this.m_handle = _new_ptr;
			}
		}
		
		/// <summary>
		/// After release the caller owns the Report; a later Dispose of this handle leaves it
		/// alone.
		/// </summary>
		public TALVETEC.xmlreport_wrapper.Report release ()
		{
			TALVETEC.xmlreport_wrapper.Report handle = this.m_handle;
			this.m_handle = null;
			return handle;
		}
		
		/// <summary>
		/// Disposes the held Report but keeps the reference, so it can still be reached through
		/// op_MemberSelection.
		/// </summary>
		protected virtual void Dispose (bool disposing)
		{
			if (disposing)
			{
				TALVETEC.xmlreport_wrapper.Report handle = this.m_handle;
				if (handle != null)
				{
					handle.Dispose();
				}
			}
		}

		public void Dispose ()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	}

	/// <summary>
	/// A fixed-size array of FieldInfo whose slots start as null; Generate fills only the fields
	/// whose marker cell was found.
	/// </summary>
	internal class FieldInfoArray : IDisposable
	{
		private TALVETEC.netreports.NetReport.FieldInfo[] m_handle;

		public FieldInfoArray (int count)
		{
			this.m_handle = new TALVETEC.netreports.NetReport.FieldInfo[count];
		}

		public TALVETEC.netreports.NetReport.FieldInfo this[int index]
		{
			get
			{
				return this.m_handle[index];
			}
			set
			{
				this.m_handle[index] = value;
			}
		}

		protected virtual void Dispose (bool disposing)
		{
			if (disposing)
			{
				this.m_handle = null;
			}
		}

		public void Dispose ()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	}

	/// <summary>
	/// Disposes the wrapped SqlDataReader at the end of Generate's using block.
	/// </summary>
	internal class ReaderHandle : IDisposable
	{
		private SqlDataReader m_handle;

		public ReaderHandle (SqlDataReader _ptr)
		{
			this.m_handle = _ptr;
		}

		public SqlDataReader op_MemberSelection ()
		{
			return this.m_handle;
		}
		
		protected virtual void Dispose (bool disposing)
		{
			if (disposing)
			{
				SqlDataReader handle = this.m_handle;
				if (handle != null)
				{
					handle.Dispose();
				}
			}
		}

		public void Dispose ()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	}

	internal class WorkbookPartHandle : IDisposable
	{
		private WorkbookPart m_handle;

		public WorkbookPartHandle (WorkbookPart _ptr)
		{
			this.m_handle = _ptr;
		}

		public WorkbookPart GetWorkbookPart ()
		{
			return this.m_handle;
		}
		
		/// <summary>
		/// Disposes the workbook part only if the object implements IDisposable; otherwise Dispose
		/// does nothing.
		/// </summary>
		protected virtual void Dispose (bool disposing)
		{
			if (disposing)
			{
				IDisposable disposable = this.m_handle as IDisposable;
				if (disposable != null)
				{
					disposable.Dispose();
				}
			}
		}

		public void Dispose ()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	}

	internal class SheetDataHandle : IDisposable
	{
		private DocumentFormat.OpenXml.Spreadsheet.SheetData m_handle;

		public SheetDataHandle (DocumentFormat.OpenXml.Spreadsheet.SheetData _ptr)
		{
			this.m_handle = _ptr;
		}

		public DocumentFormat.OpenXml.Spreadsheet.SheetData GetSheetData ()
		{
			return this.m_handle;
		}
		
		/// <summary>
		/// As with the workbook part, disposal happens only if the sheet data implements
		/// IDisposable.
		/// </summary>
		protected virtual void Dispose (bool disposing)
		{
			if (disposing)
			{
				IDisposable disposable = this.m_handle as IDisposable;
				if (disposable != null)
				{
					disposable.Dispose();
				}
			}
		}

		public void Dispose ()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
