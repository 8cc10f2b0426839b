using System;
using System.Collections;
using System.Windows.Forms;

namespace PelveTra
{
    /// <summary>
    /// This class is an implementation of the 'IComparer' interface.
    /// </summary>
    public class UserListViewColumnSorter : IComparer
    {
        /// <summary>
        /// Specifies the column to be sorted
        /// </summary>
        private int columnToSort;
        /// <summary>
        /// Specifies the order in which to sort (i.e. 'Ascending').
        /// </summary>
        private SortOrder orderOfSort;
        /// <summary>
        /// Case insensitive comparer object
        /// </summary>
        private CaseInsensitiveComparer objectCompare;

        /// <summary>
        /// Class constructor.  Initializes various elements
        /// </summary>
        public UserListViewColumnSorter()
        {
            // Initialize the column to '0'
            columnToSort = 0;

            // Initialize the sort order to 'none'
            orderOfSort = SortOrder.None;

            // Initialize the CaseInsensitiveComparer object
            objectCompare = new CaseInsensitiveComparer();
        }

        /// <summary>
        /// This method is inherited from the IComparer interface.  It compares the two objects passed by image index, then by text.
        /// </summary>
        /// <param name="x">First object to be compared</param>
        /// <param name="y">Second object to be compared</param>
        /// <returns>The result of the comparison. "0" if equal, negative if 'x' is less than 'y' and positive if 'x' is greater than 'y'</returns>
        public int Compare(Object x, Object y)
        {
            int compareResult;
            ListViewItem listviewX, listviewY;

            // Cast the objects to be compared to ListViewItem objects
            listviewX = (ListViewItem)x;
            listviewY = (ListViewItem)y;

            // Only columns 0 and 1 have a sort rule; SortColumn accepts any value without
            // checking.
            switch(columnToSort)
            {
                case 0:
                    // Status icon first, so sorting by either column groups users by status; an
                    // item with no image has ImageIndex -1 and sorts before all others.
                    compareResult = listviewX.ImageIndex - listviewY.ImageIndex;
                    // In some cases, the sorting doesn't work well for the first column.
                    // Add addition handling, which is ugly
                    if (compareResult == 0)
                    {
                        String s1 = listviewX.Text;
                        String s2 = listviewY.Text;
                        // Ties on the icon fall back to the item text, compared case-sensitively
                        // and culture-aware with String.Compare.
                        compareResult = String.Compare(s1, s2);
                    }
                    break;
                case 1:
                    // Column 1 also compares by icon before text, so both columns keep the status
                    // grouping.
                    compareResult = listviewX.ImageIndex - listviewY.ImageIndex;
                    if (compareResult == 0)
                    {
                        // Needs every item to have at least two subitems, or SubItems[1] throws.
                        String s1 = listviewX.SubItems[1].Text;
                        String s2 = listviewY.SubItems[1].Text;
                        compareResult = String.Compare(s1, s2);
                    }
                    break;
                default:
                    // unknown column
                    compareResult = 0;
                    break;
            }

            // Calculate correct return value based on object comparison
            if (orderOfSort == SortOrder.Ascending)
            {
                // Ascending sort is selected, return normal result of compare operation
                return compareResult;
            }
            else if (orderOfSort == SortOrder.Descending)
            {
                // Descending sort is selected, return negative result of compare operation
                return (-compareResult);
            }
            else
            {
                // Return '0' to indicate they are equal
                return 0;
            }
        }

        /// <summary>
        /// Gets or sets the number of the column to which to apply the sorting operation (Defaults to '0').
        /// </summary>
        public int SortColumn
        {
            set
            {
                columnToSort = value;
            }
            get
            {
                return columnToSort;
            }
        }

        /// <summary>
        /// Gets or sets the order of sorting to apply (for example, 'Ascending' or 'Descending').
        /// </summary>
        public System.Windows.Forms.SortOrder order
        {
            set
            {
                // With SortOrder.None, Compare returns 0 for every pair, so no ordering is
                // applied.
                orderOfSort = value;
            }
            get
            {
                return orderOfSort;
            }
        }
    }
}
