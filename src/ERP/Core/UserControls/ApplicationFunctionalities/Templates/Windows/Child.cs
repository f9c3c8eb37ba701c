/*
 * A MetroWindow that hosts the given element as its content; SetStaticDimensions sets min, max and
 * actual size equal, so the window cannot be resized.
 */
using System.Windows;
using MahApps.Metro.Controls;

namespace ERP.Core.UserControls.ApplicationFunctionalities.Templates.Windows
{
    public class Child : MetroWindow
    {
        public Child(FrameworkElement content)
        {
            Content = content;
        }

        public void SetStaticDimensions(double width, double height)
        {
            Width = MinWidth = MaxWidth = width;
            Height = MinHeight = MaxHeight = height;
        }
    }
}
