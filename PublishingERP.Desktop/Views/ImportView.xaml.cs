/*
 * Import screen code-behind that keeps the file dialog in the view and gives an ImportViewModel a
 * picker function when it becomes the DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PublishingERP.Presentation;

namespace PublishingERP.Desktop.Views;

public partial class ImportView : UserControl
{
    public ImportView()
    {
        InitializeComponent();

        DataContextChanged += (_, e) =>
        {
            if (e.NewValue is ImportViewModel vm) vm.PickFile = Pick;
        };
    }

    private static string? Pick()
    {
        // Filter pairs are label|pattern: a localized label for csv, txt and tsv, then a second
        // entry labelled and matching all files.
        var dialog = new OpenFileDialog
        {
            Filter = Texts.Get("Import.FileFilter") + "|*.csv;*.txt;*.tsv|*.*|*.*",
            CheckFileExists = true,
        };
        // Cancelling the dialog returns null.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }
}
