/*
 * A WPF items control that draws one button per item in its DataContext's AddActions collection,
 * laid out in a horizontal row. Each button shows the item's Title and runs its Command.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace PublishingERP.Desktop;

public sealed class AddButtons : ItemsControl
{
    public AddButtons()
    {
        Focusable = false;
        VerticalAlignment = VerticalAlignment.Center;
        // The path resolves against the inherited DataContext, so without an AddActions member
        // there are no items and no buttons.
        SetBinding(ItemsSourceProperty, new Binding("AddActions"));

        var panelFactory = new FrameworkElementFactory(typeof(StackPanel));
        panelFactory.SetValue(StackPanel.OrientationProperty, System.Windows.Controls.Orientation.Horizontal);
        ItemsPanel = new ItemsPanelTemplate(panelFactory);

        var buttonFactory = new FrameworkElementFactory(typeof(Button));
        buttonFactory.SetBinding(ContentControl.ContentProperty, new Binding("Title"));
        buttonFactory.SetBinding(System.Windows.Controls.Primitives.ButtonBase.CommandProperty, new Binding("Command"));
        // Each button, the first included, gets a left margin of 10.
        buttonFactory.SetValue(MarginProperty, new Thickness(10, 0, 0, 0));
        buttonFactory.SetValue(PaddingProperty, new Thickness(16, 6, 16, 6));
        buttonFactory.SetValue(MinWidthProperty, 120d);

        // Each item becomes its button's DataContext, so Title and Command resolve against that
        // item.
        ItemTemplate = new DataTemplate { VisualTree = buttonFactory };
    }
}
