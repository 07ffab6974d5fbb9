/*
 * A date input made of a text box, two-way bound to the Text dependency property, plus a calendar
 * button docked beside it. The button opens a popup calendar preset from the current text. Picking
 * a day writes the formatted date back into Text and closes the popup. NewCalendar and Frame are
 * static, so other code can build the same localized calendar and its white frame. The _opening
 * flag lets Open preset the calendar without that preset being taken as a user pick.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using PublishingERP.Presentation;

namespace PublishingERP.Desktop
{
    /// <summary>حقل تاريخ مع زر يفتح التقويم في نافذة منبثقة.</summary>
    public sealed class DateBox : UserControl
    {
        /// <summary>
        /// Defaults to an empty string and binds two-way by default, so a plain binding on Text
        /// receives typed or picked dates without setting Mode.
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            nameof(Text), typeof(string), typeof(DateBox),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        readonly Popup _popup;
        readonly Calendar _calendar;
        /// <summary>
        /// True only while Open presets the calendar, so the selection events that this triggers
        /// are ignored by Picked.
        /// </summary>
        bool _opening;

        public DateBox()
        {
            var resources = System.Windows.Application.Current;
            var input = new TextBox { Style = resources?.TryFindResource("LatinBox") as Style };
            // The PropertyChanged trigger pushes every keystroke into Text at once, instead of
            // waiting for focus to leave the box.
            input.SetBinding(TextBox.TextProperty, new Binding(nameof(Text)) { Source = this, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            // Focusable is false, so clicking the button leaves keyboard focus in the text box.
            var open = new Button { Style = resources?.TryFindResource("SecondaryButton") as Style, Content = new Path { Data = Geometry.Parse("M1.5,3 H14.5 V14.5 H1.5 Z M1.5,6.5 H14.5 M5,1 V4.5 M11,1 V4.5 M4.5,9.5 H6 M7.25,9.5 H8.75 M10,9.5 H11.5 M4.5,12 H6 M7.25,12 H8.75"), Stroke = resources?.TryFindResource("Accent") as Brush ?? Brushes.Black, StrokeThickness = 1.2, Width = 16, Height = 16, SnapsToDevicePixels = true },
                MinWidth = 0, Padding = new Thickness(7, 0, 7, 0), Margin = new Thickness(-1, 0, 0, 0), Focusable = false, ToolTip = Texts.Get("Date.Pick") };
            open.Click += (_, _) => Open();
            // The button is docked and added before the input; as the last child, the input takes
            // the remaining width because DockPanel fills its last child by default.
            DockPanel.SetDock(open, Dock.Right);

            _calendar = NewCalendar();
            _calendar.SelectedDatesChanged += (_, _) => Picked();
            // StaysOpen false closes the popup on a click outside it. AllowsTransparency is why
            // Frame must supply its own white background.
            _popup = new Popup { PlacementTarget = this, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true, Child = Frame(_calendar) };

            var panel = new DockPanel();
            panel.Children.Add(open);
            panel.Children.Add(input);
            Content = panel;
        }

        /// <summary>تقويم بلغة الواجهة واتجاهها، بأرقام لاتينية.</summary>
        public static Calendar NewCalendar()
        {
            var calendar = new Calendar
            {
                Language = System.Windows.Markup.XmlLanguage.GetLanguage(Texts.Language == "en" ? "en-US" : "ar-EG"),
                FlowDirection = Texts.Language == "en" ? FlowDirection.LeftToRight : FlowDirection.RightToLeft,
                IsTodayHighlighted = true
            };
            // A Text culture source with the European method makes the calendar show digits 0-9
            // even under ar-EG.
            System.Windows.Media.NumberSubstitution.SetCultureSource(calendar, System.Windows.Media.NumberCultureSource.Text);
            System.Windows.Media.NumberSubstitution.SetSubstitution(calendar, System.Windows.Media.NumberSubstitutionMethod.European);
            return calendar;
        }

        /// <summary>إطار أبيض للتقويم داخل النافذة المنبثقة (الخلفية لازمة لأن النافذة شفافة).</summary>
        public static Border Frame(Calendar calendar)
        {
            return new Border { Background = Brushes.White, BorderBrush = System.Windows.Application.Current?.TryFindResource("Muted") as Brush ?? Brushes.Gray, BorderThickness = new Thickness(1), Padding = new Thickness(4), Child = calendar };
        }

        void Open()
        {
            _opening = true;
            // Empty or unparseable text falls back to today for the displayed month. SelectedDate
            // is then set to null, so no day appears chosen.
            var current = Display.TryParseDate(Text, out DateOnly date) ? date.ToDateTime(TimeOnly.MinValue) : DateTime.Today;
            _calendar.SelectedDate = Display.TryParseDate(Text, out _) ? current : null;
            _calendar.DisplayDate = current;
            // Resets to month view in case the calendar was last left in year or decade view.
            _calendar.DisplayMode = CalendarMode.Month;
            _opening = false;
            // The popup opens only after _opening is cleared, so later clicks inside it count as
            // picks.
            _popup.IsOpen = true;
        }

        void Picked()
        {
            // Also ignores deselection, when SelectedDate becomes null.
            if (_opening || _calendar.SelectedDate is not { } picked)
            {
                return;
            }
            Text = Display.Date(DateOnly.FromDateTime(picked));
            _popup.IsOpen = false;
            // Releases any mouse capture the calendar still holds after the click, so the next
            // click elsewhere reaches its target.
            Mouse.Capture(null);
        }
    }
}
