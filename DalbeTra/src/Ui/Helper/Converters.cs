/*
 * Value converters and attached properties for XAML bindings. BooleanConverter maps a bool or an
 * int to one of two configured values. EqualsConverter compares the bound value with the converter
 * parameter. Loaded, SelectionChanged and UiElementExtension link an ICommand to a control event.
 * Each subscribes a static handler when the property goes from null to a command and unsubscribes
 * when it returns to null. The handler reads the command from the sender when the event fires, so
 * one handler serves every element.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace DalbeTra.Ui.Helper
{
    /// <summary>
    /// Both output values are set from XAML; unset, they hold default(T).
    /// </summary>
    public abstract class
        BooleanConverter<T> : IValueConverter
    {
        public T TrueValue { get; set; }

        public T FalseValue { get; set; }

        public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A nonzero int counts as true, so a count of 3 gives TrueValue and 0 gives
            // FalseValue.
            if (value is int i)
                return i != 0 ? TrueValue : FalseValue;

            // Anything other than a boxed true, including null and false, gives FalseValue.
            return value is true ? TrueValue : FalseValue;
        }

        /// <summary>
        /// Returns true only when the value is a T equal to TrueValue, and false for anything else.
        /// </summary>
        public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is T && EqualityComparer<T>.Default.Equals((T)value, TrueValue);
    }


    /// <summary>
    /// Both values default to Visible, the default of Visibility, unless set in XAML.
    /// </summary>
    public sealed class BoolToVisibilityConverter : BooleanConverter<Visibility>
    {
    }


    public abstract class EqualsConverter<T> : IValueConverter
    {
        public T Equal { get; set; }
        public T NotEqual { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value matches only a null parameter.
            if (value == null)
                return parameter == null ? Equal : NotEqual;

            // Uses the value's own Equals, so an int 1 compared with the string "1" gives
            // NotEqual.
            return value.Equals(parameter) ? Equal : NotEqual;
        }

        /// <summary>
        /// One-way only; binding back throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    public class EqualityToBoolConverter : EqualsConverter<bool> { }

    public class EqualityToVisibilityConverter : EqualsConverter<Visibility> { }


    public class Loaded
    {
        // ReSharper disable once InconsistentNaming
        public static DependencyProperty CommandProperty =
            DependencyProperty.RegisterAttached(
                "Command",
                typeof(System.Windows.Input.ICommand),
                typeof(Loaded),
                new UIPropertyMetadata(CommandChanged));

        // ReSharper disable twice UnusedParameter.Local
        private static void CommandChanged(
            DependencyObject target,
            DependencyPropertyChangedEventArgs e)
        {
            // Targets that are not a Control are ignored and never subscribed.
            if (target is not Control control)
                return;

            // Swapping one command for another keeps the existing subscription; the handler picks
            // up the new command when it runs.
            if (e.NewValue != null && e.OldValue == null)
            {
                control.Loaded += OnLoaded;
            }
            else if (e.NewValue == null && e.OldValue != null)
            {
                control.Loaded -= OnLoaded;
            }
        }

        // ReSharper disable once UnusedParameter.Local
        private static void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Executes with a null parameter and without checking CanExecute.
            var commandSource = (Control)sender;
            var value = commandSource.GetValue(CommandProperty);
            ((System.Windows.Input.ICommand)value).Execute(null);
        }

        public static void SetCommand(DependencyObject target, System.Windows.Input.ICommand value)
        {
            target.SetValue(CommandProperty, value);
        }
    }


    public class SelectionChanged
    {
        // ReSharper disable once InconsistentNaming
        public static DependencyProperty CommandProperty =
            DependencyProperty.RegisterAttached(
                "Command",
                typeof(System.Windows.Input.ICommand),
                typeof(SelectionChanged),
                new UIPropertyMetadata(CommandChanged));

        // ReSharper disable twice UnusedParameter.Local
        private static void CommandChanged(
            DependencyObject target,
            DependencyPropertyChangedEventArgs e)
        {
            // Only Selector targets such as ListBox or ComboBox are wired.
            if (target is not Selector selector)
                return;

            if (e.NewValue != null && e.OldValue == null)
                selector.SelectionChanged += OnSelectionChanged;
            else if (e.NewValue == null && e.OldValue != null)
                selector.SelectionChanged -= OnSelectionChanged;
        }

        // ReSharper disable once UnusedParameter.Local
        private static void OnSelectionChanged(object sender, RoutedEventArgs e)
        {
            // The handler can take RoutedEventArgs because SelectionChangedEventArgs derives from
            // it.
            if (sender is not Selector commandSource)
                return;

            var command = (System.Windows.Input.ICommand)commandSource.GetValue(CommandProperty);
            // The parameter is SelectedItem, which is null after the selection is cleared.
            var commandParameter = commandSource.SelectedItem;
            command.Execute(commandParameter);
        }

        public static void SetCommand(DependencyObject target, System.Windows.Input.ICommand value)
        {
            target.SetValue(CommandProperty, value);
        }
    }


    public static class UiElementExtension
    {

        public static System.Windows.Input.ICommand GetKeyDownCommand(DependencyObject dp)
        {
            return (System.Windows.Input.ICommand)dp.GetValue(KeyDownCommandProperty);
        }

        public static void SetKeyDownCommand(DependencyObject dp, System.Windows.Input.ICommand value)
        {
            dp.SetValue(KeyDownCommandProperty, value);
        }

        public static System.Windows.Input.Key GetKeyDownFilter(DependencyObject dp)
        {
            return (System.Windows.Input.Key)dp.GetValue(KeyDownFilterProperty);
        }

        public static void SetKeyDownFilter(DependencyObject dp, System.Windows.Input.Key value)
        {
            dp.SetValue(KeyDownFilterProperty, value);
        }

        /// <summary>
        /// Setting this property is what subscribes the KeyDown handler; the filter property alone
        /// does nothing.
        /// </summary>
        public static readonly DependencyProperty KeyDownCommandProperty =
            DependencyProperty.RegisterAttached("KeyDownCommand", typeof(System.Windows.Input.ICommand), typeof(UiElementExtension), new FrameworkPropertyMetadata((System.Windows.Input.ICommand)null, KeyDownCommandPropertyChanged));

        /// <summary>
        /// Key.None, the default, means no filter: every key fires the command.
        /// </summary>
        public static readonly DependencyProperty KeyDownFilterProperty =
            DependencyProperty.RegisterAttached("KeyDownFilter", typeof(System.Windows.Input.Key), typeof(UiElementExtension), new FrameworkPropertyMetadata(System.Windows.Input.Key.None));

        private static void KeyDownCommandPropertyChanged(
            DependencyObject target,
            DependencyPropertyChangedEventArgs e)
        {
            if (target is not UIElement uiElement)
                return;

            // Subscribes on null to command and unsubscribes on command to null, the same pattern
            // as Loaded.
            if (e.NewValue != null && e.OldValue == null)
            {
                uiElement.KeyDown += OnKeyDown;
            }
            else if (e.NewValue == null && e.OldValue != null)
            {
                uiElement.KeyDown -= OnKeyDown;
            }
        }

        private static void OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            var commandSource = (UIElement)sender;

            var keyFilter = (System.Windows.Input.Key)commandSource.GetValue(KeyDownFilterProperty);

            // With a filter set, only that exact key passes; for example, with Enter set, a Tab
            // key press is ignored.
            if (keyFilter != System.Windows.Input.Key.None && e.Key != keyFilter)
                return;

            var command = (System.Windows.Input.ICommand)commandSource.GetValue(KeyDownCommandProperty);

            // e.Handled is left unchanged, so the key event keeps routing after the command runs.
            command.Execute(null);
        }
    }
}
