using System;
using System.Collections.ObjectModel;
using System.Windows.Forms;
using System.Linq;
using LorreTro.Migration.Diagnostic.ExceptionHandling;


namespace LorreTro.Migration.EasyConvertor.Controls
{

    /// <summary>
    /// Contains logic for header controls of list view controls.
    /// </summary>
    class ListViewHeader
    {
        #region Private Members
        private readonly int[] columnWidths;
        private readonly string[] columnNames;
        private readonly ListView listView;
        #endregion Private Members

        #region Constructors
        /// <summary>
        /// Default constructor is not accessible.
        /// </summary>
        private ListViewHeader()
        {
        }

        /// <summary>
        /// Constructor takes a first parameter references a list of ListView and the rest 2 parameters references the collections of widths and corresponding names of controls being created
        /// </summary>
        /// <param name="listView">Is a ListView control that contains list of checkbox items</param>
        /// <param name="widths">Is a collection of widths for each of list column controls. Positive or negative but non-zero value, if positive then it specifies relative width otherwise specifies fixed width)</param>
        /// <param name="names">Is a collection of names display in each of the header controls of the listView.</param>
        public ListViewHeader(ListView listView, int[] widths, string[] names)
            : this()
        {
            if (listView == null || widths == null || names == null || widths.Length == 0 || widths.Length != names.Length)
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid parameters", "widths"));
            }
            this.listView = listView;
            columnWidths = widths;
            columnNames = names;
        }
        #endregion Constructors

        #region Public Properties
        /// <summary>
        /// Read-only Widths property returns a collection of internal widths.
        /// </summary>
        public ReadOnlyCollection<int> Widths
        {
            // The wrapper reads the array given to the constructor rather than a copy.
            get { return new ReadOnlyCollection<int>(columnWidths); }
        }

        /// <summary>
        /// Read-only Names property returns a collection of internal names.
        /// </summary>
        public ReadOnlyCollection<string> Names
        {
            get { return new ReadOnlyCollection<string>(columnNames); }
        }

        #endregion Public Properties

        #region Public Methods
        /// <summary>
        /// Creates the header Controls and adds them to the ListView control.
        /// </summary>
        public void InitializeListViewHeader()
        {
            if (Names == null || Names.Count == 0)
            {
                return;
            }
            var columnHeaders = new ColumnHeader[Names.Count];
            for (var i = 0; i < columnHeaders.Length; ++i)
            {
                columnHeaders[i] = new ColumnHeader { Text = Names[i] };
            }
            listView.Columns.AddRange(columnHeaders);
            AdjustColumnWidths();
        }

        /// <summary>
        /// Adjusts the width of ListView Control based on internally stored weights.
        /// </summary>
        public void AdjustColumnWidths()
        {
            if (Names == null || Names.Count == 0 || listView == null)
            {
                return;
            }
            // Positive entries are relative weights. Their total is the divisor for each share.
            int sum = Widths.Where(c => c > 0).Sum();
            // Negative entries are fixed pixel widths, totalled as positive numbers.
            int pixel = Widths.Where(c => c < 0).Sum(c => -c);

            // Leaves the widths unchanged when the column count differs from the widths, such as
            // before InitializeListViewHeader has added the headers.
            if (listView.Columns.Count != Widths.Count)
            {
                return;
            }
            // Subtracts one pixel per column beyond the first and all fixed widths. For example, a
            // 400 px client area with widths {2, -100, 1} gives 400 - 3 + 1 - 100 = 298 px to
            // share by weight.
            int clientWidth = listView.ClientSize.Width - Widths.Count + 1 - pixel;
            listView.SuspendLayout();
            int columnTotal = 0;
            for (int i = 0; i < listView.Columns.Count; i++)
            {
                if (Widths[i] < 0)
                {
                    listView.Columns[i].Width = -Widths[i];
                }
                else if (sum > 0)
                {
                    // The last column takes what is left, so rounding loss from the integer
                    // division lands here. In the example it gets 298 - 198 = 100 px.
                    if (i == listView.Columns.Count - 1)
                    {
                        listView.Columns[i].Width = clientWidth - columnTotal;
                    }
                    else
                    {
                        // Multiplying before dividing keeps integer precision. In the example
                        // column 0 gets 298 * 2 / 3 = 198 px.
                        listView.Columns[i].Width = clientWidth * Widths[i] / sum;
                        columnTotal += listView.Columns[i].Width;
                    }
                }
            }
            listView.ResumeLayout(true);
        }
        #endregion Public Methods
    }
}
