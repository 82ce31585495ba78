namespace TALVETEC.ExcelReport
{
    /// <summary>
    /// An A1-style cell reference split into its column letters and its row number.
    /// </summary>
    public class CellReference
    {
        private string m_column;
        private int m_row;

        public CellReference()
            : this("A", 1)
        {
        }

        public CellReference(string reference)
        {
            // The column is the leading letters, the row is the number after them.
            int iDigit = 0;
            while (iDigit < reference.Length && char.IsLetter(reference[iDigit]))
                iDigit = iDigit + 1;
            m_column = reference.Substring(0, iDigit);
            m_row = int.Parse(reference.Substring(iDigit));
        }

        public CellReference(string column, int row)
        {
            m_column = column;
            m_row = row;
        }

        public CellReference(CellReference other)
            : this(other.m_column, other.m_row)
        {
        }

        public string GetColumn()
        {
            return m_column;
        }

        public int GetRow()
        {
            return m_row;
        }

        public string GetReference()
        {
            return m_column + m_row.ToString();
        }

        /// <summary>
        /// Moves this reference n rows down, or up for a negative n, and returns it.
        /// </summary>
        public CellReference AddRow(int n)
        {
            m_row = m_row + n;
            return this;
        }

        public CellReference op_Assign(CellReference other)
        {
            m_column = other.m_column;
            m_row = other.m_row;
            return this;
        }
    }
}
