// Client side of CustomControls.GroupGrid: a click on a group row collapses or expands the rows of that group.
function groupGrid(id, uniqueId)
{
    this.id = id;
    this.uniqueId = uniqueId;
}

groupGrid.prototype.toggleGroupExpandCollapse = function (row)
{
    row.collapsed = !row.collapsed;
    for (var next = row.nextElementSibling; next && !/\bgg_(groupHR|FilterRow)\b/.test(next.className); next = next.nextElementSibling)
    {
        next.style.display = row.collapsed ? "none" : "";
    }
};
