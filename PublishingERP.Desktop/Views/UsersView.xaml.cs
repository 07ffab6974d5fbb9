using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using PublishingERP.Presentation;

namespace PublishingERP.Desktop.Views;

/// <summary>The user management table with a side form; passwords are typed in PasswordBoxes (never bound) and flow to the VM on change.</summary>
public partial class UsersView : UserControl
{
    public UsersView()
    {
        InitializeComponent();
        DataContextChanged += (_, e) =>
        {
            // Unhooks the old view model so its changes no longer clear this view's boxes.
            if (e.OldValue is INotifyPropertyChanged oldVm) { oldVm.PropertyChanged -= Cleared; }
            if (e.NewValue is INotifyPropertyChanged newVm) { newVm.PropertyChanged += Cleared; }
        };
    }

    /// <summary>
    /// Copies the box into the view model on every change, because PasswordBox.Password can't be
    /// data-bound.
    /// </summary>
    private void OnPassword(object sender, RoutedEventArgs e)
    {
        if (DataContext is UsersViewModel vm) { vm.Password = Password.Password; }
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        if (DataContext is UsersViewModel vm) { vm.PasswordConfirm = Confirm.Password; }
    }

    /// <summary>The boxes can't bind, so when the VM clears a password the matching box is cleared here too.</summary>
    private void Cleared(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not UsersViewModel vm) { return; }
        // The sync runs one way only. An emptied view-model value clears the box, but a non-empty
        // value is never pushed into it. The length check skips clearing an already empty box.
        if (e.PropertyName == nameof(UsersViewModel.Password) && vm.Password.Length == 0 && Password.Password.Length > 0) { Password.Clear(); }
        if (e.PropertyName == nameof(UsersViewModel.PasswordConfirm) && vm.PasswordConfirm.Length == 0 && Confirm.Password.Length > 0) { Confirm.Clear(); }
    }
}
