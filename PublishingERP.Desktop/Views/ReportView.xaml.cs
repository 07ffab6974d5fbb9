/*
 * Shows a report whose column set varies. The view gives the ReportViewModel a save-file picker
 * and a file opener, and listens for changes to its Columns. It rebuilds the grid's columns when a
 * model arrives and each time Columns changes. Each row is read by index, so column c shows
 * element [c] of the row.
 */
using PublishingERP.Presentation;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;

namespace PublishingERP.Desktop.Views
{
    public partial class ReportView : UserControl
    {
        /// <summary>
        /// عدد أعمدة التقرير يتغيّر من تقرير إلى آخر —
        /// فلا يصحّ تثبيت الأعمدة في XAML؛ تُبنى عند تغيّر النموذج وعند تغيّر أعمدته.
        /// </summary>
        public ReportView()
        {
            InitializeComponent();
            DataContextChanged += (_, e) =>
            {
                // Unsubscribing the old model stops it from rebuilding this grid after it has been
                // replaced.
                if (e.OldValue is ReportViewModel oldvm)
                    oldvm.PropertyChanged -= OnChanged;
                if (e.NewValue is not ReportViewModel vm) return;
                vm.PickSavePath = SavePath;
                vm.OpenFile     = Open;
                vm.PropertyChanged += OnChanged;
                // The columns are built at once, because the model may already hold columns before
                // any change is raised.
                BuildColumns(vm);
            };
        }

        private void OnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ReportViewModel.Columns) && sender is ReportViewModel vm)
                BuildColumns(vm);
        }

        private void BuildColumns(ReportViewModel vm)
        {
            // Clearing first stops columns from the previous report from piling up.
            Table.Columns.Clear();
            for (int c = 0; c < vm.Columns.Count; c++)
            {
                var col = vm.Columns[c];
                // Each column binds to the row indexer at its own position, so the third column
                // binds to [2]. A positive Width gives fixed pixels, while zero or less gives a
                // one-star share of the free space.
                var column = new DataGridTextColumn
                {
                    Header  = col.Header,
                    Binding = new Binding($"[{c}]"),
                    Width   = col.Width > 0 ? new DataGridLength(col.Width)
                                            : new DataGridLength(1, DataGridLengthUnitType.Star),
                };
                // A numeric column gets both cell and header styles. Latin styling is used only
                // when the column is not numeric, and it styles only the cells.
                if (col.IsNumber)
                {
                    column.ElementStyle = (Style)FindResource("NumberCell");
                    column.HeaderStyle  = (Style)FindResource("NumberHeader");
                }
                else if (col.IsLatin)
                {
                    column.ElementStyle = (Style)FindResource("LatinCell");
                }
                Table.Columns.Add(column);
            }
        }

        private static string? SavePath(string suggested)
        {
            var dlg = new SaveFileDialog
            {
                Filter     = $"{PublishingERP.Presentation.Texts.Get("Rep.FileFilter")}|*.xlsx",
                FileName   = suggested,
                DefaultExt = ".xlsx",
                AddExtension = true,
            };
            // Null means the user cancelled, and the model receives no path.
            return dlg.ShowDialog() == true ? dlg.FileName : null;
        }

        private static void Open(string path)
        {
            try
            {
                // An existing file is opened with the shell's associated program. A missing path
                // does nothing.
                if (System.IO.File.Exists(path))
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path)
                    {
                        UseShellExecute = true,
                    });
            }
            catch (Exception) { }
        }
    }
}
