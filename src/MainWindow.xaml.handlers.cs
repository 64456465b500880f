/*
 * These handlers connect the parameter tree, the mapping tree, the parameter grid and the event
 * grid to the window state. Clicking a tree node rebuilds m_dbShown through the UpdateGridFrom*
 * methods and sets m_system_info.MappingTableSelected, which column generation, cell editing and
 * the command checks then read. Dragging grid rows carries a List<Parameter>. Dropping on a group
 * adds the pids; dropping on a mapping table adds signal parameters only. The editing handlers
 * cancel edits and deletes that Basic mode does not allow.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DatabaseEditor
{
    public partial class MainWindow
    {

        private void OnAutoGeneratingColumns(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            // Hides properties marked [Browsable(false)] and the IsReadOnly property from the
            // generated columns, but shows the virtual address while a mapping table is shown.
            if (e.PropertyName == "VirtualAddress" && m_system_info?.MappingTableSelected == true)
            {
                // OnCellEditEnding and OnEditValue recognise this column by the header text
                // "Virtual Address", so the strings must match.
                e.Column.Header = "Virtual Address";
            }
            else if(((PropertyDescriptor)e.PropertyDescriptor).IsBrowsable == false || e.PropertyName == "IsReadOnly")
            {
                e.Cancel = true;
            }
        }

        private void OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
        }

        /// <summary>
        /// The mapping flag is cleared even when the group is null, which leaves the grid
        /// unchanged. Members are resolved through the group's database wrapper in member order.
        /// Pids that Find does not resolve are skipped.
        /// </summary>
        private void UpdateGridFromGroup(ParameterGroup group)
        {
            if(m_system_info != null)
            {
                m_system_info.MappingTableSelected = false;
            }

            if (group == null)
            {
                return;
            }

            ParameterDatabaseWrapper db = group.Parent;

            if (db == null)
            {
                return;
            }

            m_dbShown = new ObservableCollection<Parameter>();
            foreach (ushort pid in group.Members)
            {
                Parameter p = db.Find(pid);
                if (p == null)
                {
                    continue;
                }

                m_dbShown.Add(p);
            }
            NotifyPropertyChanged("Database");
        }

        /// <summary>
        /// The grid gets a new collection copied from the wrapper's list, so changing the grid
        /// collection does not change db.Parameters. A null wrapper keeps the old rows but still
        /// raises the notification.
        /// </summary>
        private void UpdateGridFromDbWrapper(ParameterDatabaseWrapper db)
        {
            if (m_system_info != null)
            {
                m_system_info.MappingTableSelected = false;
            }

            if (db != null)
            {
                m_dbShown = new ObservableCollection<Parameter>(db.Parameters);
            }

            NotifyPropertyChanged("Database");
        }

        /// <summary>
        /// A null table empties the grid. Otherwise the flag is set before the notification, so the
        /// grid finds it true when it reads Database again. Each mapped parameter's VirtualAddress
        /// is overwritten with this table's address. For example, a parameter mapped at 10 in X and
        /// 20 in Y carries 20 after Y is shown.
        /// </summary>
        private void UpdateGridFromMappingTable(VirtualMappingTable table)
        {
            if(table == null)
            {
                m_dbShown = null;
                if(m_system_info != null)
                {
                    m_system_info.MappingTableSelected = false;
                }
                NotifyPropertyChanged("Database");
                return;
            }

            if (m_system_info != null)
            {
                m_system_info.MappingTableSelected = true;
            }

            ObservableCollection<Parameter> parameters = new ObservableCollection<Parameter>();
            foreach(VirtualMapping vp in table.Parameters)
            {
                Parameter param = vp.MappedParameter;
                param.VirtualAddress = vp.VirtualAddress;
                parameters.Add(param);
            }

            m_dbShown = parameters;
            NotifyPropertyChanged("Database");
        }

        private void OnPreviewRightMouseButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Focusing the TreeViewItem under the cursor selects it, so commands run from a
            // right-click use that item as SelectedItem.
            TreeViewItem treeViewItem = FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);

            if (treeViewItem == null)
            {
                return;
            }

            treeViewItem.Focus();
            e.Handled = true;
        }

        /// <summary>
        /// Only an exact ParameterGroup data context accepts the drop. Each dragged pid is handed
        /// to group.Add. The grid is not refreshed here.
        /// </summary>
        private void OnTreeViewDrop(object sender, DragEventArgs e)
        {
            var treeViewItem =
                FindAncestor<TreeViewItem>((DependencyObject)e.OriginalSource);

            if (treeViewItem == null)
            {
                return;
            }

            if (treeViewItem.DataContext.GetType() != typeof(ParameterGroup))
            {
                return;
            }

            ParameterGroup group = treeViewItem.DataContext as ParameterGroup;
            if (group == null)
            {
                return;
            }

            List<Parameter> parameters = e.Data.GetData(typeof(List<Parameter>)) as List<Parameter>;
            if (parameters == null || parameters.Count == 0)
            {
                return;
            }

            foreach (Parameter param in parameters)
            {
                group.Add(param.Pid);
            }
        }

        /// <summary>
        /// Drops are accepted on any TreeViewItem whose data is a VirtualMappingTable. Parameters
        /// outside a signal database are skipped without notice, which matches the check in
        /// OnMappingTreeDragOver.
        /// </summary>
        private void OnMappingTreeDrop(object sender, DragEventArgs e)
        {
            TreeViewItem treeViewItem =
                FindAncestor<TreeViewItem>((DependencyObject)e.OriginalSource);

            if (treeViewItem == null)
            {
                return;
            }

            List<Parameter> parameters = e.Data.GetData(typeof(List<Parameter>)) as List<Parameter>;
            if (parameters == null || parameters.Count == 0)
            {
                return;
            }

            VirtualMappingTable table = treeViewItem.DataContext as VirtualMappingTable;
            if (table == null)
            {
                return;
            }

            foreach(Parameter param in parameters)
            {
                if(param.Parent?.IsSignalDatabase != true)
                {
                    continue;
                }
                table.AddParameter(param);
            }
        }

        /// <summary>
        /// Clicking anything other than a table empties the grid and leaves the event unhandled. A
        /// table click shows its parameters and marks the event handled.
        /// </summary>
        private void MappingTableItemClick(object sender, MouseButtonEventArgs e)
        {
            VirtualMappingTable mapping_table = m_mappingTree.SelectedItem as VirtualMappingTable;
            if(mapping_table == null)
            {
                UpdateGridFromMappingTable(null);
                return;
            }

            UpdateGridFromMappingTable(mapping_table);

            e.Handled = true;
        }

        /// <summary>
        /// A wrapper node shows all its parameters; a group node shows its members; any other node
        /// clears the grid. In all three cases the event is handled so outer tree items do not also
        /// react.
        /// </summary>
        private void ParamterTreeItemClick(object sender, MouseButtonEventArgs e)
        {
            TreeViewItem treeViewItem = sender as TreeViewItem;
            if (treeViewItem == null)
            {
                return;
            }

            ParameterDatabaseWrapper db = treeViewItem.DataContext as ParameterDatabaseWrapper;
            if (db != null)
            {
                UpdateGridFromDbWrapper(db);
                e.Handled = true;
                return;
            }

            ParameterGroup group = treeViewItem.DataContext as ParameterGroup;
            if (group != null)
            {
                UpdateGridFromGroup(group);
                e.Handled = true;
                return;
            }

            m_dbShown = null;
            NotifyPropertyChanged("Database");

            e.Handled = true;
        }

        /// <summary>
        /// Only a committed edit in the Virtual Address column counts. Text that is not a ushort in
        /// 0–65535, such as "70000" or "-1", is ignored. The mapping is found by RealAddress equal
        /// to the row's Pid, unlike the move and remove handlers, which match on VirtualAddress.
        /// </summary>
        private void OnCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.EditAction != DataGridEditAction.Commit) return;

            var boundColumn = e.Column as DataGridBoundColumn;
            if (boundColumn == null) return;
            if (boundColumn.Header.ToString() != "Virtual Address") return;

            var textBox = e.EditingElement as TextBox;
            if (textBox == null) return;
            ushort new_value;
            if (ushort.TryParse(textBox.Text, out new_value) == false)
            {
                return;
            }

            VirtualMappingTable virt_table = m_mappingTree.SelectedItem as VirtualMappingTable;
            if(virt_table == null)
            {
                return;
            }

            Parameter p = e.Row.DataContext as Parameter;
            if (p == null)
            {
                return;
            }
            var v = virt_table.Parameters.FirstOrDefault((vp) => { return vp.RealAddress == p.Pid; });
            if(v == null)
            {
                return;
            }

            v.VirtualAddress = new_value;
        }

        private void OnMappingTreeDragOver(object sender, DragEventArgs e)
        {
            // Handled is set first so this handler decides the effect. The drag is a copy only
            // when every dragged parameter belongs to a signal database; a single config parameter
            // turns it off.
            e.Handled = true;
            List<Parameter> parameters = e.Data.GetData(typeof(List<Parameter>)) as List<Parameter>;
            if (parameters == null || parameters.Count == 0)
            {
                e.Effects = DragDropEffects.None;
                return;
            }

            foreach(Parameter param in parameters)
            {
                if (param.Parent?.IsSignalDatabase != true)
                {
                    e.Effects = DragDropEffects.None;
                    return;
                }
            }

            e.Effects = DragDropEffects.Copy;
        }

        private void OnMappingTreeDragEnter(object sender, DragEventArgs e)
        {
            // When the mapping tree exists and has items, the first root item is expanded if it is
            // itself a TreeViewItem, so dropped rows can target the tables under it.
            if (m_mappingTree == null || m_mappingTree.Items?.Count == 0)
            {
                return;
            }

            TreeViewItem tvi = m_mappingTree.Items[0] as TreeViewItem;
            if (tvi == null)
            {
                return;
            }

            tvi.IsExpanded = true;
        }

        private List<Parameter> GetSelectedParameters()
        {
            // Rows that are not Parameter objects, such as a new-item placeholder, are skipped.
            // The result may be empty, never null.
            List<Parameter> parameters = new List<Parameter>();
            foreach (object o in m_grid.SelectedItems)
            {
                Parameter param = o as Parameter;
                if (param != null)
                {
                    parameters.Add(param);
                }
            }
            return parameters;
        }

        /// <summary>
        /// The mouse-down handler records the press position and clears the flag. The move handler
        /// starts one drag once the pointer passes the system thresholds on both axes. The flag
        /// blocks a second DoDragDrop until the next press.
        /// </summary>
        bool m_bIsDraggingFromParameterList;
        Point m_parameterListMouseDownPos;
        private void OnDatagridMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || m_bIsDraggingFromParameterList)
            {
                return;
            }

            // Check that we move enough in both directions
            Point delta = e.GetPosition(null);
            // Both axes must pass, so for example a pointer that moves far to the right but only 1
            // px down starts no drag while the vertical threshold is above 1 px.
            if (Math.Abs(delta.X - m_parameterListMouseDownPos.X) < SystemParameters.MinimumHorizontalDragDistance)
            {
                return;
            }

            if (Math.Abs(delta.Y - m_parameterListMouseDownPos.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            // Get all the selected parameters
            m_bIsDraggingFromParameterList = true;
            List<Parameter> dragData = GetSelectedParameters();
            // DoDragDrop returns only when the drag ends. The drop handlers receive dragData as a
            // List<Parameter>.
            DragDrop.DoDragDrop(m_grid, dragData, DragDropEffects.Copy);
        }

        private void OnDatagridMouseDown(object sender, MouseEventArgs e)
        {
            m_parameterListMouseDownPos = e.GetPosition(null);
            m_bIsDraggingFromParameterList = false;
        }

        /// <summary>
        /// Recurses depth-first through generated containers. Items without a generated container,
        /// such as children of collapsed nodes, give null and are skipped.
        /// </summary>
        private void ClearTreeViewItemsControlSelection(ItemCollection ic, ItemContainerGenerator icg)
        {
            if (ic == null || icg == null)
            {
                return;
            }

            for (int i = 0; i < ic.Count; i++)
            {
                TreeViewItem tvi = icg.ContainerFromIndex(i) as TreeViewItem;

                if (tvi != null)
                {
                    ClearTreeViewItemsControlSelection(tvi.Items, tvi.ItemContainerGenerator);
                    tvi.IsSelected = false;
                }
            }
        }


        #region DataGrid events
        private void OnEventItemColumnGenerate(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            // Hides the IsDefault flag from the event grid's generated columns. The edit and
            // delete checks below still read it.
            if (e.PropertyName == "IsDefault")
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// In Basic mode, events marked IsDefault on a single selected built-in parameter cannot be
        /// edited. Custom parameters, and selections of zero or several parameters, are not
        /// restricted here.
        /// </summary>
        private void OnEventListBeginEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            List<Parameter> params_list = GetSelectedParameters();
            if (params_list == null || params_list.Count != 1)
            {
                return;
            }

            var item = e.Row.Item as ParameterEvent;
            if (item == null)
            {
                return;
            }

            var selected_param = params_list[0];
            if (m_system_info.Mode == UserMode.Basic && item.IsDefault == true && selected_param.IsCustom == false)
            {
                e.Cancel = true;
            }
        }

        private void OnEditValue(object sender, DataGridBeginningEditEventArgs e)
        {
            var item = e.Row.Item as Parameter;
            if (item == null)
            {
                return;
            }

            if (m_system_info.Mode == UserMode.Advanced)
            {
                return;
            }

            // In Basic mode only ActualValue of config parameters and the virtual address of a
            // mapping are editable on built-in parameters; custom parameters are editable in
            // every column.
            if (e.Column.Header.ToString() == "Virtual Address")
            {
                return;
            }

            // Parent is read without a null check. Config parameters allow ActualValue edits;
            // signal parameters do not, unless they are custom.
            if (item.Parent.IsSignalDatabase == false)
            {
                if (e.Column.Header.ToString() == "ActualValue")
                {
                    return;
                }
            }

            if (item.IsCustom)
            {
                return;
            }
            e.Cancel = true;
        }

        /// <summary>
        /// A preview handler for the event grid's Delete command. In Basic mode, with one built-in
        /// parameter selected, marking the event handled cancels the delete if any selected event
        /// is a default one. Other commands, Advanced mode and custom parameters pass through.
        /// </summary>
        private void ParameterEvent_PreviewDelete(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Command != DataGrid.DeleteCommand)
            {
                return;
            }

            if (m_system_info.Mode == UserMode.Advanced)
            {
                return;
            }

            List<Parameter> params_list = GetSelectedParameters();
            if (params_list == null || params_list.Count != 1)
            {
                return;
            }

            var selected_param = params_list[0];
            if (selected_param.IsCustom)
            {
                return;
            }

            var grid = e.Source as DataGrid;
            if (grid == null)
            {
                return;
            }
            foreach (object o in grid.SelectedItems)
            {
                var pe = o as ParameterEvent;
                if (pe != null && pe.IsDefault)
                {
                    e.Handled = true;
                    return;
                }
            }
        }
        #endregion
    }
}
