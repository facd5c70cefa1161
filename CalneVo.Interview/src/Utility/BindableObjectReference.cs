/*
 * Holds any object in a WPF dependency property named Object, which defaults to null, so XAML
 * bindings can target or pass that object.
 */
using System;
using System.Windows;

namespace CalneVo.Interview.Utility
{
    public class BindableObjectReference : DependencyObject
    {
        public static readonly DependencyProperty ObjectProperty =
            DependencyProperty.Register("Object", typeof(object), typeof(BindableObjectReference), new PropertyMetadata(null));
        public object Object
        {
            get { return GetValue(ObjectProperty); }
            set { SetValue(ObjectProperty, value); }
        }
    }
}
