/*
 * Gives an OpeningStockViewModel data context a save dialog, an open dialog and a file opener.
 * Both dialogs are limited to .xlsx files.
 */
using System.Windows.Controls;
using PublishingERP.Presentation;

namespace PublishingERP.Desktop.Views;

public partial class OpeningStockView : UserControl
{
    public OpeningStockView()
    {
        InitializeComponent();

        DataContextChanged += (_, e) =>
        {
            if (e.NewValue is not OpeningStockViewModel vm) return;
            vm.PickSavePath = SavePath;
            vm.PickFile = Pick;
            vm.OpenFile = Open;
        };
    }

    /// <summary>
    /// The dialog filter is the localized description from Texts, then the *.xlsx pattern after the
    /// pipe.
    /// </summary>
    private static string Filter => Texts.Get("OpeningStock.Xlsx.FileFilter") + "|*.xlsx";

    private static string? SavePath(string suggested)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = Filter,
            FileName = suggested,
            DefaultExt = ".xlsx",
            AddExtension = true,
        };
        // ShowDialog returns a nullable bool. Only true, meaning the user accepted, yields the
        // chosen path; a cancel gives null.
        return dlg.ShowDialog() == true ? dlg.FileName : null;
    }

    private static string? Pick()
    {
        // CheckFileExists makes the dialog reject names of files that are not on disk.
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = Filter,
            CheckFileExists = true,
        };
        return dlg.ShowDialog() == true ? dlg.FileName : null;
    }

    private static void Open(string path)
    {
        try
        {
            // A missing path is skipped. UseShellExecute has the shell open the file with its
            // associated program.
            if (System.IO.File.Exists(path))
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (System.Exception)
        {
            // silent: the file is kept, the user can open it manually
        }
    }
}
