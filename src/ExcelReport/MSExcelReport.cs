/*
 * Fills a copy of an .xlsx template through the Open XML SDK. The constructor copies the template
 * to a free output name and opens the copy for editing. GetSheetData() then picks the first sheet
 * and remembers its part and sheet id. Callers find cells by text, write values, shift cells or
 * rows downward to make room, and turn labelled formulas into SUM ranges. Moves also re-point
 * calculation chain entries, but only those on the sheet id remembered by GetSheetData(), so that
 * call has to come before any move.
 */
using System;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

using System.Diagnostics;

namespace TALVETEC.ExcelReport
{
    /// <summary>
    /// Holds the opened copy, the worksheet part chosen by GetSheetData() and the template's
    /// stylesheet; the file stays open until the workbook is closed or disposed.
    /// </summary>
    class MSExcelReport : IDisposable
    {
        /// <summary>
        /// The copied package, opened for editing; DisposeMembers disposes it last.
        /// </summary>
        private SpreadsheetDocument m_workbook;
        /// <summary>
        /// Set only by GetSheetData(); both Save overloads write this part.
        /// </summary>
        private WorksheetPart m_worksheetPart;
        /// <summary>
        /// Read by IsNotTextFormat to decide whether a written value is stored as a number or as
        /// text.
        /// </summary>
        private Stylesheet m_stylesheet;
        /// <summary>
        /// Stays 0 until GetSheetData() runs; both MoveCellFromRow overloads compare calculation
        /// chain entries against it.
        /// </summary>
        private int m_sheetId;

        /// <summary>
        /// outFilename is both input and output: on return it holds the name actually written,
        /// which gets a counter if the requested file already exists.
        /// </summary>
        public MSExcelReport(string filenameXlsx, ref string outFilename)
        {
            m_sheetId = 0;

            string outFilenameCur = outFilename;
            
            // Scans back from the end and stops at the last '.', '\\' or '/'. For
            // "C:\\out\\report.xlsx" it stops at the dot, so the counter goes before ".xlsx".
            int searchIndexPoint = outFilenameCur.Length - 1;
            if (searchIndexPoint >= 0)
            {
                while (outFilenameCur[searchIndexPoint] != '.' && outFilenameCur[searchIndexPoint] != '\\' && outFilenameCur[searchIndexPoint] != '/')
                {
                    searchIndexPoint = searchIndexPoint - 1;
                    if (searchIndexPoint < 0)
                        break;
                }
            }
            // With no extension, or a dot only in first position, the counter goes at the end.
            if (searchIndexPoint <= 0 || outFilenameCur[searchIndexPoint] == '\\' || outFilenameCur[searchIndexPoint] == '/')
                searchIndexPoint = outFilenameCur.Length;
            
            // The counter starts at 1 and is tried only when the requested name is taken.
            int i = 1;
            if (System.IO.File.Exists(outFilenameCur))
            {
                do
                {
                    // Each try inserts into the untouched original name, so the names tried are
                    // report1.xlsx, report2.xlsx and so on, not report12.xlsx.
                    outFilenameCur = outFilename.Insert(searchIndexPoint, i++.ToString());
                }
                while (System.IO.File.Exists(outFilenameCur));
            }

            // The overwrite flag is true, so a file that already has the chosen name is replaced.
            System.IO.File.Copy(filenameXlsx, outFilenameCur, true);

            // Passes the chosen name back through the ref parameter.
            outFilename = outFilenameCur;

            // The second argument opens the copy as editable; the template itself is never opened.
            m_workbook = SpreadsheetDocument.Open(outFilenameCur, true);

            WorkbookStylesPart stylesPart = m_workbook.WorkbookPart.WorkbookStylesPart;

            m_stylesheet = stylesPart.Stylesheet;
        }
        /// <summary>
        /// Each member is disposed only if it implements IDisposable; the workbook comes last so
        /// the parts are released before the package.
        /// </summary>
        private void DisposeMembers()
        {
            IDisposable id;
            id = m_stylesheet as IDisposable;
            if (id != null)
                id.Dispose();

            id = m_worksheetPart as IDisposable;
            if (id != null)
                id.Dispose();

            id = m_workbook;
            if (id != null)
                id.Dispose();
        }

