/*
 * A Button that maps its bool IsSelected dependency property onto the "Selected" and "Unselected"
 * visual states of the "SelectVisual" group. A change callback switches the state each time the
 * value changes. OnApplyTemplate reapplies the current value, because a value set before the
 * template exists has no states to move to.
 */
using System.Windows.Controls;
using System.Windows;

namespace WindDataVisual
{
    [TemplateVisualState(GroupName = "SelectVisual", Name = "Unselected")]
    [TemplateVisualState(GroupName = "SelectVisual", Name = "Selected")]
    public class SelectedButton: Button
    {
        public static readonly DependencyProperty IsSelectedProperty =
                                    DependencyProperty.Register("IsSelected",
                                                                typeof(bool),
                                                                typeof(SelectedButton),
                                                                new UIPropertyMetadata(false, OnIsSelectedPropertyChanged));

        static SelectedButton()
        {

            DefaultStyleKeyProperty.OverrideMetadata(typeof(SelectedButton), new FrameworkPropertyMetadata(typeof(SelectedButton)));
        }
        

        public bool IsSelected
        {
            get
            {
                return (bool)GetValue(IsSelectedProperty);
            }
            set
            {
                SetValue(IsSelectedProperty, value);
            }
        }

        /// <summary>
        /// The cast cannot fail, because the property is registered only for this type. The
        /// callback just forwards the new value to the instance method.
        /// </summary>
        private static void OnIsSelectedPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            ((SelectedButton)sender).OnIsSelectedChanged((bool)args.NewValue);
        }

        private void OnIsSelectedChanged(bool isSelected)
        {
            if (isSelected)
                VisualStateManager.GoToState(this, "Selected", true);
            else
                VisualStateManager.GoToState(this, "Unselected", true);
        }

        public override void OnApplyTemplate()
        {
            // Without this call, a button left at the default false would show neither state until
            // its first change.
            OnIsSelectedChanged(this.IsSelected);
        }
    }
}
