/*
 * Event data for a grid group row: the row's index, its bound data item and the control holding
 * its details, all set by the constructor and still writable afterwards.
 */
using System;
using System.Web.UI;

namespace CustomControls
{
    public class GridGroupRowEventArgs : EventArgs
    {
        private Control _detailItem;
        private int _rowIndex;
        private object _dataItem;

        /// <summary>
        /// No argument is checked, so a null dataItem or item is stored as given and rowIndex can
        /// be any int.
        /// </summary>
        public GridGroupRowEventArgs(int rowIndex, object dataItem, Control item)
        {
            RowIndex = rowIndex;
            RowDataItem = dataItem;
            RowDetailsItem = item;
        }

        public Control RowDetailsItem
        {
            get { return _detailItem; }
            set { _detailItem = value; }
        }

        public int RowIndex
        {
            get { return _rowIndex; }
            set { _rowIndex = value; }
        }

        public object RowDataItem
        {
            get { return _dataItem; }
            set { _dataItem = value; }
        }
    }
}