        /// <summary>
        /// Closes the package only; the fields keep their references.
        /// </summary>
        public void Close()
        {
            m_workbook.Close();
        }

        /// <summary>
        /// Writes only the worksheet XML of the part chosen by GetSheetData() to a separate file,
        /// which FileMode.Create truncates if it exists. GetSheetData() must have run first.
        /// </summary>
        public void Save(string filename)
        {
            using (System.IO.FileStream stream = new System.IO.FileStream(filename, System.IO.FileMode.Create))
                m_worksheetPart.Worksheet.Save(stream);
        }

        public void Save()
        {
            // Saves only the worksheet part set by GetSheetData(). When no query returned a row
            // there is none, and the copy keeps the template's sheet as it is.
            if (m_worksheetPart != null)
                m_worksheetPart.Worksheet.Save();
        }

        public DocumentFormat.OpenXml.Packaging.WorkbookPart GetWorkbookPart()
        {
            return m_workbook.WorkbookPart;
        }
        /// <summary>
        /// Finds the sheet by its sheetId attribute, not by position, and First throws if no sheet
        /// matches. Unlike the parameterless overload it leaves m_worksheetPart and m_sheetId
        /// unchanged, so ReplaceValueInFormulas can visit other sheets without changing which sheet
        /// Save() writes.
        /// </summary>
        public SheetData GetSheetData(int idSheet)
        {
            CMPData cmpData = new CMPData(idSheet);
            Sheet theSheet = m_workbook.WorkbookPart.Workbook.Descendants<Sheet>().First(cmpData.SheetIdEqual);

            DocumentFormat.OpenXml.Packaging.WorksheetPart wsPart
                = (DocumentFormat.OpenXml.Packaging.WorksheetPart)m_workbook.WorkbookPart.GetPartById(theSheet.Id);

            return wsPart.Worksheet.GetFirstChild<SheetData>();
        }
        /// <summary>
        /// Takes the first sheet in workbook order and records its id and part, which Save() and
        /// the calculation chain matching in both MoveCellFromRow overloads rely on.
        /// </summary>
        public SheetData GetSheetData()
        {
            Sheet theSheet = m_workbook.WorkbookPart.Workbook.Descendants<Sheet>().First();
            m_sheetId = (int)(uint)theSheet.SheetId;
            DocumentFormat.OpenXml.Packaging.WorksheetPart wsPart
                = (DocumentFormat.OpenXml.Packaging.WorksheetPart)m_workbook.WorkbookPart.GetPartById(theSheet.Id);

            m_worksheetPart = wsPart;

            return wsPart.Worksheet.GetFirstChild<SheetData>();
        }
        public Stylesheet GetStylesheet()
        {
            return m_workbook.WorkbookPart.WorkbookStylesPart.Stylesheet;
        }
        
        /// <summary>
        /// Searches in two passes. The first finds the text's position in the shared string table
        /// and returns the first cell of type shared string whose value is that position. For
        /// example, if "Total" is the fourth item, a cell with t="s" and value 3 matches. If that
        /// finds nothing, the second pass compares each cell's raw value text with the text itself.
        /// Both passes go row by row and return the first match, or null.
        /// </summary>
        public Cell FindCell(string text, WorkbookPart workbookPart, SheetData sheetData)
        {
            SharedStringTablePart shareStrTablePart = workbookPart.GetPartsOfType<SharedStringTablePart>().FirstOrDefault();
            if (shareStrTablePart != null)
            {
                int index = GetIndex(text, shareStrTablePart.SharedStringTable);
                if (index >= 0)
                {
                    foreach (Row row in sheetData.Elements<Row>())
                    {
                        CMPData cmpData = new CMPData(index.ToString());
                        Cell refCell = row.Elements<Cell>().FirstOrDefault(cmpData.CellShareStrValue);
                        
                        if (refCell != null)
                            return refCell;
                    }
                }
            }

            foreach (Row row in sheetData.Elements<Row>())
            {
                CMPData cmpText = new CMPData(text);
                Cell refCell = row.Elements<Cell>().FirstOrDefault(cmpText.CellValue);
                
                if (refCell != null)
                    return refCell;
            }

            return null;
        }

