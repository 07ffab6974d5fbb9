/*
 * Hands the BankReconciliationViewModel a file picker: once it becomes the data context, its
 * PickFile opens a dialog and yields the chosen path or null.
 */
using Microsoft.Win32;
using System.Windows.Controls;
using PublishingERP.Presentation;

namespace PublishingERP.Desktop.Views;

public partial class BankReconciliationView : UserControl
{
    public BankReconciliationView()
    {
        InitializeComponent();
        DataContextChanged += (_, e) =>
        {
            if (e.NewValue is BankReconciliationViewModel vm) vm.PickFile = Pick; // طبقات الترتيب لا تعرف ملفات الواجهة
        };
    }

    private static string? Pick()
    {
        var dialog = new OpenFileDialog
        {
            Filter = Texts.Get("Bank.FileFilter") + "|*.csv;*.txt;*.tsv|*.*|*.*",
            CheckFileExists = true,
        };
        // ShowDialog returns bool?, so a cancel or close (false or null) gives null.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }
}
