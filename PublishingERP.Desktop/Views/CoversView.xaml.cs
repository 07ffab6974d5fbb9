using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PublishingERP.Presentation;

namespace PublishingERP.Desktop.Views;

public partial class CoversView : UserControl
{
    /// Filter dijaloga s dopuštenim ekstenzijama slika.
    private const string Filter = "JPG, PNG, WEBP|*.jpg;*.jpeg;*.png;*.webp";

    public CoversView()
    {
        InitializeComponent();

        // VM dobiva odabir datoteka i pokretanje posla u pozadini; nastavak
        // koji posao vrati izvodi se na UI niti.
        DataContextChanged += (_, e) =>
        {
            // Only a CoversViewModel gets the hooks; clearing or changing to another type leaves
            // the old view model's delegates in place.
            if (e.NewValue is not CoversViewModel vm) return;
            vm.PickFiles = PickMany;
            // The work runs on a pool thread and returns a continuation, which is queued to this
            // view's dispatcher so it can touch UI-bound state.
            vm.RunInBackground = work => _ = System.Threading.Tasks.Task.Run(() =>
            {
                System.Action onDone = work();
                // BeginInvoke does not wait, so the pool thread ends without waiting on the UI
                // thread.
                Dispatcher.BeginInvoke(onDone);
            });
        };
    }

    /// Višestruki odabir slika — dijalog živi u pogledu, VM ga dobiva kao funkciju.
    public static IReadOnlyList<string> PickMany()
    {
        var dialog = new OpenFileDialog { Filter = Filter, CheckFileExists = true, Multiselect = true };
        // A cancelled dialog yields an empty list rather than null, so callers can iterate without
        // checking.
        return dialog.ShowDialog() == true ? dialog.FileNames : [];
    }

    /// <summary>
    /// Single-file variant with the same image filter; cancelling returns null.
    /// </summary>
    public static string? PickOne()
    {
        var dialog = new OpenFileDialog { Filter = Filter, CheckFileExists = true };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// Drop — datoteka ide kakva jest, mapa se rekurzivno razvija u sve
    /// svoje datoteke.
    private void OnDrop(object sender, DragEventArgs e)
    {
        if (DataContext is not CoversViewModel vm) return;
        // Drops without file paths, such as text, are ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;

        // A dropped folder expands to every file beneath it with no extension check, so non-image
        // files reach AddFiles too.
        List<string> files = [.. paths.SelectMany(p => Directory.Exists(p)
            ? Directory.EnumerateFiles(p, "*", SearchOption.AllDirectories)
            : new[] { p })];
        vm.AddFiles(files);
    }
}