        /// <summary>
        /// Writes the text and then fixes the type. A cell with no type or with a shared-string
        /// type keeps no index meaning. If the cell's style has a number format, the type is
        /// removed so the value is read as a number. If not, the type becomes str so the text is
        /// stored inline. Any other existing type is left as it is.
        /// </summary>
        public void SetValueInCell(string value, Cell cell)
        {
            if (cell.CellValue == null)
            {
                // A missing CellValue element is created; an existing one only has its text
                // replaced.
                cell.CellValue = new CellValue(value);
            }
            else
            {
                cell.CellValue.Text = value;
            }

            if (cell.DataType == null || cell.DataType.Value == CellValues.SharedString)
            {
                if (IsNotTextFormat(cell))
                {
                    cell.DataType = null;
                    // Commas become dots because numbers in the sheet XML use a dot, so "12,5" is
                    // stored as 12.5.
                    cell.CellValue.Text = cell.CellValue.Text.Replace(',', '.');
                }
                else
                {
                    cell.DataType = CellValues.String;
                }
            }
        }
        /// <summary>
        /// GetCellInWorksheet creates the row and cell if they are missing, taking the style of the
        /// cell above, so this overload can write past the existing data.
        /// </summary>
        public void SetValueInCell(string value, string columnName, int rowIndex, SheetData sheetData)
        {
            SetValueInCell(value, GetCellInWorksheet(columnName, rowIndex, sheetData));
        }

