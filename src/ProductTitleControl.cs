/*
 * Defines a templated title-bar control with CompanyName and ProductName dependency properties,
 * each with a fixed default, and shows the entry assembly's version in a named template part.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace WindDataVisual
{
    /// <summary>
    /// 带有公司名和产品名以及版本信息的栏控件
    /// </summary>
    public class ProductTitleControl: Control
    {
        public static readonly DependencyProperty CompanyNameProperty;
        public static readonly DependencyProperty ProductNameProperty;

        static ProductTitleControl()
        {
            CompanyNameProperty = DependencyProperty.Register
                        ("CompanyName",
                        typeof(string),
                        typeof(ProductTitleControl),
                        new FrameworkPropertyMetadata("VELNONIA"));

            ProductNameProperty = DependencyProperty.Register
                        ("ProductName",
                        typeof(string),
                        typeof(ProductTitleControl),
                        new FrameworkPropertyMetadata("Product Name"));


            // Overriding the style key makes WPF look up a style keyed on this type. The control
            // has no visual unless a theme style for it is found.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ProductTitleControl), new FrameworkPropertyMetadata(typeof(ProductTitleControl)));
         
        }


        public string CompanyName
        {
            get
            {
                return (string)GetValue(CompanyNameProperty);
            }
            set
            {
                SetValue(CompanyNameProperty, value);
            }
        }

        public string ProductName
        {
            get
            {
                return (string)GetValue(ProductNameProperty);
            }
            set
            {
                SetValue(ProductNameProperty, value);
            }
        }

        /// <summary>
        /// The template must contain a TextBlock named "tbxVersion". Otherwise the as-cast yields
        /// null and setting Text throws a NullReferenceException. Only the major, minor and build
        /// parts are shown, and the revision is dropped.
        /// </summary>
        public override void OnApplyTemplate()
        {
            var tbxVersion = Template.FindName("tbxVersion", this) as TextBlock;
            var ver = System.Reflection.Assembly.GetEntryAssembly().GetName().Version;
            tbxVersion.Text = string.Format("V{0}.{1}.{2}", ver.Major, ver.Minor, ver.Build);            
        }
        
    }
}
