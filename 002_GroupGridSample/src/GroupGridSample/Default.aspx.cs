/*
 * Serves a page whose grouped grid shows a fixed, in-memory list of customer orders and fills in
 * order details when a data row is clicked. On every request, Page_Load attaches the row-click
 * handler and then binds the grid to the list built by GetDataSource. When the grid raises
 * DataRowClick, the handler casts the clicked row's item to GroupData and gives it three sample
 * Order entries. GroupData and Order are plain property bags for these rows.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace GroupGridSample
{
    public partial class Default : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // The handler is attached on every request, postbacks included, because the page
            // object and its event subscriptions are rebuilt for each request.
            gridViewList.DataRowClick += new EventHandler<CustomControls.GridGroupRowEventArgs>(gridViewList_DataRowClick);
            gridViewList.DataSource = GetDataSource();
            gridViewList.DataBind();

        }

        void gridViewList_DataRowClick(object sender, CustomControls.GridGroupRowEventArgs e)
        {
            if (e.RowDataItem != null)
            {
                Table tbl = new Table();
                TableRow tr = new TableRow();
                TableCell cell1 = new TableCell();
                cell1.Text = "row details";
                tr.Cells.Add(cell1);
                tbl.Rows.Add(tr);

                // This cast throws InvalidCastException if the item is not a GroupData;
                // GetDataSource only supplies GroupData rows.
                var groupData = (GroupData)e.RowDataItem;
                // Dates are relative to the current time, so a click today yields orders dated 5,
                // 3 and 6 days back.
                groupData.Orders = new List<Order>() { new Order { OrderId=2, ProductName="P1", OrderDate=DateTime.Now.AddDays(-5)},
                                                      new Order { OrderId=3,ProductName="P2",OrderDate=DateTime.Now.AddDays(-3) },
                                                      new Order { OrderId=4,ProductName="P3",OrderDate=DateTime.Now.AddDays(-6)}                                
                };
                // The same object is assigned back, so the grid reads the filled Orders through
                // the event args.
                e.RowDataItem = groupData;
            }
        }

        /// <summary>
        /// Rows for one customer are not contiguous: Justin appears at Ids 4, 5 and 10.
        /// </summary>
        private object GetDataSource()
        {
            IList<GroupData> ls = new List<GroupData>();

            ls.Add(new GroupData() { Id = 1, Name = "Tom", City = "London", Product = "TomTom", OrderValue = 110 });
            ls.Add(new GroupData() { Id = 2, Name = "Tom", City = "London", Product = "Garmin", OrderValue = 95 });
            ls.Add(new GroupData() { Id = 3, Name = "Tom", City = "London", Product = "Garmin-Nuvi", OrderValue = 105 });
            ls.Add(new GroupData() { Id = 4, Name = "Justin", City = "Chicago", Product = "TomTom", OrderValue = 110 });
            ls.Add(new GroupData() { Id = 5, Name = "Justin", City = "Chicago", Product = "Garmin", OrderValue = 95 });
            ls.Add(new GroupData() { Id = 6, Name = "Scott", City = "Los Angeles", Product = "TomTom", OrderValue = 110 });
            ls.Add(new GroupData() { Id = 7, Name = "Scott", City = "Los Angeles", Product = "Garmin", OrderValue = 95 });
            ls.Add(new GroupData() { Id = 8, Name = "Guy", City = "London", Product = "Garmin", OrderValue = 95 });
            ls.Add(new GroupData() { Id = 9, Name = "Guy", City = "London", Product = "Garmin-Nuvi", OrderValue = 105 });
            ls.Add(new GroupData() { Id = 10, Name = "Justin", City = "Chicago", Product = "Garmin-Nuvi", OrderValue = 105 });

            return ls;
        }
    }

    public class GroupData
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string City { get; set; }
        public string Product { get; set; }
        public decimal OrderValue { get; set; }
        /// <summary>
        /// Stays null until the row-click handler fills it.
        /// </summary>
        public IList<Order> Orders { get; set; }
    }

    public class Order
    {
        public int OrderId { get; set; }
        public string ProductName { get; set; }
        public DateTime OrderDate { get; set; }
    }
}
