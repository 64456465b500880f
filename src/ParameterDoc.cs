/*
 * Builds a printable A4 FlowDocument listing each non-null parameter of every database held by a
 * ParameterDatabase, splitting the content into pages by measured heights. CreateDocumentation
 * first builds one TableRowGroup per parameter on the dispatcher, each measured through
 * GetSectionHeight. It then walks the databases: each one opens with a large heading, its later
 * pages get a small header with a page number, and every page carries a fresh column heading table
 * followed by as many row groups as fit. Each Create…AndSize helper returns an element with its
 * measured height, detached from the measuring document so it can be placed in the output.
 */
using DatabaseEditor.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

namespace DatabaseEditor
{
    public static class ParameterDoc
    {
        /// <summary>
        /// Sets up the A4 page: LengthConverter turns 21.0cm and 29.7cm into device-independent
        /// units at 96 per inch, about 793.7 by 1122.5, and a ColumnWidth equal to the page width
        /// keeps the page to a single column.
        /// </summary>
        public static FlowDocument CreateDocument()
        {

            var doc = new FlowDocument();


            var lengthConverter = new LengthConverter();

            var fwidth = (double)lengthConverter.ConvertFromInvariantString("21.0cm");
            var fheight = (double)lengthConverter.ConvertFromInvariantString("29.7cm");
            doc.PageWidth = fwidth;
            doc.PageHeight = fheight;
            doc.ColumnWidth = fwidth;
            doc.FontFamily = new FontFamily("Calibri");

            // Left and right padding of 48 leave a content width of about 697.7, which holds the
            // eight table columns set below, at most 170 + 40 + 6 × 80 = 690 wide.
            doc.PagePadding = new Thickness(48, 24, 48, 24);
            return doc;
        }

        /// <summary>
        /// Stacks three centred paragraphs: the database name at size 36, its version prefixed with
        /// v at size 18 (version 2 gives "v2"), and the wrapper's name at size 36. GetSectionHeight
        /// detaches the measured section again, so the caller may add it to the output document.
        /// </summary>
        public static ItemAndInfo<Section> CreateLargeHeadingAndSize(ParameterDatabase db, ParameterDatabaseWrapper pdw, int pageNum)
        {
            var section = new Section();

            var paragraph = new Paragraph(new Run(db.Name))
            {
                FontSize = 36,
                TextAlignment = TextAlignment.Center
            };
            section.Blocks.Add(paragraph);
            paragraph = new Paragraph(new Run("v" + db.Version))
            {
                FontSize = 18,
                TextAlignment = TextAlignment.Center
            };
            section.Blocks.Add(paragraph);

            paragraph = new Paragraph(new Run(pdw.Name))
            {
                FontSize = 36,
                TextAlignment = TextAlignment.Center
            };
            section.Blocks.Add(paragraph);
            var height = GetSectionHeight(section);

            
            
            return new ItemAndInfo<Section>(section, height);
        }
        /// <summary>
        /// Builds the running header for continuation pages as a four-column table: database name
        /// left, version and wrapper name centred, and "Page n" right, so pageNum 3 gives "Page 3".
        /// The table stays inside the returned section, which GetSectionHeight has already detached
        /// from its measuring document.
        /// </summary>
        public static ItemAndInfo<Section> CreateSmallHeadingAndSize(ParameterDatabase db, ParameterDatabaseWrapper pdw, int pageNum)
        {
            //Parameter Table
            var rowGroup = new TableRowGroup();
            var row = new TableRow();


            row.FontSize = 14;
            row.FontWeight = FontWeights.SemiBold;

            var cell = new TableCell(new Paragraph(new Run(db.Name)));
            cell.TextAlignment = TextAlignment.Left;
            row.Cells.Add(cell);
            cell = new TableCell(new Paragraph(new Run("v" + db.Version)));
            cell.TextAlignment = TextAlignment.Center;
            row.Cells.Add(cell);

            cell = new TableCell(new Paragraph(new Run(pdw.Name)));
            cell.TextAlignment = TextAlignment.Center;
            row.Cells.Add(cell);

            cell = new TableCell(new Paragraph(new Run("Page " + pageNum)));
            cell.TextAlignment = TextAlignment.Right;
            row.Cells.Add(cell);
            rowGroup.Rows.Add(row);

            // A second, empty row at size 10 leaves a blank line under the header.
            row = new TableRow();
            row.FontSize = 10;
            row.FontWeight = FontWeights.Bold;
            cell = new TableCell(new Paragraph(new Run("")));
            cell.TextAlignment = TextAlignment.Left;
            cell.ColumnSpan = 3;
            row.Cells.Add(cell);
            rowGroup.Rows.Add(row);


            var newTable = new Table();
            //initialize columns
            for (int i = 0; i < 4; i++)
            {
                var col = new TableColumn();
                newTable.Columns.Add(col);
            }
            newTable.RowGroups.Add(rowGroup);


            //get height
            var section = new Section() { Blocks = { newTable } };

            var height = GetSectionHeight(section);
            return new ItemAndInfo<Section>(section, height);
        }

