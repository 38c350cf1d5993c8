using System;

namespace CustomControls
{
    /// <summary>
    /// Plain holder for one column filter. Nothing here ties FilterColumnIndex, ColumnName and
    /// ColumnType to the same column. FilterValue is stored as object with no check against
    /// ColumnType. IsSet is an independent flag, so a criterion can hold a value while reporting
    /// unset.
    /// </summary>
    public sealed class FilterCriteria
    {
        #region Properties

        /// <summary>
        /// Gets or sets the filter column index.
        /// </summary>
        /// <value>The filter column index.</value>
        public int FilterColumnIndex { get; set; }

        /// <summary>
        /// Gets or sets the name of the column.
        /// </summary>
        /// <value>The name of the column.</value>
        public string ColumnName { get; set; }

        /// <summary>
        /// Gets or sets the type of the column.
        /// </summary>
        /// <value>The type of the column.</value>
        public Type ColumnType { get; set; }

        /// <summary>
        /// Gets or sets the control id.
        /// </summary>
        /// <value>The control id.</value>
        public string ControlId { get; set; }

        /// <summary>
        /// Gets or sets the filter value.
        /// </summary>
        /// <value>The filter value.</value>
        public object FilterValue { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is set.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is set; otherwise, <c>false</c>.
        /// </value>
        public bool IsSet { get; set; }

        #endregion Properties
    }
}
