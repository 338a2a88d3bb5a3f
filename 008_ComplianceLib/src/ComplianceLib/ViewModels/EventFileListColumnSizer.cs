using Syncfusion.SfDataGrid.XForms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ComplianceInterfaces;

namespace ComplianceLib.ViewModels
{
    /// <summary>
    /// Sizes star columns by integer ratios from the width provider instead of equal stars, and
    /// respects minimum widths that the grid applies.
    /// </summary>
    public class EventFileListColumnSizer : GridColumnSizer
    {
        SfDataGrid _grid;
        IColumnWidthProvider _columnWidthProvider;

        public EventFileListColumnSizer(SfDataGrid grid, IColumnWidthProvider columnWidthProvider)
        {
            _grid = grid;
            _columnWidthProvider = columnWidthProvider;
        }


        /// <summary>
        /// Sizes one column per pass from the front of the list. If the grid changes the width it
        /// was given, columns sized earlier are put back into the list and the pass is repeated
        /// with their width returned to the pool.
        /// </summary>
        protected override void SetStarWidthForColumns(double columnsWidth, IEnumerable<GridColumn> columns)
        {
            List<GridColumn> applySizeColumns = new List<GridColumn>();
            List<GridColumn> columnList = columns.ToList<GridColumn>();
            double availableColumnsWidth = columnsWidth;
            double margin = 0;
            while (columnList.Count > 0)
            {
                bool hasApplied = false;
                margin = 0;

                int total = 0;
                foreach (GridColumn col in columnList)
                {
                    total += _columnWidthProvider.GetRatio(col.MappingName);
                }

                // Whole pixels per ratio unit. For example, 500 px across ratios 2, 3 and 5 gives
                // 50, so the first column asks for 100. A total of zero makes this infinite.
                double pixelPerStars = Math.Floor(availableColumnsWidth / total);

                GridColumn firstGridColumn = columnList.First();
                pixelPerStars = pixelPerStars * _columnWidthProvider.GetRatio(firstGridColumn.MappingName);

                GridColumnSizer wrapper = DataGrid.GridColumnSizer;
                // The grid's own SetColumnWidth is not public, so it is found by reflection. It
                // returns the width it actually applied, which can differ from the width requested
                // when a minimum width applies.
                double actualPixelPerStars = (double)wrapper.GetType().GetRuntimeMethods().FirstOrDefault(x => x.Name == "SetColumnWidth")
                    .Invoke(wrapper, new object[] { firstGridColumn, pixelPerStars });

                // Get actual width value 
                if (pixelPerStars != actualPixelPerStars && pixelPerStars > 0)
                {
                    hasApplied = true;
                    // Remove applied column from column list (which one needs re-calc)
                    columnList.Remove(firstGridColumn);

                    /* On each loop some columns that were shorter than their target width will be marked to be enlarged 
                     * this takes that width up to the maximum allowed by their minimum size (which is not known here) 
                     * to ensure all columns get at least their minimum size and the minimum number of pixels per star is known */
                    foreach (GridColumn col in applySizeColumns)
                    {
                        if (!columnList.Contains(col))
                        {
                            margin += col.ActualWidth;
                            columnList.Add(col);
                        }
                    }
                    applySizeColumns.Clear();
                    availableColumnsWidth += margin;
                }

                // Subtracts the width actually applied, so the columns that follow share only what
                // is left.
                availableColumnsWidth -= actualPixelPerStars;

                // Columns that are fully sized don't need to be included in further recalc
                if (!hasApplied)
                {
                    columnList.Remove(firstGridColumn);
                    if (!applySizeColumns.Contains(firstGridColumn))
                    {
                        applySizeColumns.Add(firstGridColumn);
                    }
                }
            }
        }

    }
}