        /// <summary>
        /// Builds the column heading table that starts each page's parameter table;
        /// CreateDocumentation appends parameter row groups to the returned table, so this heading
        /// group stays RowGroups[0].
        /// </summary>
        public static ItemAndInfo<Table> CreateTableHeadingAndSize()
        {

            var rowGroup = new TableRowGroup();
            var row = new TableRow();
            row.FontSize = 16;
            row.FontWeight = FontWeights.Bold;
            TableCell cell = null;
            string[] strings = { "Pid", "Name", "Min", "Max", "Value", "Default", "Unit", "Scaling" };
            foreach (var str in strings)
            {
                cell = new TableCell(new Paragraph(new Run(str)));
                // Pid and Name are left-aligned to match the left-aligned data cells built in
                // CreateRowGroupAndSize; the other labels are centred, and each label gets a
                // one-unit bottom border.
                cell.TextAlignment = str == "Name" || str == "Pid" ? TextAlignment.Left : TextAlignment.Center;
                cell.BorderBrush = Brushes.Black;
                cell.BorderThickness = new Thickness(0, 0, 0, 1);
                row.Cells.Add(cell);
            }

            rowGroup.Rows.Add(row);

            // An empty row follows as a gap between the labels and the first parameter.
            row = new TableRow();
            cell = new TableCell(new Paragraph(new Run(string.Empty)));
            cell.ColumnSpan = 7;
            row.Cells.Add(cell);
            rowGroup.Rows.Add(row);


            var newTable = new Table();
            //initialize columns
            for (int i = 0; i < 8; i++)
            {
                var col = new TableColumn();
                // Widths are chosen by comparing the loop index with Column enum values, so they
                // follow that enum's numbering; CreateRowGroupAndSize repeats the same widths so
                // its measured heights match the table the rows end up in.
                switch (i)
                {
                    case (int)Column.Name:
                        col.Width = new GridLength(170);
                        break;
                    case (int)Column.Pid:
                        col.Width = new GridLength(40);
                        break;
                    default:
                        col.Width = new GridLength(80);
                        break;
                }
                newTable.Columns.Add(col);
            }
            newTable.RowGroups.Add(rowGroup);


            //get height, remove from document
            var section = new Section() { Blocks = { newTable } };

            var height = GetSectionHeight(section);
            // The table is taken back out of the measuring section because a WPF block can have
            // only one parent, and the caller places it in another section.
            section.Blocks.Remove(newTable);
            return new ItemAndInfo<Table>(newTable, height);
        }
        /// <summary>
        /// Builds and measures the four rows shown for one parameter: a bold data row with the
        /// eight values in the heading's column order, a small blank spacer row, an italic comment
        /// row whose empty first cell makes the comment start under the Name heading and span the
        /// remaining seven columns, and a trailing blank row.
        /// </summary>
        public static ItemAndInfo<TableRowGroup> CreateRowGroupAndSize(Parameter parameter)
        {
            //Parameter row
            var rowGroup = new TableRowGroup();
            var row = new TableRow();
            row.FontSize = 12;
            row.FontWeight = FontWeights.Bold;

            var cell = new TableCell(new Paragraph(new Run(parameter.Pid.ToString())));
            cell.TextAlignment = TextAlignment.Left;
            row.Cells.Add(cell);

            cell = new TableCell(new Paragraph(new Run(parameter.Name)));
            cell.TextAlignment = TextAlignment.Left;
            row.Cells.Add(cell);


            cell = new TableCell(new Paragraph(new Run(parameter.Min)));
            cell.TextAlignment = TextAlignment.Center;
            row.Cells.Add(cell);

            cell = new TableCell(new Paragraph(new Run(parameter.Max)));
            cell.TextAlignment = TextAlignment.Center;
            row.Cells.Add(cell);

            cell = new TableCell(new Paragraph(new Run(parameter.ActualValue)));
            cell.TextAlignment = TextAlignment.Center;
            row.Cells.Add(cell);

            cell = new TableCell(new Paragraph(new Run(parameter.DefaultValue)));
            cell.TextAlignment = TextAlignment.Center;
            row.Cells.Add(cell);

            cell = new TableCell(new Paragraph(new Run(parameter.Unit)));
            cell.TextAlignment = TextAlignment.Center;
            row.Cells.Add(cell);

            cell = new TableCell(new Paragraph(new Run(parameter.Scaling.ToString())));
            cell.TextAlignment = TextAlignment.Center;
            row.Cells.Add(cell);

            rowGroup.Rows.Add(row);


            row = new TableRow();
            row.FontSize = 10;
            row.FontWeight = FontWeights.Bold;
            cell = new TableCell(new Paragraph(new Run("")));
            cell.TextAlignment = TextAlignment.Left;
            row.Cells.Add(cell);
            row.Cells[0].ColumnSpan = 8;
            rowGroup.Rows.Add(row);


            //Comment row
            row = new TableRow();
            row.FontSize = 12;
            row.FontStyle = FontStyles.Italic;
            rowGroup.Rows.Add(row);

            cell = new TableCell(new Paragraph(new Run("")));
            cell.TextAlignment = TextAlignment.Left;
            row.Cells.Add(cell);
            row.Cells[0].ColumnSpan = 1;

            cell = new TableCell(new Paragraph(new Run(parameter.Comment)));
            cell.TextAlignment = TextAlignment.Left;
            row.Cells.Add(cell);
            row.Cells[1].ColumnSpan = 7;


            row = new TableRow();
            row.Cells.Add(new TableCell(new Paragraph(new Run(string.Empty))));
            row.Cells[0].ColumnSpan = 8;
            rowGroup.Rows.Add(row);


            var newTable = new Table();
            //initialize columns
            for (int i = 0; i < 8; i++)
            {
                var col = new TableColumn();
                switch (i)
                {
                    case (int)Column.Name:
                        col.Width = new GridLength(170);
                        break;
                    case (int)Column.Pid:
                        col.Width = new GridLength(40);
                        break;
                    default:
                        col.Width = new GridLength(80);
                        break;
                }
                newTable.Columns.Add(col);
            }



            //get height, remove from document

            var section = new Section();

            // The row group is measured inside a table with the same column widths, so long names
            // or comments wrap the same way they will in the page table.
            newTable.RowGroups.Add(rowGroup);
            section.Blocks.Add(newTable);

            var height = GetSectionHeight(section);
            // Detaching the row group from this temporary table lets CreateDocumentation add it to
            // a page table later; the returned height is that of the whole measuring control, not
            // of the row group alone.
            newTable.RowGroups.Remove(rowGroup);


            return new ItemAndInfo<TableRowGroup>(rowGroup, height);
        }