        /// <summary>
        /// StyleIndex is a position in the stylesheet's CellFormats list, and only that format's
        /// number format id is checked. A cell without a style index counts as text.
        /// </summary>
        public bool IsNotTextFormat(Cell cell)
        {
            Debug.Assert(m_stylesheet != null);

            if (cell.StyleIndex != null)
            {
                OpenXmlElementList cellFormatsChildren = m_stylesheet.CellFormats.ChildElements;
                Debug.Assert(cell.StyleIndex < cellFormatsChildren.Count);
                CellFormat cellFormat = (CellFormat)cellFormatsChildren[(int)cell.StyleIndex.Value];
                // Built-in number format 0 is General and 49 is Text. Any other format is treated
                // as numeric or date, so the value is stored as a number. A format without
                // numFmtId is General.
                if (cellFormat != null && cellFormat.NumberFormatId != null && cellFormat.NumberFormatId.Value != 0 && cellFormat.NumberFormatId.Value != 49)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Looks up the exact row and a case-insensitive cell reference. It returns null when
        /// either is missing and never creates anything, unlike GetCellInWorksheet.
        /// </summary>
        public Cell GetExistCell(string columnName, int rowIndex, SheetData sheetData)
        {
            CMPData cmpData = new CMPData(rowIndex);
            Row refRow = sheetData.Elements<Row>().FirstOrDefault(cmpData.RowEqual);
            if (refRow == null)
                return null;

            CMPData cmpCell = new CMPData(columnName + rowIndex.ToString());
            Cell refCell = refRow.Elements<Cell>().FirstOrDefault(cmpCell.CellEqual);
            
            return refCell;
        }
        
        /// <summary>
        /// Moves one column's cells in rows at or below rowIndexFrom down by rowOffset. Rows are
        /// walked from last to first, so a moved cell never lands on a cell that has not moved yet.
        /// With rowIndexFrom 5 and rowOffset 2, B7 goes to B9 first and then B5 to B7. An offset of
        /// zero or less moves nothing and returns false.
        /// </summary>
        public bool MoveCellFromRow(string columnName, int rowIndexFrom, int rowOffset, SheetData sheetData)
        {
            if (rowOffset <= 0)
                return false;

            for (int i = sheetData.ChildElements.Count - 1; i >= 0; --i)
            {
                Row rowFrom = (Row)sheetData.ChildElements[i];

                // The first row above rowIndexFrom ends the walk. If any later row exists, this
                // row's cell in the column is copied rowOffset rows down as an empty cell with the
                // same style, so with a row 4 the style of B4 lands on B6.
                if (rowFrom.RowIndex < rowIndexFrom)
                {
                    if (i < sheetData.ChildElements.Count - 1)
                        CopyStyleCellFromRow(columnName, rowFrom, rowOffset, sheetData);
                    break;
                }
                
                CMPData cmpData = new CMPData(columnName + rowFrom.RowIndex.ToString());
                Cell refCell = rowFrom.Elements<Cell>().FirstOrDefault(cmpData.CellEqual);

                if (refCell != null)
                {
                    CellReference cellRefFrom = new CellReference(refCell.CellReference.Value);
                    string cellRefTo = cellRefFrom.AddRow(rowOffset).GetReference();
                    
                    // The clone keeps value, formula and style; only the reference changes.
                    Cell copyCell = (Cell)refCell.Clone();
                    copyCell.CellReference = cellRefTo;
                    AddCellInWorksheet(copyCell, sheetData);

                    CalculationChainPart calcPart = GetWorkbookPart().GetPartsOfType<CalculationChainPart>().FirstOrDefault();
                    if (calcPart != null)
                    {
                        CalculationChain calcChain = calcPart.CalculationChain;
                        if (calcChain != null)
                        {
                            int sheetId = 0;
                            foreach (CalculationCell calcCell in calcChain.Elements<CalculationCell>())
                            {
                                // An entry without i belongs to the sheet of the entry before it.
                                if (calcCell.SheetId != null)
                                    sheetId = calcCell.SheetId.Value;
                                if (calcCell.CellReference.Value == refCell.CellReference.Value
                                    && sheetId == m_sheetId)
                                {
                                    calcCell.CellReference.Value = copyCell.CellReference.Value;
                                }
                            }
                        }
                    }

                    // The source cell is removed, but its row stays, even if it is now empty.
                    rowFrom.RemoveChild<Cell>(refCell);
                }
            }

            return true;
        }
        /// <summary>
        /// Moves whole rows at or below rowIndexFrom down by rowOffset, last row first. Each cell
        /// is copied with its value into a row created or found by AddCellInWorksheet, and the
        /// source Row element is then removed. Row-level attributes such as height stay behind
        /// because the new rows carry only RowIndex. As in the column overload, the row just above
        /// gets an empty styled copy rowOffset rows down.
        /// </summary>
        public bool MoveCellFromRow(int rowIndexFrom, int rowOffset, SheetData sheetData)
        {
            if (rowOffset <= 0)
                return false;

            for (int i = sheetData.ChildElements.Count - 1; i >= 0; --i)
            {
                Row rowFrom = (Row)sheetData.ChildElements[i];

                if (rowFrom.RowIndex < rowIndexFrom)
                {
                    if (i < sheetData.ChildElements.Count - 1)
                        CopyStyleCellFromRow(rowFrom, rowOffset, sheetData);
                    break;
                }
                
                foreach (Cell refCell in rowFrom.Elements<Cell>())
                {
                    CellReference cellRefFrom = new CellReference(refCell.CellReference.Value);
                    // Passing false keeps the value, so the copied cell holds the same content at
                    // its new place.
                    Cell copyCell = CreateCopyCell(cellRefFrom.AddRow(rowOffset).GetReference(), refCell, false);
                    AddCellInWorksheet(copyCell, sheetData);

                    CalculationChainPart calcPart = GetWorkbookPart().GetPartsOfType<CalculationChainPart>().FirstOrDefault();
                    if (calcPart != null)
                    {
                        CalculationChain calcChain = calcPart.CalculationChain;
                        if (calcChain != null)
                        {
                            int sheetId = 0;
                            foreach (CalculationCell calcCell in calcChain.Elements<CalculationCell>())
                            {
                                // An entry without i belongs to the sheet of the entry before it.
                                if (calcCell.SheetId != null)
                                    sheetId = calcCell.SheetId.Value;
                                if (calcCell.CellReference.Value == refCell.CellReference.Value
                                    && sheetId == m_sheetId)
                                {
                                    calcCell.CellReference.Value = copyCell.CellReference.Value;
                                }
                            }
                        }
                    }
                }

                // The Row element is removed only after all its cells are copied, because the loop
                // above enumerates them.
                sheetData.RemoveChild<Row>(rowFrom);
            }

            return true;
        }

        /// <summary>
        /// Only cells listed in the calculation chain are checked, so a template without a
        /// calcChain part is left unchanged. Each entry's cell is looked up on that entry's own
        /// sheet. A formula whose text equals label becomes a SUM over the same column from
        /// firstRow to the row above. A label cell at C12 with firstRow 5 becomes SUM(C5:C11).
        /// </summary>
        public void ReplaceValueInFormulas(string label, int firstRow)
        {
            CalculationChainPart calcPart = m_workbook.WorkbookPart.GetPartsOfType<CalculationChainPart>().FirstOrDefault();
            if (calcPart != null)
            {
                CalculationChain calcChain = calcPart.CalculationChain;
                if (calcChain != null)
                {
                    int sheetId = 0;
                    foreach (CalculationCell calcCell in calcChain.Elements<CalculationCell>())
                    {
                        // An entry without i belongs to the sheet of the entry before it.
                        if (calcCell.SheetId != null)
                            sheetId = calcCell.SheetId.Value;
                        CellReference refCell = new CellReference(calcCell.CellReference.Value);
                        Cell cell = GetExistCell(refCell.GetColumn(), refCell.GetRow(), GetSheetData(sheetId));
                        if (cell != null && cell.CellFormula != null && cell.CellFormula.Text == label)
                        {
                            string range = new CellReference(refCell.GetColumn(), firstRow).GetReference()
                                         + ":" + refCell.AddRow(-1).GetReference(); // -1 т.к. этот столбец итог.
                            cell.CellFormula.Text = "SUM(" + range + ")";
                            // The cached value is dropped so the old result is not shown before
                            // the formula is calculated again; an error type left from the label
                            // formula is dropped for the same reason.
                            cell.CellValue = null;
                            if (cell.DataType != null && cell.DataType.Value == CellValues.Error)
                                cell.DataType = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies a single column's cell with its value cleared, so only style and formula reach
        /// the target row.
        /// </summary>
        private void CopyStyleCellFromRow(string columnName, Row rowFrom, int rowOffset, SheetData sheetData)
        {
            CMPData cmpData = new CMPData(columnName + rowFrom.RowIndex.ToString());
            Cell refCell = rowFrom.Elements<Cell>().FirstOrDefault(cmpData.CellEqual);
            if (refCell != null)
            {
                CellReference cellRefFrom = new CellReference(refCell.CellReference.Value);
                Cell copyCell = CreateCopyCell(cellRefFrom.AddRow(rowOffset).GetReference(), refCell, true);
                AddCellInWorksheet(copyCell, sheetData);
            }
        }
        private void CopyStyleCellFromRow(Row rowFrom, int rowOffset, SheetData sheetData)
        {
            foreach (Cell refCell in rowFrom.Elements<Cell>())
            {
                CellReference cellRefFrom = new CellReference(refCell.CellReference.Value);
                Cell copyCell = CreateCopyCell(cellRefFrom.AddRow(rowOffset).GetReference(), refCell, true);
                AddCellInWorksheet(copyCell, sheetData);
            }
        }

        /// <summary>
        /// The clone keeps the style index and any formula. When the value is cleared, a
        /// shared-string type is removed as well, because without a value the cell no longer points
        /// at any shared string.
        /// </summary>
        private Cell CreateCopyCell(string refCell, Cell cell, bool bClearValue)
        {
            Debug.Assert(cell != null);
            
            Cell copyCell = (Cell)cell.Clone();

            copyCell.CellReference = refCell;

            if (bClearValue)
            {
                copyCell.CellValue = null;
                if (copyCell.DataType != null && copyCell.DataType.Value == CellValues.SharedString)
                    copyCell.DataType = null;
            }

            return copyCell;
        }

        // Given a part and text, return the index of the SharedStringItem that contains that text.
        private int GetIndex(string text, SharedStringTable shareStrTable)
        {
            int index = -1;
            foreach (SharedStringItem item in shareStrTable.Elements<SharedStringItem>())
            {
                index = index + 1;
                if (item.InnerText == text)
                    return index;
            }

            return -1;
        }

        /// <summary>
        /// Rows and cells are assumed to be sorted. RowMore finds the first row at or past
        /// rowIndex; if there is none the new row is appended, and if it is past rowIndex the new
        /// row is inserted before it. For rows 5 and 9, a request for row 7 inserts a row before 9.
        /// Cells are placed the same way by column. A new cell copies the style of the same column
        /// one row up with its value cleared, or starts empty if there is no such cell.
        /// </summary>
        private Cell GetCellInWorksheet(string columnName, int rowIndex, SheetData sheetData)
        {
            CMPData cmpData = new CMPData(rowIndex);
            Row refRow = sheetData.Elements<Row>().FirstOrDefault(cmpData.RowMore);

            if (refRow == null)
            {
                refRow = new Row();
                refRow.RowIndex = (uint)rowIndex;
                sheetData.AppendChild(refRow);
            }
            else if ((uint)refRow.RowIndex != (uint)rowIndex)
            {
                Row nextRow = refRow;
                refRow = new Row();
                refRow.RowIndex = (uint)rowIndex;
                sheetData.InsertBefore(refRow, nextRow);
            }

            string refCell = columnName + rowIndex.ToString();
            CMPData cmpCell = new CMPData(refCell);
            Cell cell = refRow.Elements<Cell>().FirstOrDefault(cmpCell.CellMore);

            Cell cellTemplate;
            
            if (cell != null && CMPData.CompareInRow(refCell, cell.CellReference.Value) <= 0)
            {
                // An existing cell at the exact reference is returned as it is, keeping its style
                // and value.
                if (string.Compare(refCell, cell.CellReference.Value, true) == 0)
                    return cell;

                Cell nextCell = cell;
                cell = null;
                if (rowIndex > 0)
                    cell = GetExistCell(columnName, rowIndex - 1, sheetData);
                if(cell != null)
                    cellTemplate = CreateCopyCell(refCell, cell, true);
                else
                {
                    cellTemplate = new Cell();
                    cellTemplate.CellReference = refCell;
                }
                refRow.InsertBefore(cellTemplate, nextCell);
                cell = cellTemplate;
            }
            else
            {
                cellTemplate = null;
                if (rowIndex > 0)
                    cellTemplate = GetExistCell(columnName, rowIndex - 1, sheetData);
                if (cellTemplate != null)
                    cell = CreateCopyCell(refCell, cellTemplate, true);
                else
                {
                    cell = new Cell();
                    cell.CellReference = refCell;
                }
                refRow.AppendChild(cell);
            }
            return cell;
        }

        /// <summary>
        /// Places a finished cell by the same sorted search as GetCellInWorksheet. The row is taken
        /// from the cell's own reference, and a cell already at that reference is replaced instead
        /// of duplicated.
        /// </summary>
        private void AddCellInWorksheet(Cell newCell, SheetData sheetData)
        {
            CellReference refNewCell = new CellReference(newCell.CellReference.Value);

            CMPData cmpData = new CMPData(refNewCell.GetRow());
            Row refRow = sheetData.Elements<Row>().FirstOrDefault(cmpData.RowMore);
            
            if (refRow == null)
            {
                refRow = new Row();
                refRow.RowIndex = (uint)refNewCell.GetRow();
                sheetData.AppendChild(refRow);
            }
            else if ((uint)refRow.RowIndex != (uint)refNewCell.GetRow())
            {
                Row nextRow = refRow;
                refRow = new Row();
                refRow.RowIndex = (uint)refNewCell.GetRow();
                sheetData.InsertBefore(refRow, nextRow);
            }

            string refCell = refNewCell.GetReference();
            CMPData cmpCell = new CMPData(refCell);
            Cell cell = refRow.Elements<Cell>().FirstOrDefault(cmpCell.CellMore);
            
            if (cell != null && CMPData.CompareInRow(refCell, cell.CellReference.Value) <= 0)
            {
                if (string.Compare(refCell, cell.CellReference.Value, true) == 0)
                    refRow.ReplaceChild(newCell, cell);
                else
                    refRow.InsertBefore(newCell, cell);
            }
            else
            {
                refRow.AppendChild(newCell);
            }
        }

        /// <summary>
        /// Members are released only when disposing is true, that is, when called from Dispose().
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                DisposeMembers();
        }
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Holds one target to compare with, a number or a string, and exposes predicate methods
        /// passed to First and FirstOrDefault in the outer class.
        /// </summary>
        private class CMPData
        {
            private int index;
            private string value;
            public CMPData(string s)
            {
                index = 0;
                value = s;
            }
            /// <summary>
            /// The number constructor leaves value null, so only the row and sheet predicates make
            /// sense for such an instance.
            /// </summary>
            public CMPData(int i)
            {
                index = i;
            }
            public bool RowMore(Row row)
            {
                // "At or past" rather than "equal" lets callers find the place to insert a missing
                // row.
                return (uint)row.RowIndex >= (uint)index;
            }
            public bool RowEqual(Row row)
            {
                return (int)(uint)row.RowIndex == index;
            }
            public bool CellEqual(Cell cell)
            {
                // Compares cell references ignoring case, so "b5" matches "B5".
                return string.Compare(cell.CellReference.Value, value, true) == 0;
            }
            public bool CellMore(Cell cell)
            {
                // True for a cell at or to the right of the target within one row, which gives the
                // insertion point for a missing cell.
                return CompareInRow(cell.CellReference.Value, value) >= 0;
            }
            public bool CellLess(Cell cell)
            {
                return CompareInRow(cell.CellReference.Value, value) < 0;
            }
            public bool CellValue(Cell cell)
            {
                // Compares raw value text, so it matches inline strings and numbers written as
                // text, but not shared strings by their content.
                return cell.CellValue != null && cell.CellValue.Text == value;
            }
            public bool CellShareStrValue(Cell cell)
            {
                // Here value is a shared string position written as text, and a cell matches only
                // if its type is shared string.
                return cell.DataType != null && cell.DataType.Value == CellValues.SharedString && cell.CellValue != null && cell.CellValue.Text == value;
            }
            public bool SheetIdEqual(Sheet sheet)
            {
                return (int)(uint)sheet.SheetId == index;
            }
            // References in one row share the row number, so the one with fewer column letters
            // is further left, and references of one length sort as text ("Z5" before "AA5").
            public static int CompareInRow(string a, string b)
            {
                return a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
