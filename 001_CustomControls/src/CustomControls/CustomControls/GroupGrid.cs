/*
 * Renders a DataGrid whose rows can be grouped by one property of the bound items, filtered by
 * exact-match values typed into a filter row, and expanded with a details row when a data row is
 * clicked. CreateControlHierarchy copies the DataSource into a typed List through reflection,
 * narrows it with reflected Enumerable.Where calls for each set filter, and can group it with a
 * reflected Enumerable.GroupBy. In grouped mode it emits a header row per group followed by that
 * group's item rows. OnPreRender then gives rows CSS classes and onclick handlers: group rows
 * toggle on the client through the script object registered in RenderContents, and data rows post
 * back with their item index. RaisePostBackEvent either maps that index back to a data item or
 * reads the filter textboxes and rebinds, using lists that are plain fields filled only while the
 * hierarchy is built from data earlier in the same request.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;

namespace CustomControls
{
    /// <summary>
    /// ParseChildren(true) makes inner markup elements set properties such as DetailFields and
    /// Columns instead of being added as child controls.
    /// </summary>
    [ToolboxData("<{0}:GroupGrid runat=server></{0}:GroupGrid>"), DefaultProperty("Text")]
    [ParseChildren(true)]
    [PersistChildren(false)]
    public class GroupGrid : DataGrid, IPostBackEventHandler
    {
        /// <summary>
        /// Detail column definitions used by RenderRowDetailsTemplate, which does nothing while
        /// this is null or empty; it stays null until the DetailFields getter first runs.
        /// </summary>
        private DetailedItemCollection _detailFields = null;

        // table
        #region PrivateFields
        private object _genericDataSource;
        /// <summary>
        /// The Enumerable.GroupBy overload taking a source and a key selector, kept open generic
        /// until GetGroupedSource closes it.
        /// </summary>
        MethodInfo _groupByMethodInfo;
        /// <summary>
        /// An uninitialized instance of the element type; its runtime type drives every expression
        /// and generic method built here.
        /// </summary>
        object _genericParamObject;
        Delegate _groupByParamDelegate;
        Type _groupByPropertyType;
        /// <summary>
        /// In grouped mode, holds the group keys and items in row order, so the index in a
        /// "gg_DR_index=N" postback argument is also an index into this list; it stays null unless
        /// a grouped bind ran on this instance.
        /// </summary>
        ArrayList _groupDataList;
        string _groupByColumn;
        #region Public Properties
        public string GroupBy
        {
            get
            {
                return _groupByColumn;
            }
            set
            {
                _groupByColumn = value;
            }
        }
        #endregion
        // detailed control

        protected IList<FilterCriteria> _filters;
        string _detailsDataSourcePath;
        bool _enableFilter;
        ArrayList _dfields;
        /// <summary>
        /// Set in CreateControlHierarchy; in ungrouped mode it holds the filtered list and
        /// enumerates only the current page, which RaisePostBackEvent indexes into.
        /// </summary>
        PagedDataSource pagedDataSource;
        ArrayList itemsArray;
        /// <summary>
        /// Key under which DataRowClick handlers are stored in the control's Events list.
        /// </summary>
        private static readonly Object ClickRowEvent = new object();
        #region Public Properties
        public string DetailsSourcePath
        {
            get
            {
                return _detailsDataSourcePath;
            }
            set
            {
                _detailsDataSourcePath = value;
            }
        }
        #endregion
        // filter helper
        #region Public Properties
        public bool EnableFilter
        {
            get
            {
                return _enableFilter;
            }
            set
            {
                _enableFilter = value;
            }
        }
        #endregion
        bool _filterSet = false;
        MethodInfo _whereFilterMethod;
        #endregion
        #region Public Events
        /// <summary>
        /// Handlers receive the row index and data item of a clicked data row; OnDataRowClick
        /// inserts the details row only when at least one handler is attached.
        /// </summary>
        public event EventHandler<GridGroupRowEventArgs> DataRowClick
        {
            add {
                Events.AddHandler(ClickRowEvent, value);
            }
            remove {
                Events.RemoveHandler(ClickRowEvent, value);
            }
        }
        #endregion
        /// <summary>
        /// Declared as an inner element of the control tag; the getter creates the collection on
        /// first access.
        /// </summary>
        [MergableProperty(false), PersistenceMode(PersistenceMode.InnerProperty)]
        public DetailedItemCollection DetailFields
        {
            get
            {
                if(_detailFields == null)
                {
                    _dfields = new ArrayList();
                    _detailFields = new DetailedItemCollection();
                }
                return _detailFields;
            }
        }

        /// <summary>
        /// Runs after binding and after postback events, so it also styles rows added later, such
        /// as the details row OnDataRowClick inserts.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            Control table = this.Controls.Count > 0 ? this.Controls[0] : new Table(); // a grid that was never bound has no table
            
            foreach(var item in table.Controls)
            {
                DataGridItem ditem = item as DataGridItem;
                if(ditem != null)
                {
                    if(ditem.ItemType == ListItemType.Separator) //this decorates group rows in grid
                    {
                        // The filter row is also a Separator; the filterRow attribute set in
                        // CreateItem tells it apart, and clearing its attributes keeps it from
                        // getting the toggle handler.
                        if (ditem.Attributes["filterRow"] != null)
                        {
                          ditem.Attributes.Clear();
                        }
                        else
                        {
                          ditem.Attributes.Clear();
                          // Any other separator, meaning group header rows and the details row,
                          // toggles on the client through the object that CreateClientScript
                          // declares under this control's ID.
                          ditem.Attributes.Add("onclick", this.ID + ".toggleGroupExpandCollapse(this,false)");
                        }
                        // Keeps a class already set, such as gg_FilterRow or gg_detailTemplate,
                        // and falls back to gg_groupHR.
                        ditem.CssClass = ditem.CssClass!=null && ditem.CssClass.Length > 0 ? ditem.CssClass : "gg_groupHR";
                    }
                    if(ditem.ItemType == ListItemType.Item || ditem.ItemType == ListItemType.AlternatingItem) //this occurs for item rows in grid
                    {
                        ditem.CssClass = "gg_groupDR";
                        // For example, the row with ItemIndex 3 posts back "gg_DR_index=3", which
                        // RaisePostBackEvent splits on '='.
                        ditem.Attributes.Add("onclick", this.Page.ClientScript.GetPostBackEventReference(this, "gg_DR_index=" + ditem.ItemIndex));
                    }

                    if(ditem.ItemType == ListItemType.Header)
                    {
                        ditem.CssClass = "gg_HeaderR"; //column header css goes in here
                    }

                    if(ditem.ItemType == ListItemType.Footer)
                    {
                        //nothing here yet
                    }
                }
            }

            base.OnPreRender(e);
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            // Keyed by the ClientID, so each grid instance registers its script object once per
            // page.
            Page.ClientScript.RegisterStartupScript(GetType(), ClientID, CreateClientScript(), true);
            base.RenderContents(writer);
        }

        /// <summary>
        /// Replaces the DataGrid version without calling it, so per-item styles such as ItemStyle
        /// are not applied to rows; only the grid's own attributes and style go onto the table, and
        /// rows rely on the CSS classes set in OnPreRender.
        /// </summary>
        protected override void PrepareControlHierarchy()
        {
            if (Controls.Count == 0)
                return;

            Table table = (Table)Controls[0];
            table.CopyBaseAttributes(this);
            table.ApplyStyle(ControlStyle);
        }

        /// <summary>
        /// Builds the pager, the header, then either grouped or plain item rows, and finally the
        /// optional filter row. The two index arguments passed to CreateItem rise together from 0
        /// across every row created here, group headers included.
        /// </summary>
        protected override void CreateControlHierarchy(bool useDataSource)
        {
            if (!useDataSource || DataSource == null)
            {
                Controls.Add(new Table()); // rows are built only from a data source
                return;
            }

            #region Original Init
            IEnumerable dataSource = base.GetData() ?? (DataSource as IEnumerable); // GetData reads only a DataSourceID

            // Copies the paging settings; its DataSource is replaced with the filtered list in the
            // ungrouped branch.
            pagedDataSource = this.CreatePagedDataSource();
            pagedDataSource.DataSource = dataSource;
           
            ArrayList columns = CreateColumnSet(pagedDataSource, useDataSource);
            DataGridColumn[] myCols = new DataGridColumn[columns.Count];
            columns.CopyTo(myCols,0);

            for (int i = 0; i < myCols.Length; i++)
                myCols[i].Initialize();

            //render the table headers here			
            Table table = new Table();
            Controls.Add(table);
            TableRowCollection rows = table.Rows;

           // The pager row comes before the header, so with paging on rows[0] is the pager rather
           // than the header.
           if(this.pagedDataSource.IsPagingEnabled == true)
           {
                // render a pager is needed
                CreateItem(-1, -1, ListItemType.Pager, false, null, myCols, rows, pagedDataSource,false,"");
           }


            // render header
            CreateItem(-1, -1, ListItemType.Header, false, null, myCols, rows, pagedDataSource, false);

            #endregion



            if(GroupBy != null && GroupBy.Length > 0)
            {
               
                _groupDataList = new ArrayList();
                // Must run before ApplyFilter and grouping, which both use the typed list and
                // element type it sets.
                SetDataSourceObject();

                // Filters exist only after a filter row has been built, so on the first bind in a
                // request this is null and no filtering happens.
                var filter = _filters != null ? _filters.Where(x => x.IsSet == true) : null;
                if (filter != null && filter.Count() > 0)
                {
                    ApplyFilter();
                }

                GetGroupByMethod();

                // For example, items whose City is Paris, Rome, Paris give two groups in order of
                // first appearance: Paris with two items, then Rome with one.
                var grouped = GetGroupedSource(_groupByColumn);

                //Group by method---------------------

                int itemIndex = 0;
                int dataSourceIndex = 0;

                // Alternation carries over group boundaries: the last item of one group decides
                // whether the next group starts with Item or AlternatingItem.
                ListItemType itemType = ListItemType.Separator;
                foreach (var group in (IEnumerable)grouped)
                {
                    // Each group is an IGrouping read through reflection, because its key type is
                    // only known at run time; a null key becomes an empty string.
                    var key = Convert.ToString(group.GetType().GetProperty("Key").GetValue(group));
                    CreateItem(dataSourceIndex, itemIndex, ListItemType.Separator, false, null, myCols, rows, pagedDataSource, true, key);
                    itemIndex++;
                    dataSourceIndex++;
                    // For groups A with two items and B with one, the list holds key A, A1, A2,
                    // key B, B1 at indexes 0 to 4, matching the ItemIndex of each row.
                    _groupDataList.Add(key); // Add key to be rendered
                    foreach (var item in (IEnumerable)group)
                    {
                        ListItemType iType = ListItemType.Item;
                        if (itemType == ListItemType.Item) iType = ListItemType.AlternatingItem;
                        CreateItem(dataSourceIndex, itemIndex, iType, true, item, myCols, rows, pagedDataSource, false);

                        _groupDataList.Add(item);
                        itemType = iType;
                        itemIndex++;
                        dataSourceIndex++;
                    }
                }
          
                // A second index of -2 is the signal that makes CreateItem build the filter row.
                if(_enableFilter)
                    CreateItem(-1, -2, ListItemType.Separator, false, null, myCols, rows, pagedDataSource, false);
            }
            else
            {
                SetDataSourceObject();
                // The original code
                var filter = _filters != null ? _filters.Where(x => x.IsSet == true) : null;

                if (filter != null && filter.Count() > 0)
                {
                    ApplyFilter();
                }

                // Materialized as objects so PagedDataSource can count and page the filtered
                // items; enumerating it below yields only the current page when paging is on.
                pagedDataSource.DataSource = ((IEnumerable)_genericDataSource).Cast<object>().ToList();
                int itemIndex = 0;
                int dataSourceIndex = 0;
                // Starting from Header makes the first row an Item, after which rows alternate.
                ListItemType itemType = ListItemType.Header;

                foreach (var item in pagedDataSource)
                {
                    ListItemType iType = ListItemType.Item;
                    if (itemType == ListItemType.Item) iType = ListItemType.AlternatingItem;
                    CreateItem(dataSourceIndex, itemIndex, iType, true, item, myCols, rows, pagedDataSource, false);
                    itemType = iType;
                    itemIndex++;
                    dataSourceIndex++;
                }

                if (_enableFilter)
                    CreateItem(-1, -2, ListItemType.Separator, false, null, myCols, rows, pagedDataSource, false);
            }      
        }

        //this fn and other fn is not that robust and could do with some more error handling stuff
        private DataGridItem CreateItem(int itemIndex, int dataSourceIndex, ListItemType itemType, 
                    bool dataBind, Object dataItem, DataGridColumn[] columns, TableRowCollection rows, 
                    PagedDataSource pagedDataSource, bool isgroupHeader, string rowHeader ="")
        {
            // A dataSourceIndex of -2 marks the filter row and is passed on to the base CreateItem
            // as -1.
            int dataItemIndex = dataSourceIndex == -2 ? -1 : dataSourceIndex;
            DataGridItem gridItem = CreateItem(itemIndex, dataItemIndex, itemType);
            DataGridItemEventArgs e = new DataGridItemEventArgs(gridItem);
            // Three cases: ordinary rows (header, items and group headers), the pager, and the
            // filter row.
            if (itemType != ListItemType.Pager && dataSourceIndex != -2)
            {
                if (!isgroupHeader)
                {
                    // DataItem is set before ItemCreated so handlers can read it. The item joins
                    // the table before DataBind, and DataItem is cleared afterwards so the row
                    // keeps no reference to the source object.
                    base.InitializeItem(gridItem, columns);
                    if (dataBind)
                    {
                        gridItem.DataItem = dataItem;
                    }
                    this.OnItemCreated(e);
                    rows.Add(gridItem);
                    if (dataBind)
                    {
                        gridItem.DataBind();
                        this.OnItemDataBound(e);
                        gridItem.DataItem = null;
                    }
                }
                else
                {
                    // A group header is one cell spanning all columns, with text such as "City :
                    // Paris" and an HTML-encoded key.
                    var details = new TableCell();
                    details.ColumnSpan = columns.Length;
                    details.Text = _groupByColumn + " : " + HttpUtility.HtmlEncode(rowHeader);
                    gridItem.Cells.Add(details); // hate to do it this way              
                    rows.Add(gridItem);
                }
            }
            else if (itemType == ListItemType.Pager)
            {
                base.InitializePager(gridItem, columns.Length, pagedDataSource);
                this.OnItemCreated(e);
                rows.Add(gridItem);
            }
            else
            {
                var details = new TableCell();
                details.ColumnSpan = columns.Length;
                
                // Filter criteria are refreshed from the columns each time the filter row is
                // built, and any values already set are kept.
                InitializeFilters(columns);
               
                var filters = GenerateFilterControls(rows, columns);
                filters.Style.Add("width", "100%");
                details.Controls.Add(filters);
               
                gridItem.Cells.Add(details); 
                int rowCount = rows.Count;
                // Inserting at Count appends, so the filter row ends up last.
                rows.AddAt(rowCount, gridItem);
                gridItem.CssClass = "gg_FilterRow";
                // OnPreRender uses this attribute to tell the filter row apart from group header
                // rows.
                gridItem.Attributes.Add("filterRow", "true");
            }
            return gridItem;
        }

        //on click this function is fired
        protected virtual void OnDataRowClick(GridGroupRowEventArgs e)
        {
            // Reads the delegate list that the DataRowClick accessors stored under ClickRowEvent.
            EventHandler<GridGroupRowEventArgs> handler = (EventHandler<GridGroupRowEventArgs>)Events[ClickRowEvent];

            //Checks if anyone has subscribed to this event
            if(handler != null)
            {
                handler(this, e);

                //For now the details templates will be rendered in here.
                //This is hacky maybe there's a better solution
                int rowIndex = -1;
                int colCount = 1;
                // Finds the clicked row's position among the table's rows by matching ItemIndex.
                // If no row matches, rowIndex stays -1 and the details row is inserted at the top
                // with a span of one column.
                for(int i = 0; i < Controls[0].Controls.Count; i++)
                {
                    var di = Controls[0].Controls[i] as DataGridItem;
                    if(di != null && di.ItemIndex == e.RowIndex)
                    {
                        rowIndex = i;
                        colCount = di.Cells.Count;
                        break;
                    }
                }

                // Uses the base CreateItem overload, so this row gets no cells from the columns
                // and no data binding.
                var separator = CreateItem(-1, -1, ListItemType.Separator);
                separator.CssClass = "gg_detailTemplate";
                var cell = new TableCell();
                cell.ColumnSpan = colCount;

                separator.Cells.Add(cell);

                // A control supplied in the args takes priority; otherwise
                // RenderRowDetailsTemplate builds a table from the row's data item, and with
                // neither, nothing is inserted.
                if(e.RowDetailsItem != null)
                {
                    cell.Controls.Add(e.RowDetailsItem);
                    // Inserted right after the clicked row; OnPreRender later gives it a toggle
                    // handler and keeps its gg_detailTemplate class.
                    Controls[0].Controls.AddAt(rowIndex + 1, separator);
                }
                else if(e.RowDataItem != null)
                {
                    RenderRowDetailsTemplate(e.RowDataItem, cell);
                    Controls[0].Controls.AddAt(rowIndex + 1, separator);
                }
            }
        }

        //again this is a bit hacky, originally this event was to fire for the filter textbox values but a hack was used to add details access to all row events
        public void RaisePostBackEvent(string eventargument)
        {
            // The argument comes from the postback references built in OnPreRender and
            // GenerateFilterControls, and each prefix is checked independently.
            if(eventargument.StartsWith("gg_DR"))
            {  
               
                // "gg_DR_index=7" splits into "gg_DR_index" and "7".
                var args = eventargument.Split('=');
                if(args.Length > 0)
                {
                    int rowIndex = Convert.ToInt32(args[1]);
                    Object rowDataItem = null;
                    DataGridItem itemReference = null;

                    // Expects every child of the table to be a DataGridItem, and needs the table,
                    // _groupDataList and pagedDataSource from a bind earlier in this request.
                    foreach (Control item in Controls[0].Controls)
                    {
                        var ditem = item as DataGridItem;
                        if (rowIndex == ditem.ItemIndex)
                        {
                            //if this is true we need to use group list not datasource.
                            if (_groupDataList != null)
                            {
                                // In grouped mode the index goes straight into the list that
                                // mirrors row order.
                                rowDataItem = _groupDataList[rowIndex];
                                itemReference = ditem;
                                break;
                            }
                            else
                            {
                                // Otherwise the index counts rows of the current page, which is
                                // also what enumerating pagedDataSource yields.
                                rowDataItem = pagedDataSource.Cast<object>().ElementAt(rowIndex);
                                itemReference = ditem;
                                break;
                            }
                        }
                    }
                    if (rowDataItem != null)
                    {
                        OnDataRowClick(new GridGroupRowEventArgs(rowIndex,rowDataItem,null));
                    }
                }
               
            }
            if (eventargument.StartsWith("gg_ApplyfilterValue"))
            {
                if (eventargument.Length > 0)
                {
                    // Copies typed textbox values into the filter criteria; the rebind that
                    // follows then applies them.
                    GetFilterValue();
                    this.DataBind();
                }
            }
            if (eventargument.StartsWith("gg_RemovefilterValue"))
            {
                // Only IsSet is cleared. FilterValue stays, so the textboxes still show the last
                // values while ApplyFilter skips them.
                ClearFilterValues();
                this.DataBind();
            }
        }

        /// <summary>
        /// Looks in each Separator row for a cell whose first control is a Table and reads that
        /// table; only the filter table has a row marked filterRow, so other tables, such as a
        /// details table, add nothing.
        /// </summary>
        private string GetFilterValue()
        {
            Control table = this.Controls[0];

            foreach (var item in table.Controls)
            {
                DataGridItem ditem = item as DataGridItem;
                if (ditem != null)
                {
                    //super hacky i think.
                    if (ditem.ItemType == ListItemType.Separator)
                    {
                        foreach (var titem in ditem.Cells)
                        {
                            var td = (TableCell)titem;
                            if (td.Controls.Count > 0 && td.Controls[0] is Table)
                            {
                                FillFilterValues(td.Controls.OfType<Table>().First());
                                break;
                            }
                        }
                    }
                }
            }
            return "";
        }

        private void FillFilterValues(Table parent)
        {
            foreach (var row in parent.Rows)
            {
                var tr = row as TableRow;
                if (tr != null)
                {
                    // Only the textbox row of the filter table carries this mark.
                    if (tr.Attributes["filterRow"] != null)
                    {
                        foreach (var cell in tr.Cells)
                        {
                            var td = cell as TableCell;
                            if (td != null)
                            {
                                // Each cell holds one TextBox whose ID is the ControlId of its
                                // FilterCriteria.
                                var tb = td.Controls.OfType<TextBox>().First();
                                // An empty box leaves its criterion as it was; only Remove Filter
                                // clears it.
                                if (tb.Text != null && tb.Text.Length > 0)
                                {
                                    var param = _filters.Where(x => x.ControlId == tb.ID).First();
                                    try
                                    {
                                        // For example, "42" for an int column gives 42 and sets
                                        // the filter, while "abc" throws FormatException and the
                                        // criterion stays unchanged.
                                        object val = Convert.ChangeType(tb.Text, param.ColumnType);
                                        param.FilterValue = val;
                                        param.IsSet = true;
                                        _filterSet = true;
                                    }
                                    catch (InvalidCastException)
                                    { } //ignore any invalid filter values.
                                    catch (FormatException)
                                    { }
                                    catch (OverflowException)
                                    { }
                                }
                            }
                        }
                    }
                }
            }
        }

        private void ClearFilterValues()
        {
            // Needs _filters to exist, which it does once a filter row has been built in this
            // request.
            foreach (var item in _filters)
            {
                item.IsSet = false;
            }
        }

        //this is super experimental and only works for gross data structures 1 number int/string/datetime
        private void RenderRowDetailsTemplate(Object source, Control container)
        {
            // Needs both detail fields and a property name to read; otherwise the container stays
            // empty.
            if (_detailFields != null && _detailFields.Count > 0 && _detailsDataSourcePath != null && _detailsDataSourcePath.Length > 0)
            {
                var table = new Table();

                table.CssClass = "gg_detailTable";
                // DetailsSourcePath names a property on the clicked row's item; its value is shown
                // as a grid when it is a collection, or as name/value rows when it is a single
                // object.
                Type rowDataType = source.GetType().GetProperty(_detailsDataSourcePath).PropertyType;
                Object rowData = source.GetType().GetProperty(_detailsDataSourcePath).GetValue(source);

                IEnumerable rowDataItems = rowData as IEnumerable;
                //We have an enumerable not one object
                if (rowDataItems != null)
                {
                    // Header cells use HeaderText, falling back to DataField.
                    var titleRow = new TableRow();
                    titleRow.CssClass = "gg_detailTableRow";
                    foreach (var item in _detailFields)
                    {
                        var td = new TableCell();
                        td.Text = item.HeaderText != null ? item.HeaderText : item.DataField;
                        titleRow.Cells.Add(td);
                    }

                    table.Rows.Add(titleRow);

                    foreach (var item in rowDataItems)
                    {
                        TableRow dataRow = new TableRow();
                        foreach (var field in _detailFields)
                        {
                            var td = new TableCell();
                            // Every DataField must be a readable property of each element; values
                            // are converted to strings and HTML-encoded.
                            Object fieldValue = item.GetType().GetProperty(field.DataField).GetValue(item);
                            td.Text = HttpUtility.HtmlEncode(Convert.ToString(fieldValue));
                            dataRow.Cells.Add(td);
                        }

                        table.Rows.Add(dataRow);
                    }
                }
                else
                {
                    // One row per detail field: a title cell, then the value read from the single
                    // object.
                    foreach (var item in _detailFields)
                    {
                        
                        TableRow titleRow = new TableRow();
                        var tdTitle = new TableCell();
                        tdTitle.Text = item.HeaderText != null ? item.HeaderText : item.DataField;
                        
                        Object fieldValue = rowData.GetType().GetProperty(item.DataField).GetValue(rowData);
                        
                        var tdData = new TableCell();
                        tdData.Text = HttpUtility.HtmlEncode(Convert.ToString(fieldValue));

                        titleRow.Cells.Add(tdTitle);
                        titleRow.Cells.Add(tdData);
                        table.Rows.Add(titleRow);
                    }
                }
                container.Controls.Add(table);
           }   
        }

        /// <summary>
        /// With ID "grid1" and UniqueID "ctl00$grid1", the script is var grid1;grid1 = new
        /// groupGrid("grid1","ctl00$grid1"); the variable name matches the onclick text written in
        /// OnPreRender, so the ID must be a valid script identifier.
        /// </summary>
        private string CreateClientScript()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("var " + this.ID + ";");
            sb.Append(this.ID + " = new groupGrid(" + "\"" + this.ID + "\"" + "," + "\"" + this.UniqueID + "\"" + ");");
            return sb.ToString();
        }

        #region Grouping Helpers

        /// <summary>
        /// Copies DataSource into a List of its element type, so later reflected LINQ calls get a
        /// typed IEnumerable, and filtering leaves the caller's list untouched. The element type is
        /// the first generic argument of the DataSource type, so DataSource must be a closed
        /// generic type that implements IList; for example, a List&lt;Order&gt; gives a new
        /// List&lt;Order&gt;.
        /// </summary>
        private void SetDataSourceObject()
        {
            var src = this.DataSource;
            Type listDefinition = typeof(System.Collections.Generic.List<>);
            string itemTypeName = src.GetType().UnderlyingSystemType.GenericTypeArguments.First().AssemblyQualifiedName;
            Type listType = listDefinition.MakeGenericType(Type.GetType(itemTypeName));

            _genericDataSource = Activator.CreateInstance(listType);
            IList ltSource = (IList)src;
            foreach (var item in ltSource)
            {
                // Add is called through reflection because the list type is only known at run
                // time.
                _genericDataSource.GetType().GetMethod("Add").Invoke(_genericDataSource, new object[] { item });
            }
            _genericParamObject = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(Type.GetType(itemTypeName)); // only its type is used
        }

        /// <summary>
        /// Chains one Enumerable.Where per set filter, so several filters combine with AND: City =
        /// "Paris" and Qty = 3 become Where(x =&gt; x.City == "Paris").Where(x =&gt; x.Qty == 3).
        /// The result is lazy and is enumerated only when grouping or listing rows.
        /// </summary>
        private void ApplyFilter()
        {
            var listWhereMethods = from x in typeof(System.Linq.Enumerable).GetMethods(BindingFlags.Static | BindingFlags.Public)
                                 where x.Name == "Where" select x;

            MethodInfo whereGeneric2 = null;

            foreach (var item in listWhereMethods)
            {
                // Of the two-parameter Where overloads, the one whose predicate is Func<T,bool>
                // has the type name Func`2, while the indexed overload uses Func<T,int,bool>.
                if (item.GetParameters().Count() == 2)
                {
                    if (item.GetParameters()[1].ParameterType.Name == typeof(Func<,>).Name)
                    {
                        whereGeneric2 = item;
                        break;
                    }
                }
            }
            _whereFilterMethod = whereGeneric2;

            var param = Expression.Parameter(_genericParamObject.GetType(), "x");


            Type funcGeneric = typeof(Func<,>).MakeGenericType(_genericParamObject.GetType(), typeof(bool));

            foreach (var item in _filters.Where(x => x.IsSet == true))
            {
                //do an each of the filters
                MemberExpression property = Expression.Property(param, item.ColumnName);

                // An exact equality test; the constant takes the runtime type of FilterValue,
                // which FillFilterValues produced with Convert.ChangeType to the column's property
                // type.
                var equalsExpr = Expression.Equal(property, Expression.Constant(item.FilterValue));
                var compiledWhereExpr = Expression.Lambda(funcGeneric, equalsExpr, param).Compile();
                MethodInfo whereGShell = _whereFilterMethod.MakeGenericMethod(new Type[] { _genericParamObject.GetType() });
                // Each pass wraps the previous result, so the next filter sees only the items that
                // passed the earlier ones.
                _genericDataSource = whereGShell.Invoke(_genericDataSource, new object[] { _genericDataSource, compiledWhereExpr });
            }
        }

        /// <summary>
        /// Picks GroupBy(source, keySelector), the two-parameter overload whose second parameter is
        /// a Func`2, and stores it open for GetGroupedSource to close over the element and key
        /// types.
        /// </summary>
        private void GetGroupByMethod()
        {
            var listMethods = from x in typeof(System.Linq.Enumerable).GetMethods(BindingFlags.Static | BindingFlags.Public)
                              where x.Name == "GroupBy" select x;

            MethodInfo groupByGeneric2 = null;

            foreach (var item in listMethods)
            {
                if (item.GetParameters().Count() == 2)
                {
                    if (item.GetParameters()[1].ParameterType.Name == typeof(Func<,>).Name)
                    {
                        groupByGeneric2 = item;
                        break;
                    }
                }
            }
            _groupByMethodInfo = groupByGeneric2;
           
        }

        /// <summary>
        /// Builds and compiles x =&gt; x.&lt;propertyName&gt;, closes GroupBy over the element type
        /// and that property's type, and runs it on the current, possibly filtered, source;
        /// propertyName must name a public property of the element type.
        /// </summary>
        private Object GetGroupedSource(string propertyName)
        {
            var param = Expression.Parameter(_genericParamObject.GetType(), "x");
            MemberExpression property = Expression.Property(param, propertyName);

            var type = _genericParamObject.GetType().GetProperty(propertyName).PropertyType;
            _groupByPropertyType = type;
            Type funcGenericType = typeof(Func<,>).MakeGenericType(_genericParamObject.GetType(), type);
            _groupByParamDelegate = Expression.Lambda(funcGenericType, property, param).Compile();

            MethodInfo groupByShell = _groupByMethodInfo.MakeGenericMethod(new Type[] { _genericParamObject.GetType(), _groupByPropertyType });
            
            return groupByShell.Invoke(_genericDataSource, new object[] { _genericDataSource, _groupByParamDelegate });
        }
       
        #endregion
        #region Filter Helpers
        /// <summary>
        /// Matches each BoundColumn to a criterion by DataField, reusing an existing one so that
        /// set values survive a rebind; other column kinds get no filter. The index counts only
        /// BoundColumns, so bound columns Name and Age give control IDs Name_filter_0 and
        /// Age_filter_1.
        /// </summary>
        private void InitializeFilters(DataGridColumn[] columns)
        {
            if (_filters == null)
            {
                _filters = new List<FilterCriteria>();
            }

            int index = 0;
            
            // Makes sure the element type is known before property types are looked up.
            if (_genericParamObject == null)
                SetDataSourceObject();

            foreach (var item in columns)
            {
                var column = item as BoundColumn;
                if (column != null)
                {
                    FilterCriteria fcNew = new FilterCriteria();
                    string propName = column.DataField;

                    // Each DataField must be a property of the element type.
                    Type propType = _genericParamObject.GetType().GetProperty(propName).PropertyType;
                    if (_filters.Count > 0 && _filters.Where(x => x.ColumnName == propName).Count() > 0)
                    {
                        var fc = _filters.Where(x => x.ColumnName == propName).First();
                        var ctrlId = propName + "_filter_" + index;
                        fc.ColumnName = propName;
                        fc.ColumnType = propType;
                        fc.ControlId = ctrlId;
                        fc.FilterColumnIndex = index;
                    }
                    else
                    {
                        var ctrlId = propName + "_filter_" + index;
                        fcNew.ColumnName = propName;
                        fcNew.ColumnType = propType;
                        fcNew.ControlId = ctrlId;
                        fcNew.FilterColumnIndex = index;
                        _filters.Add(fcNew);
                    }

                    index++;

                }
            }
        }

        /// <summary>
        /// Builds a three-row table: the column names, one textbox per criterion in the row marked
        /// filterRow, and a cell holding the two buttons.
        /// </summary>
        private Table GenerateFilterControls(TableRowCollection rows, DataGridColumn[] columns)
        {
            
            Table tbl = new Table();
            //We need to reference the table header!
            tbl.Width = this.Width;
            TableRow row1 = new TableRow();
            TableRow row2 = new TableRow();
            row2.Attributes.Add("filterRow", "true");
            TableRow row3 = new TableRow();
            tbl.Rows.Add(row1);
            tbl.Rows.Add(row2);
            tbl.Rows.Add(row3);

            row1.CssClass = "gg_FilterRow";
            row2.CssClass = "gg_FilterRow";
            row3.CssClass = "gg_FilterRow";
            TableRow headerRow = rows[0];
            int colIndex = 0;
            foreach (var item in _filters)
            {
                // The width is taken by position from the column array, following the order of the
                // criteria.
                Unit width = columns[colIndex].ItemStyle.Width;
                TableCell title = new TableCell();
                title.Text = item.ColumnName;
                title.Width = width;
                row1.Cells.Add(title);

                TableCell filter = new TableCell();
                filter.Width = width;
                TextBox tb = new TextBox();
                // Static client ID mode makes the rendered id equal to ControlId.
                tb.ClientIDMode = ClientIDMode.Static;
                tb.ID = item.ControlId;
                // Shows the stored FilterValue whether or not the criterion is set.
                tb.Text = (item.FilterValue != null && item.FilterValue.ToString().Length > 0) ? item.FilterValue.ToString() : "";
                filter.Controls.Add(tb);
                row2.Cells.Add(filter);
    

                colIndex++;
            }
            TableCell btns = new TableCell();
            btns.ColumnSpan = _filters.Count;
            Button b1 = new Button();
            b1.Text = "Apply Filter";
            // The reference posts this control back with the given argument, and "return false"
            // stops the button's own form submit.
            b1.Attributes.Add("onclick", this.Page.ClientScript.GetPostBackEventReference(this, "gg_ApplyfilterValue") + ";return false;");
            Button b2 = new Button();
            b2.Text = "Remove Filter";
            b2.Attributes.Add("onclick", this.Page.ClientScript.GetPostBackEventReference(this, "gg_RemovefilterValue") + ";return false;");
            btns.Controls.Add(b1);
            btns.Controls.Add(b2);
            row3.Cells.Add(btns);
            return tbl;
       
        }
        #endregion

        /// <summary>
        /// Carries the grid's paging settings into the PagedDataSource used for the pager and the
        /// ungrouped rows.
        /// </summary>
        private PagedDataSource CreatePagedDataSource()
        {
            PagedDataSource pds = new PagedDataSource();
            pds.CurrentPageIndex = CurrentPageIndex;
            pds.PageSize = PageSize;
            pds.AllowPaging = AllowPaging;
            pds.AllowCustomPaging = AllowCustomPaging;
            pds.VirtualCount = VirtualItemCount;

            return pds;
        }
    }
}