        /// <summary>
        /// Measures a block by placing it in a throwaway A4 FlowDocument, showing that in a
        /// RichTextBox inside a Viewbox, and running a layout pass with unbounded space so the
        /// Viewbox takes its natural size; the Viewbox's ActualHeight is returned.
        /// </summary>
        public static double GetSectionHeight(Section section)
        {
            var doc = new FlowDocument();

            var lengthConverter = new LengthConverter();

            var fwidth = (double)lengthConverter.ConvertFromInvariantString("21.0cm");
            var fheight = (double)lengthConverter.ConvertFromInvariantString("29.7cm");
            doc.PageWidth = fwidth;
            doc.PageHeight = fheight;
            doc.ColumnWidth = fwidth;
            doc.PagePadding = new Thickness(48, 24, 48, 24);

            doc.Blocks.Add(section);
            // WPF controls are tied to the thread that created them, so the section passed in must
            // come from the same thread as this call.
            var rtb = new RichTextBox() { Width = Double.MaxValue, Document = doc };
            var viewbox = new Viewbox() { Child = rtb };
            viewbox.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
            viewbox.Arrange(new Rect(viewbox.DesiredSize));
            var sectionSize = new Size() { Height = viewbox.ActualHeight, Width = viewbox.ActualWidth };
            // Removing the section frees it from this temporary document; without this, adding it
            // to the output document would throw because the block would already have a parent.
            doc.Blocks.Remove(section);
            return sectionSize.Height;
        }

