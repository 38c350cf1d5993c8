/*
 * Holds the data field name and header text for one item; the inherited view-state methods store
 * neither value.
 */
using System.Web.UI;

namespace CustomControls
{
    public class DetailedItem : StateManagedItem
    {
        private string _dataField;
        private string _headerText;

        public string DataField
        {
            get { return _dataField; }
            set { _dataField = value; }
        }

        public string HeaderText
        {
            get { return _headerText; }
            set { _headerText = value; }
        }
    }
}