        /// <summary>
        /// Works in two passes: first every database's row groups are built and measured, then they
        /// are laid out on pages. A database's parameters are queued on the dispatcher one by one
        /// and awaited together, and ConvertAll keeps the results in Parameters order with null
        /// entries left out.
        /// </summary>
        public static async Task<FlowDocument> CreateDocumentation(ParameterDatabase paramDB, Dispatcher dispatcher)
        {
            var dbAndRows = new List<DatabaseAndRows>();
            foreach (var dbw in paramDB.Databases)
            {
                var taskList = new List<Task<ItemAndInfo<TableRowGroup>>>();
                foreach (var p in dbw.Parameters)
                {
                    if (p == null)
                    {
                        continue;
                    }

                    // InvokeAsync runs the row builder on the dispatcher's thread, so the WPF
                    // elements it creates belong to that thread.
                    var groupTask = dispatcher.InvokeAsync(() => ParameterDoc.CreateRowGroupAndSize(p));

                    taskList.Add(groupTask.Task);

                }
                await Task.WhenAll(taskList);
                // Reading Result does not block here because WhenAll has already completed every
                // task.
                var rows = taskList.ConvertAll(t => t.Result).ToList();
                dbAndRows.Add(new DatabaseAndRows(dbw, rows));
            }
            var doc = ParameterDoc.CreateDocument();

            
            // isFirstPage is true while the next page to fill is the first page of the current
            // database; it decides whether that page gets the small header.
            bool isFirstPage = true;
            var curTable = new Table();
            var section = new Section();
            int pageNum = 1;
            foreach (var dbAndRow in dbAndRows)
            {
                bool addHeaderRow = true;
                // remaining is the running height of the page being filled; it starts at 48, grows
                // with each heading and row group added, and is reset to 48 after each page.
                var remaining = 48d;
                // Both branches open the database with its large heading; only later databases
                // also force a page break, and they set isFirstPage back to true so their first
                // page gets no small header.
                if (isFirstPage)
                {
                    var largeHeading = ParameterDoc.CreateLargeHeadingAndSize(paramDB, dbAndRow.Database, pageNum);
                    section = largeHeading.Item;
                    remaining += largeHeading.Height; 
                }
                else
                {
                    var largeHeading = ParameterDoc.CreateLargeHeadingAndSize(paramDB, dbAndRow.Database, pageNum);
                    section = largeHeading.Item;
                    remaining += largeHeading.Height; 
                    section.BreakPageBefore = true;
                    isFirstPage = true;
                }

                // i advances only inside the packing loop below, so each pass of this loop
                // produces one page.
                for (int i = 0; i < dbAndRow.Rows.Count;)
                {
                    var currentRowGroup = dbAndRow.Rows[i];
                    if (addHeaderRow)
                    {
                        // Continuation pages of a database get a new section holding the small
                        // header with the current page number and a page break before it.
                        if (!isFirstPage)
                        {
                            var smallHeading = ParameterDoc.CreateSmallHeadingAndSize(paramDB, dbAndRow.Database, pageNum);
                            section = smallHeading.Item;
                            section.BreakPageBefore = true;
                            remaining += smallHeading.Height; 
                        }

                        var curTableSize = ParameterDoc.CreateTableHeadingAndSize();
                        remaining += curTableSize.Height;
                        curTable = curTableSize.Item;

                        addHeaderRow = false;
                    }
                    // Rows are packed until the next one would push the running height past the A4
                    // page height. A row taller than a whole page goes alone on its own page, after
                    // the table's heading row group.
                    while (remaining < doc.PageHeight && i < dbAndRow.Rows.Count)
                    {
                        currentRowGroup = dbAndRow.Rows[i];
                        // For example, with a page height of about 1122.5 and remaining at 1050, a
                        // row group of height 90 ends the page, since 1140 exceeds it, once the
                        // table already holds a parameter.
                        if (remaining + currentRowGroup.Height > doc.PageHeight && curTable.RowGroups.Count > 1)
                        {
                            break;
                        }
                        // Shading alternates by the row's index within its database, white for
                        // even and gainsboro for odd, so the stripes continue unbroken across page
                        // breaks.
                        if ((i % 2) == 0)
                        {
                            currentRowGroup.Item.Background = Brushes.White;
                        }
                        else
                        {
                            currentRowGroup.Item.Background = Brushes.Gainsboro;
                        }
                        curTable.RowGroups.Add(currentRowGroup.Item);
                        remaining += currentRowGroup.Height;
                        i++;
                    }
                    // Each finished table goes into its page's section and the section into the
                    // document; a database with no parameters never enters this loop, so its
                    // heading section is not added.
                    section.Blocks.Add(curTable);
                    doc.Blocks.Add(section);
                    remaining = 48;
                    isFirstPage = false;
                    // pageNum counts pages across all databases, so the small header numbers
                    // continue from one database to the next.
                    pageNum++;
                    addHeaderRow = true;
                }
            }
            return doc;
        }

    }
}
